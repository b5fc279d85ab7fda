using System;
using System.Collections.Generic;
using System.Diagnostics;
using Nordetra.Data;
using Nordetra.Diagnostics;

namespace Nordetra.Example
{
    /// <summary>
    /// Parses the RabbitMQ URL given as the argument and traces what it found to the console.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var source = new TraceSource("Nordetra.Example", SourceLevels.Information);
            source.Listeners.Add(new ConsoleTraceListener());
            var diagnostics = new DiagnosticUtility(source);

            try
            {
                var builder = new RabbitMQUrlBuilder(args.Length > 0 ? args[0] : "rabbitmq://guest:guest@localhost?x-ha-policy=all");
                var parameters = new Dictionary<string, string>
                {
                    { "Username", builder.Username },
                    { "Host", builder.Host },
                    { "XHaPolicy", builder.XHaPolicy.ToString() }
                };
                diagnostics.Trace(TraceEventType.Information, (int)TraceIds.Default, null, parameters, "Parsed the RabbitMQ URL for {0}", builder.Host);
                return 0;
            }
            catch (ArgumentException ex)
            {
                diagnostics.HelpThrow(TraceEventType.Error, ex);
                return 1;
            }
        }
    }
}
