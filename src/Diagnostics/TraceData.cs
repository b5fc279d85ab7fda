/*
 * Captures one trace event: the formatted message, UTC time, machine, Windows identity, process,
 * thread, current web request URL, caller parameters and exception details. TraceData.Create
 * formats the message first, and the private constructor then gathers the environment values at
 * that moment. ExceptionTraceData keeps the outer exception and one level of inner exception. Only
 * the outer one carries the full ToString text and an MD5 hash of it. Both types render as
 * one-line log text through ToString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using System.Threading;

namespace Nordetra.Diagnostics
{
    public class ExceptionTraceData
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }

        public ExceptionTraceData InnerExceptionData { get; set; }

        public string CompleteDetail { get; set; }
        public byte[] DetailHash { get; set; }

        private ExceptionTraceData(string type, string message, string stackTrace, ExceptionTraceData innerExceptionData, string completeDetail, byte[] detailHash)
            :this(type, message, stackTrace, innerExceptionData)
        {
            this.CompleteDetail = completeDetail;
            this.DetailHash = detailHash;
        }

        private ExceptionTraceData(string type, string message, string stackTrace, ExceptionTraceData innerExceptionData)
        {
            this.Type = type;
            this.Message = message;
            this.StackTrace = stackTrace;
            this.InnerExceptionData = innerExceptionData;
        }

        /// <summary>
        /// Creates a new ExceptionTraceData instance with the data in ex and its first inner exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static ExceptionTraceData Create(Exception ex, int level = 0)
        {
            // Level 0 calls Create with level 1, and that call does not recurse, so only two
            // levels are kept as objects; deeper inner exceptions still appear in CompleteDetail
            // because Exception.ToString includes them.
            if (ex != null)
            {
                // Only the original exception (first one in the set) should contain the complete exception details and hash.
                if (level == 0)
                {
                    var completeDetail = ex.ToString();
                    return new ExceptionTraceData(
                        ex.GetType().Name, 
                        ex.Message, 
                        ex.StackTrace, 
                        Create(ex.InnerException, level + 1), 
                        completeDetail, 
                        hash(completeDetail));
                }

                return new ExceptionTraceData(
                    ex.GetType().Name, 
                    ex.Message, 
                    ex.StackTrace, 
                    null);

            }

            return null;
        }

        private static byte[] hash(string toHash)
        {
            using (var instance = MD5.Create())
            {
                // Identical detail text always yields the same 16-byte hash, computed over the
                // text's ASCII bytes.
                return instance.ComputeHash(Encoding.ASCII.GetBytes(toHash));
            }
        }

        public override string ToString()
        {
            // Only level-0 data has CompleteDetail set, so an inner exception's data returns null
            // here.
            return this.CompleteDetail;
        }
    }

    public class TraceData
    {
        public string Message { get; set; }
        public DateTime CreatedUTC { get; set; }
        public string MachineName { get; set; }
        public string PrincipalName { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public string Url { get; set; }

        public IDictionary<string, string> Parameters { get; set; }
        
        public ExceptionTraceData ExceptionData { get; set; }

        private TraceData(string message, IDictionary<string, string> parameters, Exception ex)
        {
            this.Message = message;
            this.CreatedUTC = DateTime.UtcNow;
            this.MachineName = Environment.MachineName;
            // The identity is disposed once its name has been copied.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                this.PrincipalName = identity.Name;
            }
            var process = Process.GetCurrentProcess();
            this.ProcessName = process.ProcessName;
            this.ProcessId = process.Id;
            this.ThreadId = Thread.CurrentThread.ManagedThreadId;
            // Outside an ASP.NET request there is no current HttpContext, so the URL is null.
            this.Url = getUrl();
            this.ExceptionData = ExceptionTraceData.Create(ex);

            this.Parameters = parameters;
        }

        private string getUrl()
        {
            if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null && System.Web.HttpContext.Current.Request.Url != null)
            {
                return System.Web.HttpContext.Current.Request.Url.ToString();
            }

            return null;
        }

        private static string tryFormat(string format, object[] args)
        {
            try
            {
                return String.Format(format, args);
            }
            catch (Exception ex)
            {
                // Any formatting failure, such as a null format or "{1}" with only one argument,
                // becomes the message text instead of stopping the trace.
                return String.Format("An error occurred in formatting: {0}", ex.ToString());
            }
        }

        public static TraceData Create(IDictionary<string, string> parameters, Exception ex, string format, params object[] args)
        {
            var message = tryFormat(format, args);
            
            return new TraceData(message, parameters, ex);
        }

        public override string ToString()
        {
            // The "o" specifier writes the timestamp in round-trip ISO 8601 form, and a null
            // parameters dictionary or missing exception data prints as empty quotes.
            return String.Format("{0:o} m:'{1}' pid:{2} tid:{3} pn:'{4}' u:'{5}' url:'{6}' msg:'{7}' pa:'{8}' ex:'{9}'",
                this.CreatedUTC, this.MachineName, this.ProcessId, this.ThreadId, this.ProcessName, this.PrincipalName, this.Url, this.Message, this.Parameters == null ? null : dictionaryToString(this.Parameters), this.ExceptionData == null ? null : this.ExceptionData.ToString());
        }

        private static string dictionaryToString(IDictionary<string, string> dictionary)
        {
            var sb = new StringBuilder();
            foreach (var key in dictionary.Keys)
            {
                // Each entry is written as key: 'value' followed by a space, in the dictionary's
                // enumeration order.
                sb.AppendFormat("{0}: '{1}' ", key, dictionary[key]);
            }
            return sb.ToString();
        }
    }
}
