/*
 * Gathers the files that go into a sync error report and packs them into a compressed,
 * password-protected zip. The string-id overloads read the shared temp folder for xml and zip
 * files whose names start with any of the three ids, plus ListTree logs, a copy of the sync
 * mapping database and the global projects file. The Guid overloads see only
 * "{guid}_SyncLog_*.zip" archives and return empty or false when the folder can't be read. The
 * time-range and latest-log helpers filter a CollectFiles result by creation time, and
 * PackageFiles zips whatever list it is given. GetTrees yields Tree values whose fields line up
 * with the string-id parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Ionic.Zip;

using FTM.Shared;

namespace FTM.Sync.Shared
{
    public partial class ErrorReportingHelper
    {
        public static IEnumerable<Tree> GetTrees()
        {
            // Returns an empty list when there are no projects or GetAllProjects returns null;
            // each id becomes a string so it can be used in file-name patterns.
            List<Tree> trees = new List<Tree>();

            using (SyncProjects sp = new SyncProjects(true, false))
            {
                Dictionary<long, FtmSyncState> projects = sp.GetAllProjects();
                if (projects != null && projects.Count > 0)
                {
                    // The dictionary key is used only for the lookup; the ids stored on each Tree
                    // come from the state object itself.
                    foreach (long key in projects.Keys)
                    {
                        var fss = projects[key];
                        Tree tree = new Tree();
                        tree.Name = fss.TreeName;
                        tree.FtmId = fss.FtmId.ToString();
                        tree.SyncId = fss.SyncId.ToString();
                        tree.TreeId = fss.TreeId.ToString();
                        tree.FtmFilePath = fss.FtmFilePath;
                        trees.Add(tree);
                    }
                }
            }

            return trees;
        }

        public static IEnumerable<string> CollectAllFiles()
        {
            List<string> files = new List<string>();

            // This is the roaming application data folder, not the local temp folder.
            var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FamilyTreeMaker");
            // Keeps the .sync file with the newest creation time; the strict comparison below
            // means that on a tie the file enumerated first wins.
            FileInfo latestSyncLog = null;
            foreach (var filepath in Directory.EnumerateFiles(appDataFolder, "*.sync"))
            {
                FileInfo fi = new FileInfo(filepath);
                if (latestSyncLog == null)
                {
                    latestSyncLog = fi;
                    continue;
                }

                if (fi.CreationTime > latestSyncLog.CreationTime)
                {
                    latestSyncLog = fi;
                }
            }

            if (latestSyncLog != null)
            {
                files.Add(latestSyncLog.FullName);
            }
            // The projects file is added whether or not a .sync log was found.
            files.Add(SyncProjects.GlobalProjectsFilePath);

            // Include all xml and zip created in the last 30 days
            string tempPath = FileUtils.SharedTempDirectory;
            var fileList = new List<string>(Directory.EnumerateFiles(tempPath, "*.xml"));
            fileList.AddRange(Directory.EnumerateFiles(tempPath, "*.zip"));
            foreach (var filepath in fileList)
            {
                FileInfo fi = new FileInfo(filepath);
                // Age is measured from midnight today, so files created today give a negative span
                // and pass. A file created 30.5 days before midnight gives Days = 30 and is kept,
                // while one 31 days back is dropped.
                if (DateTime.Today.Subtract(fi.CreationTime).Days <= 30)
                    files.Add(fi.FullName);
            }

            return files;
        }

        public static IEnumerable<string> CollectFiles(string ftmId, string syncId, string treeId, string ftmFilePath)
        {
            // With no path given, the path is taken from the project found by treeId, but only
            // when its SyncId matches syncId. Otherwise ftmFilePath stays empty and no mapping
            // database is added.
            if (string.IsNullOrEmpty(ftmFilePath))
            {
                using (SyncProjects sp = new SyncProjects(true, false))
                {
                    var project = sp.FindProject(treeId);
                    if (project != null)
                    {
                        if (syncId.Equals(project.SyncId.ToString()))
                        {
                            ftmFilePath = project.FtmFilePath;
                        }
                    }
                }
            }
            List<string> files = new List<string>();

            var tempDir = FileUtils.SharedTempDirectory;

            // The list is not deduplicated, so a file that matches more than one id pattern
            // appears once per match.
            files.AddRange(Directory.GetFiles(tempDir, string.Format("{0}*.xml", ftmId)));
            files.AddRange(Directory.GetFiles(tempDir, string.Format("{0}*.xml", syncId)));
            files.AddRange(Directory.GetFiles(tempDir, string.Format("{0}*.xml", treeId)));
            files.AddRange(Directory.GetFiles(tempDir, string.Format("{0}*.zip", ftmId)));
            files.AddRange(Directory.GetFiles(tempDir, string.Format("{0}*.zip", syncId)));
            files.AddRange(Directory.GetFiles(tempDir, string.Format("{0}*.zip", treeId)));

            // ListTree Log files to check for changes outside of sync
            files.AddRange(Directory.GetFiles(tempDir, "API3ListTreeLog*.zip"));

            var syncMappingsPath = FileUtils.GetSyncMappingsDbFilePath(ftmFilePath);
            if (!string.IsNullOrEmpty(syncMappingsPath))
            {
                // if the sync mapping db is in use, need to copy it before sending
                if (File.Exists(syncMappingsPath))
                {
                    // The copy goes to TempDirectory, not the shared temp folder, and overwrites
                    // any earlier copy with the same name.
                    var mappingCopyPath = Path.Combine(FileUtils.TempDirectory, Path.GetFileName(syncMappingsPath));
                    File.Copy(syncMappingsPath, mappingCopyPath, true);
                    files.Add(mappingCopyPath);
                }
            }

            files.Add(SyncProjects.GlobalProjectsFilePath);
            return files;
        }

        public static DateTime GetLatestSyncLogDate(string ftmId, string syncId, string treeId, string ftmFilePath)
        {
            // CollectFiles always adds the projects file, so the sequence is never empty and Max
            // has a value to return.
            return CollectFiles(ftmId, syncId, treeId, ftmFilePath).Max(path =>
            {
                FileInfo fi = new FileInfo(path);
                return fi.CreationTime;
            });
        }

        public static IEnumerable<string> GetLatestSyncLog(string ftmId, string syncId, string treeId, string ftmFilePath)
        {
            var files = CollectFiles(ftmId, syncId, treeId, ftmFilePath);
            // The list is materialised once so that Max and the filter below read the same paths.
            var collectFiles = files as string[] ?? files.ToArray();
            var theLatestDate = collectFiles.Max(path =>
            {
                FileInfo fi = new FileInfo(path);
                return fi.CreationTime;
            });
            // All files sharing the newest creation time are returned. For example, with files
            // created at 10:00, 10:05 and 10:05, both 10:05 files come back. The filter is lazy
            // and reads each FileInfo again when the result is enumerated.
            return collectFiles.Where(path =>
            {
                FileInfo fi = new FileInfo(path);
                return fi.CreationTime == theLatestDate;
            });
        }
        public static DateTime GetLatestSyncLogDate(Guid ftmId)
        {
            // DateTime.MinValue when no sync log zip is found.
            return CollectFiles(ftmId).Select(path =>
            {
                FileInfo fi = new FileInfo(path);
                return fi.CreationTime;
            }).DefaultIfEmpty().Max();
        }
        public static IEnumerable<string> GetLatestSyncLog(Guid ftmId)
        {
            var files = new List<string>();
            try
            {
                // The "D" format gives the hyphenated 36-character form of the Guid, which is the
                // form expected in the archive name.
                var fileInfos = Directory.EnumerateFiles(FileUtils.SharedTempDirectory, string.Format("{0}_SyncLog_*.zip", ftmId.ToString("D"))).Select(fn => new FileInfo(fn));

                var theLatestFileInfo = fileInfos.OrderByDescending(fi => fi.CreationTime).FirstOrDefault();

                // Checks again that the file still exists, since it could have been removed after
                // the folder was listed; any IO error leaves the list empty.
                if (theLatestFileInfo != null && File.Exists(theLatestFileInfo.FullName))
                {
                    files.Add(theLatestFileInfo.FullName);
                }
            }
            catch
            { }

            return files;
        }

        // Collects files created within a sepcified time range
        public static IEnumerable<string> CollectFiles(string ftmId, string syncId, string treeId, string ftmFilePath,
            TimeSpan timeRange)
        {
            // The paths are gathered at once, but the time filter runs only when the result is
            // enumerated, measured against the time taken at this call.
            IEnumerable<string> files = CollectFiles(ftmId, syncId, treeId, ftmFilePath);

            DateTime nowTime = DateTime.Now;

            return files.Where(path =>
            {
                FileInfo fi = new FileInfo(path);
                // A file is kept when its age is at most timeRange. With a 7-day range, a file 3
                // days old passes and one 8 days old does not; a creation time in the future gives
                // a negative age and also passes.
                if (nowTime.Subtract(fi.CreationTime) <= timeRange)
                    return true;

                return false;
            });
        }

        public static IEnumerable<string> CollectFiles(Guid ftmId, TimeSpan timeRange)
        {
            IEnumerable<string> files = CollectFiles(ftmId);

            DateTime nowTime = DateTime.Now;

            return files.Where(path =>
            {
                FileInfo fi = new FileInfo(path);
                if (nowTime.Subtract(fi.CreationTime) <= timeRange)
                    return true;

                return false;
            });
        }

        /// <summary>
        /// A missing or unreadable folder is swallowed and yields an empty list, which
        /// GetLatestSyncLogDate(Guid) turns into DateTime.MinValue.
        /// </summary>
        private static IEnumerable<string> CollectFiles(Guid ftmId)
        {
            var files = new List<string>();
            try
            {
                files.AddRange(Directory.EnumerateFiles(FileUtils.SharedTempDirectory, string.Format("{0}_SyncLog_*.zip", ftmId.ToString("D"))));
            }
            catch
            { }
            return files;
        }

        /// <summary>
        /// The sequence is enumerated twice, by Count and then by the loop. An empty list returns
        /// false without touching savePath.
        /// </summary>
        public static bool PackageFiles(IEnumerable<string> paths, string savePath)
        {
            if (paths.Count() <= 0)
                return false;

            // An existing archive is deleted first, so the result holds only the files passed in.
            if (File.Exists(savePath))
                File.Delete(savePath);

            using (var zip = new ZipFile(savePath))
            {
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                // The password is set before any file is added, so DotNetZip encrypts every entry
                // with it.
                zip.Password = "<ZIP_PASSWORD>";

                foreach (var p in paths)
                {
                    // The empty directory argument puts each entry at the archive root, dropping
                    // the folder part of its path.
                    zip.AddFile(p, "");
                }
                zip.Save();
            }

            return true;
        }

        public static bool DoSyncLogsExist()
        {
            var tempDir = FileUtils.SharedTempDirectory;
            var files = Directory.GetFiles(tempDir);

            if (files.Length == 0)
            {
                return false;
            }

            // Only the file name is kept, so the EndsWith test below excludes any xml whose path
            // ends with the current projects file name.
            var projectsFile = Path.GetFileName(SyncProjects.CurrentProjectsFilePath) ?? string.Empty;
            //xml files, zip files
            if (files.Count(file => (file.EndsWith(".xml") && !file.EndsWith(projectsFile))
                                    || file.EndsWith(".zip")) == 0)
            {
                return false;
            }

            return true;
        }

        public static bool DoSyncLogsExist(Guid ftmId)
        {
            try
            {
                // Any IO error, such as a missing folder, falls through to return false.
                return Directory.EnumerateFiles(FileUtils.SharedTempDirectory, string.Format("{0}_SyncLog_*.zip", ftmId.ToString("D"))).Any();
            }
            catch
            { }
            return false;
        }
    }
}
