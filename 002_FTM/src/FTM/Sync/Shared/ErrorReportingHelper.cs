/*
 * Gathers diagnostic files about syncing and packs them into one password-protected zip. The
 * CollectFiles and GetLatestSyncLog overloads find files by name pattern in the shared temp
 * folder. The string-id overloads also add the global projects file and a copy of the tree's sync
 * mappings database. Results come back as ErrorFilesPaths, which keeps sync logs apart from
 * additional files. The time-range and latest-file variants narrow those lists by file creation
 * time, and PackageFiles turns any such list into the archive. GetTrees lists the registered sync
 * projects as Tree records carrying the ids and file path that CollectFiles takes.
 */
using FTM.Shared;
using FTM.Shared.Logging;
using Ionic.Zip;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SystemLogging = FTM.Shared.Logging;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Plain record of one sync project's ids and file path; ToString shows only Name.
    /// </summary>
    public class Tree
    {
        public string Name;
        public string FtmId;
        public string SyncId;
        public string TreeId;
        public string FtmFilePath;

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Enumerating it yields every sync log path first, then every additional file path. Either
    /// part may be a deferred LINQ query, so each enumeration can read the file system again.
    /// </summary>
    public sealed class ErrorFilesPaths : IEnumerable<string>
    {
        public ErrorFilesPaths(IEnumerable<string> syncLogPaths, IEnumerable<string> additionalFilesPaths)
        {
            if (syncLogPaths == null)
                throw new ArgumentNullException(nameof(syncLogPaths));
            if (additionalFilesPaths == null)
                throw new ArgumentNullException(nameof(additionalFilesPaths));

            SyncLogPaths = syncLogPaths;
            AdditionalFilesPaths = additionalFilesPaths;
        }

        public IEnumerable<string> SyncLogPaths { get; }
        public IEnumerable<string> AdditionalFilesPaths { get; }

        public IEnumerator<string> GetEnumerator()
        {
            return SyncLogPaths.Concat(AdditionalFilesPaths).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class ErrorReportingHelper
    {
        /// <summary>
        /// Returns an empty list when the store gives null or no projects. Each Guid id is turned
        /// into text with its default ToString format.
        /// </summary>
        public static IEnumerable<Tree> GetTrees()
        {
            var result = new List<Tree>();

            using (var syncDb = new SyncProjects(true))
            {
                var projects = syncDb.GetAllProjects();
                if (projects?.Count > 0)
                {
                    foreach (var key in projects.Keys)
                    {
                        var p = projects[key];
                        var tree = new Tree
                        {
                            Name = p.TreeName,
                            FtmId = p.FtmId.ToString(),
                            SyncId = p.SyncId.ToString(),
                            TreeId = p.TreeId.ToString(),
                            FtmFilePath = p.FtmFilePath
                        };

                        result.Add(tree);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the newest .sync file from the application-data log folder plus every temp .xml
        /// and .zip file created within about 30 days, all as sync logs. The global projects file
        /// is the only additional file.
        /// </summary>
        public static ErrorFilesPaths CollectAllFiles()
        {
            var syncLogPaths = new List<string>();
            var additionalFilesPaths = new List<string>();
            
            var logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FamilyTreeMaker");

            FileInfo lastLog = null;
            foreach (var path in Directory.EnumerateFiles(logsDir, "*.sync"))
            {
                var i = new FileInfo(path);

                if (lastLog == null)
                {
                    lastLog = i;
                    continue;
                }

                // The strict comparison keeps the first enumerated file when two creation times
                // tie.
                if (i.CreationTime > lastLog.CreationTime)
                {
                    lastLog = i;
                }
            }

            if (lastLog != null)
            {
                syncLogPaths.Add(lastLog.FullName);
            }

            additionalFilesPaths.Add(SyncProjects.GlobalProjectsFilePath);

            var tempFilesDir = FileUtils.SharedTempDirectory;
            var tempFilesPaths = new List<string>(Directory.EnumerateFiles(tempFilesDir, "*.xml"));
            tempFilesPaths.AddRange(Directory.EnumerateFiles(tempFilesDir, "*.zip"));
            foreach (var path in tempFilesPaths)
            {
                var i = new FileInfo(path);
                // Days counts whole days back from today's midnight, so the cut is loose. A file
                // created at 10:00 thirty-one days before today gives 30 days 14 hours, so Days is
                // 30 and the file is kept. A file created later today gives a negative span and is
                // kept too.
                if (DateTime.Today.Subtract(i.CreationTime).Days <= 30)
                {
                    syncLogPaths.Add(i.FullName);
                }
            }

            return new ErrorFilesPaths(syncLogPaths, additionalFilesPaths);
        }

        /// <summary>
        /// Without a file path, the path is taken from the project stored under treeId, but only
        /// when that project's sync id equals syncId. Otherwise the path stays empty and no
        /// mappings database is added.
        /// </summary>
        public static ErrorFilesPaths CollectFiles(string ftmId, string syncId, string treeId, string ftmFilePath)
        {
            if (string.IsNullOrEmpty(ftmFilePath))
            {
                using (var syncDb = new SyncProjects(true))
                {
                    var p = syncDb.FindProject(treeId);
                    if (p != null)
                    {
                        if (syncId.Equals(p.SyncId.ToString()))
                        {
                            ftmFilePath = p.FtmFilePath;
                        }
                    }
                }
            }

            var syncLogPaths = new List<string>();
            var tempFilesDir = FileUtils.SharedTempDirectory;
            // Each id serves as a file-name prefix, so a file can be listed twice when patterns
            // overlap, and an empty id becomes a pattern matching every .xml or .zip file. The
            // API3ListTreeLog zips are added whatever the ids are.
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, ftmId + "*.xml"));
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, syncId + "*.xml"));
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, treeId + "*.xml"));
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, ftmId + "*.zip"));
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, syncId + "*.zip"));
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, treeId + "*.zip"));
            syncLogPaths.AddRange(Directory.GetFiles(tempFilesDir, "API3ListTreeLog*.zip"));

            var syncMappingsDbPath = FileUtils.GetSyncMappingsDbFilePath(ftmFilePath);
            if (!string.IsNullOrEmpty(syncMappingsDbPath) && File.Exists(syncMappingsDbPath))
            {
                // The database is copied into the temp directory, overwriting any earlier copy
                // with the same name, and the copy's path is listed instead of the original's.
                var tempCopy = Path.Combine(FileUtils.TempDirectory, Path.GetFileName(syncMappingsDbPath));
                File.Copy(syncMappingsDbPath, tempCopy, true);
                syncLogPaths.Add(tempCopy);
            }

            var additionalFilesPaths = new List<string>();
            additionalFilesPaths.Add(SyncProjects.GlobalProjectsFilePath);

            return new ErrorFilesPaths(syncLogPaths,  additionalFilesPaths);
        }

        public static DateTime GetLatestSyncLogDate(string ftmId, string syncId, string treeId, string ftmFilePath)
        {
            var paths = CollectFiles(ftmId, syncId, treeId, ftmFilePath);
            return GetMaxFileCreationTime(paths.SyncLogPaths);
        }

        /// <summary>
        /// Keeps only files whose creation time exactly equals the newest sync log's, so several
        /// logs written in the same tick all survive. The global projects file stays only if its
        /// creation time happens to match too. Both filters are deferred and run on enumeration.
        /// </summary>
        public static ErrorFilesPaths GetLatestSyncLog(string ftmId, string syncId, string treeId, string ftmFilePath)
        {
            var paths = CollectFiles(ftmId, syncId, treeId, ftmFilePath);
            var latestDate = GetMaxFileCreationTime(paths.SyncLogPaths);
            Func<string, bool> filter = (path) =>
            {
                var fileInfo = new FileInfo(path);
                return fileInfo.CreationTime == latestDate;
            };

            return new ErrorFilesPaths(paths.SyncLogPaths.Where(filter), paths.AdditionalFilesPaths.Where(filter));
        }

        public static DateTime GetLatestSyncLogDate(Guid ftmId)
        {
            var paths = CollectFiles(ftmId);
            return GetMaxFileCreationTime(paths.SyncLogPaths);
        }

        /// <summary>
        /// Gives DateTime.MinValue when paths is empty.
        /// </summary>
        private static DateTime GetMaxFileCreationTime(IEnumerable<string> paths)
        {
            // DefaultIfEmpty keeps Max from throwing when there are no paths.
            return paths.Select((path) =>
            {
                var fileInfo = new FileInfo(path);
                return fileInfo.CreationTime;
            }).DefaultIfEmpty().Max();
        }

        /// <summary>
        /// Picks the newest &lt;guid&gt;_SyncLog_*.zip by creation time, with the guid written in
        /// the hyphenated D format. Any enumeration error is swallowed and gives an empty result,
        /// and the File.Exists check drops a file removed after listing.
        /// </summary>
        public static ErrorFilesPaths GetLatestSyncLog(Guid ftmId)
        {
            var syncLogPaths = new List<string>();
            try
            {
                var lastLog = (from fn in Directory.EnumerateFiles(FileUtils.SharedTempDirectory, $"{ftmId.ToString("D")}_SyncLog_*.zip")
                               select new FileInfo(fn)
                               into fi
                               orderby fi.CreationTime descending
                               select fi).FirstOrDefault();
                if (lastLog != null && File.Exists(lastLog.FullName))
                    syncLogPaths.Add(lastLog.FullName);
            }
            catch
            {
            }

            return new ErrorFilesPaths(syncLogPaths, Enumerable.Empty<string>());
        }

        /// <summary>
        /// The filter is deferred but curTime is fixed here, so the window is measured from this
        /// call even when the result is enumerated later.
        /// </summary>
        public static ErrorFilesPaths CollectFiles(string ftmId, string syncId, string treeId, string ftmFilePath, TimeSpan timeRange)
        {
            var paths = CollectFiles(ftmId, syncId, treeId, ftmFilePath);

            var curTime = DateTime.Now;
            return new ErrorFilesPaths(FilterPaths(paths.SyncLogPaths, curTime, timeRange), FilterPaths(paths.AdditionalFilesPaths, curTime, timeRange));
        }

        /// <summary>
        /// Collect file paths
        /// </summary>
        /// <param name="ftmId">ftm guid</param>
        /// <param name="timeRange">time range in days</param>
        /// <returns>file paths</returns>
        public static ErrorFilesPaths CollectFiles(Guid ftmId, TimeSpan timeRange)
        {
            var paths = CollectFiles(ftmId);

            var curTime = DateTime.Now;
            return new ErrorFilesPaths(FilterPaths(paths.SyncLogPaths, curTime, timeRange), FilterPaths(paths.AdditionalFilesPaths, curTime, timeRange));
        }

        /// <summary>
        /// Keeps files created no more than timeRange before time; a creation time after time gives
        /// a negative span and passes. With a seven-day range, a file created eight days earlier is
        /// dropped.
        /// </summary>
        private static IEnumerable<string> FilterPaths(IEnumerable<string> paths, DateTime time, TimeSpan timeRange)
        {
            return paths.Where((path) =>
            {
                var fileInfo = new FileInfo(path);
                return time.Subtract(fileInfo.CreationTime) <= timeRange;
            });
        }

        /// <summary>
        /// Lists every sync log zip for the tree and never adds additional files. Errors from
        /// enumerating the temp folder are swallowed, leaving the list empty.
        /// </summary>
        private static ErrorFilesPaths CollectFiles(Guid ftmId)
        {
            var syncLogPaths = new List<string>();

            try
            {
                syncLogPaths.AddRange(Directory.EnumerateFiles(FileUtils.SharedTempDirectory, $"{ftmId.ToString("D")}_SyncLog_*.zip"));
            }
            catch
            {
            }

            return new ErrorFilesPaths(syncLogPaths, Enumerable.Empty<string>());
        }

        /// <summary>
        /// Pack files to a single file
        /// </summary>
        /// <param name="paths">files to pack</param>
        /// <param name="savePath">save path</param>
        /// <returns>result - successfull or no</returns>
        public static bool PackageFiles(IEnumerable<string> paths, string savePath)
        {
            // Count() enumerates paths once and the loop enumerates them again, so a deferred
            // sequence such as one from FilterPaths is evaluated twice.
            if (paths.Count() <= 0)
                return false;

            // The old archive is removed first so that the new one starts empty.
            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }

            using (var zip = new ZipFile(savePath))
            {
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                zip.Password = FTM.Data.NextDB.NextDbUtil.GetC();

                foreach (var path in paths)
                {
                    // The empty directory name puts every file at the archive root, dropping its
                    // folder.
                    zip.AddFile(path, "");
                }

                zip.Save();
            }

            return true;
        }

        /// <summary>
        /// Any() stops at the first matching sync log zip; any enumeration error gives false.
        /// </summary>
        public static bool DoSyncLogsExist(Guid ftmId)
        {
            try
            {
                return (from fn in Directory.EnumerateFiles(FileUtils.SharedTempDirectory, $"{ftmId.ToString("D")}_SyncLog_*.zip")
                        select true).Any();
            }
            catch
            {
            }

            return false;
        }
    }
}
