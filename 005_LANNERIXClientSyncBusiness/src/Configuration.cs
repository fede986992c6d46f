/*
 * Exposes static, process-wide values taken from the running assembly's file, the machine
 * environment and the application settings. Each property is computed on every read, except the
 * file version, which is cached after it is first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace LANNERIX.Client.Sync.Business
{
    public class Configuration
    {
        private static string _BusinessVersion;

        public static string BusinessVersion
        {
            get
            {
                // A file with no version resource gives a null FileVersion, which leaves the cache
                // null, so the file is read again on the next call.
                if (_BusinessVersion == null)
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    _BusinessVersion = fvi.FileVersion;
                }
                return _BusinessVersion;
            }
        }

        public static string InstanceKey
        {
            get { return Environment.MachineName; }
        }

        public static string OSVersion
        {
            get { return Environment.OSVersion.VersionString; }
        }

        public static List<string> PracticeKeys
        {
            get
            {
                // Splits the comma-separated setting, trims each part, then drops blank parts and
                // duplicates; " A, ,B,A" yields [A, B].
                return Properties.Settings
                    .Default
                    .PracticeKey
                    .Split(',')
                    .Select(o => o.Trim())
                    .Where(o => !String.IsNullOrWhiteSpace(o))
                    .Distinct()
                    .ToList();
            }
        }
    }
}
