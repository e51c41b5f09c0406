using System;
using System.IO;

namespace QBNativeBridge.Tests
{
    /// <summary>
    /// Plays the host's part for the tests: the open company file, the host log, and the call
    /// that hands out the bridge objects.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Opens a new company file with these records; a new path gives FeaturesBridge fresh state.
        /// </summary>
        public static void OpenCompany(string records)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, records);
            Environment.SetEnvironmentVariable("COMPANY_FILE", path);
        }

        public static void OpenSampleCompany()
        {
            OpenCompany(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.txt")));
        }

        /// <summary>
        /// Starts a new, empty host log and returns its path.
        /// </summary>
        public static string NewHostLog()
        {
            string path = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("HOST_LOG", path);
            return path;
        }

        public static object GetWrapperObject(string className)
        {
            return new QBNativeBridgeMain().GetWrapperObject(className);
        }
    }
}
