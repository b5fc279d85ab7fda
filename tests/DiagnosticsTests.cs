using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Nordetra.Diagnostics;
using Xunit;

namespace Nordetra.Tests
{
    public class DiagnosticsTests
    {
        private class RecordingListener : TraceListener
        {
            public List<Tuple<int, TraceData>> Records = new List<Tuple<int, TraceData>>();

            public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
            {
                this.Records.Add(Tuple.Create(id, (TraceData)data));
            }

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }
        }

        private static DiagnosticUtility utility(SourceLevels level, out RecordingListener listener)
        {
            var source = new TraceSource("Nordetra.Tests", level);
            source.Listeners.Clear();
            listener = new RecordingListener();
            source.Listeners.Add(listener);
            return new DiagnosticUtility(source);
        }

        [Fact]
        public void TracesEventWithProcessAndWebRequestDetail()
        {
            RecordingListener listener;
            var diagnostics = utility(SourceLevels.Information, out listener);
            var ex = new InvalidOperationException("broken");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://shop.test/orders?id=7", "id=7"), new HttpResponse(new StringWriter()));
            try
            {
                diagnostics.Trace(TraceEventType.Warning, 7, ex, new Dictionary<string, string> { { "order", "7" } }, "order {0} failed", 7);
            }
            finally
            {
                HttpContext.Current = null;
            }

            var record = Assert.Single(listener.Records);
            Assert.Equal(7, record.Item1);
            var line = record.Item2.ToString();
            Assert.Contains(String.Format("m:'{0}' pid:{1} ", Environment.MachineName, Process.GetCurrentProcess().Id), line);
            Assert.Contains("url:'http://shop.test/orders?id=7' msg:'order 7 failed' pa:'order: '7' '", line);
            Assert.Contains("ex:'System.InvalidOperationException: broken", line);
            Assert.Equal(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(ex.ToString())), record.Item2.ExceptionData.DetailHash);
        }

        [Fact]
        public void TracesNothingForTypeOutsideSwitchLevelAndReportsBadFormat()
        {
            RecordingListener listener;
            var diagnostics = utility(SourceLevels.Error, out listener);

            diagnostics.Trace(TraceEventType.Information, 1, null, null, "ignored");
            Assert.Empty(listener.Records);

            diagnostics.Trace(TraceEventType.Error, 1, null, null, "{1}", "only one");
            Assert.StartsWith("An error occurred in formatting: System.FormatException", Assert.Single(listener.Records).Item2.Message);
        }

        [Fact]
        public void HelpThrowTracesAndReturnsTheException()
        {
            RecordingListener listener;
            var diagnostics = utility(SourceLevels.Error, out listener);
            var ex = new InvalidOperationException("broken");

            var thrown = Assert.Throws<InvalidOperationException>((Action)(() => { throw diagnostics.HelpThrow(TraceEventType.Error, ex); }));

            Assert.Same(ex, thrown);
            var record = Assert.Single(listener.Records);
            Assert.Equal((int)TraceIds.Exception, record.Item1);
            var expected = new ResourceManager("Nordetra.Diagnostics.Resources", typeof(DiagnosticUtility).Assembly).GetString("TraceFormatException");
            Assert.False(String.IsNullOrEmpty(expected));
            Assert.Equal(expected, record.Item2.Message);
            Assert.Same(ex.Message, record.Item2.ExceptionData.Message);
        }

        [Fact]
        public void TraceBoundariesNestAndStopOnlyFromTheTop()
        {
            var outer = TraceBoundary.Start("request");
            var inner = TraceBoundary.Start("unit", Guid.NewGuid());

            Assert.Same(outer, TraceBoundary.FindCurrent("request"));
            Assert.Same(inner, TraceBoundary.FindCurrent("unit"));
            Assert.Null(TraceBoundary.FindCurrent("job"));
            Assert.Throws<InvalidOperationException>(() => TraceBoundary.Stop(outer));

            TraceBoundary.Stop(inner);
            TraceBoundary.Stop(outer);
            Assert.Empty(Trace.CorrelationManager.LogicalOperationStack);
        }
    }
}
