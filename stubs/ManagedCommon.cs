// Stand-in for the host application's managed library ManagedCommon, which can't be had here:
// only the members that QBNativeBridge calls. The host log is the file named by HOST_LOG
// (standard error when unset); the host's open company file is the one named by COMPANY_FILE.
using System;
using System.IO;
using System.Linq;

namespace ManagedCommon.Utils.Tracing
{
    public static class TraceMessage
    {
        public static void Info(string text)
        {
            Write("INFO " + text);
        }

        public static void Error(string text)
        {
            Write("ERROR " + text);
        }

        private static void Write(string line)
        {
            string hostLog = Environment.GetEnvironmentVariable("HOST_LOG");
            if (String.IsNullOrEmpty(hostLog))
                Console.Error.WriteLine(line);
            else
                File.AppendAllText(hostLog, line + Environment.NewLine);
        }
    }
}

namespace ManagedCommon
{
    public class ProxyToQb
    {
        /// <summary>
        /// The company file's country, null when it has no country line; an unset or unreadable
        /// COMPANY_FILE throws.
        /// </summary>
        public string GetCountry()
        {
            const string key = "country ";
            string line = File.ReadAllLines(Environment.GetEnvironmentVariable("COMPANY_FILE"))
                .FirstOrDefault(l => l.StartsWith(key));
            return line == null ? null : line.Substring(key.Length);
        }
    }
}
