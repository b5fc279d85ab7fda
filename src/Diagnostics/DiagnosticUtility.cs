/*
 * Wraps a TraceSource so that a TraceData object is built only when the source's switch lets the
 * event type through. HelpThrow traces an exception under the Exception id and returns it for the
 * caller to throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Nordetra.Diagnostics
{
    public class DiagnosticUtility
    {
        public DiagnosticUtility(TraceSource source)
        {
            this.Source = source;
        }

        public TraceSource Source { get; private set; }

        public void Trace(TraceEventType eventType, int id, Exception ex, IDictionary<string, string> parameters, string format, params object[] args)
        {
            if (this.ShouldTrace(eventType))
            {
                this.Source.TraceData(eventType, id, TraceData.Create(parameters, ex, format, args));
            }
        }

        public bool ShouldTrace(TraceEventType eventType)
        {
            // The switch level and the event type are bit flags; for example, Warning level (7)
            // ANDed with Information (8) gives 0, so the event is skipped.
            return ((int)this.Source.Switch.Level & (int)eventType) != 0;
        }

        public Exception HelpThrow(TraceEventType eventType, Exception ex)
        {
            if (this.ShouldTrace(eventType))
            {
                this.Trace(eventType, (int)TraceIds.Exception, ex, null, Resources.TraceFormatException);
            }

            return ex;
        }
    }
}
