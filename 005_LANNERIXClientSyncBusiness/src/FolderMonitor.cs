/*
 * Watches an outbound folder for files matching a pattern. Start, and each file-created event,
 * launches one thread that sends the files and one that purges old archived files. The sending
 * thread reads each matching file with exclusive access, oldest first, and groups the files into
 * batches. Each batch is protobuf-serialized, gzip-compressed, encrypted with the server public
 * key and uploaded as a command result. A success reply with a valid signature moves the batch's
 * files to the archive folder. Both threads take a static lock, so only one scan or purge runs at
 * a time across every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using Ionic.Zlib;

using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Shared;

using LANNERIX.Client.Sync.Data.SyncWS;
using LANNERIX.Client.Common.Security;

using FileInfo = LANNERIX.Client.Sync.Shared.FileInfo;
using Service = LANNERIX.Client.Sync.Data.SyncWS.Service;

namespace LANNERIX.Client.Sync.Business
{
    public class FolderMonitor : ITaskProcessor
    {

        /// <summary>
        /// Sorts file paths ascending by last write time, so the oldest file comes first. Each
        /// file's time is read at most once per sort, so the comparer sees stable values even if a
        /// file is written during the sort.
        /// </summary>
        private class FileSort
        {
            Dictionary<string, DateTime> _ModifiedTimes;

            public void Process(List<string> lFilenames)
            {
                // A fresh cache for each sort, so the times always come from the current scan.
                _ModifiedTimes = new Dictionary<string, DateTime>();

                lFilenames.Sort(ModifiedDate);
                
            }

            public DateTime GetLastModifiedDate(string sFilename)
            {
                if (!_ModifiedTimes.ContainsKey(sFilename))
                    _ModifiedTimes[sFilename] = File.GetLastWriteTime(sFilename);
                return _ModifiedTimes[sFilename];
            }

            public int ModifiedDate(string sFilename1, string sFilename2)
            {

                // Equal paths compare as equal without touching the file system.
                if (sFilename1 == sFilename2)
                    return 0;

                DateTime mod1 = GetLastModifiedDate(sFilename1);

                DateTime mod2 = GetLastModifiedDate(sFilename2);

                return Comparer<DateTime>.Default.Compare(mod1, mod2);
            }
        }

        /// <summary>
        /// Both locks are static, so they are shared by every FolderMonitor in the process.
        /// _lockProcessing makes all scans and purges of all monitors run one at a time.
        /// </summary>
        private static readonly object _lockStartStop = new object();
        private static readonly object _lockProcessing = new object();

        private IClientApplicationHost _ClientApplicationHost;

        private Certificate _Certificate;
        private string _TaskCode;
        private TaskBase _TaskBase;
        private CommandFolderMonitor _CommandFolderMonitor;
        /// <summary>
        /// Exists only while the monitor is started; Stop disables it and drops it.
        /// </summary>
        private FileSystemWatcher _FileSystemWatcher;
        private bool _IsStarted;

        public bool IsStarted
        {
            get { return _IsStarted; }
        }

        /// <summary>
        /// MinValue never equals today, so the first purge always goes ahead.
        /// </summary>
        private DateTime _LastPurgeDate = DateTime.MinValue;

        public FolderMonitor(Certificate cert, string sTaskCode, TaskBase tb)
        {
            _Certificate = cert;
            _TaskCode = sTaskCode;
            _TaskBase = tb;
            // Throws if the command is not a CommandFolderMonitor;
            // TaskProcessor.CreateTaskProcessor only builds this class for that command type.
            _CommandFolderMonitor = (CommandFolderMonitor)tb.Command;
        }

        public string TaskCode
        {
            get { return _TaskCode; }
        }

        public void Start(IClientApplicationHost cah)
        {
            // The host is stored before the started check, so a repeated Start still replaces the
            // host that later log entries use.
            _ClientApplicationHost = cah;


            if (_IsStarted)
                return;

            lock (_lockStartStop)
            {
                // Checked again under the lock, so two concurrent Start calls cannot both create a
                // watcher.
                if (_IsStarted)
                    return;

                // Any validation failure is logged and leaves _IsStarted false, so Start can be
                // called again later.
                try
                {
                    string sTargetFolder = _CommandFolderMonitor.OutboundTargetFolder;
                    if (String.IsNullOrEmpty(sTargetFolder))
                        throw new Exception("TargetFolder is not set.");
                    else if (!Directory.Exists(sTargetFolder))
                        throw new Exception(String.Format("The path ({0}) does not exist.", sTargetFolder));

                    string sFilenamePattern = _CommandFolderMonitor.OutboundFilenamePattern;
                    if (String.IsNullOrEmpty(sFilenamePattern))
                        throw new Exception("FilenamePattern is not set.");

                    _FileSystemWatcher = new FileSystemWatcher(sTargetFolder, sFilenamePattern);
                    _FileSystemWatcher.Created += FileSystemWatcher_Created;
                    _FileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    _FileSystemWatcher.IncludeSubdirectories = false;
                    _FileSystemWatcher.EnableRaisingEvents = true;
                    // The flag is set only after the watcher is armed.
                    _IsStarted = true;

                    cah.AddEntry(String.Format("Folder Monitor: Monitoring {0} for new files.", sTargetFolder));

                    // The watcher only reports files created from now on, so this first scan picks
                    // up files that were already waiting in the folder.
                    BeginProcessingFiles();
                    BeginPurgingFiles();
                }
                catch (Exception ex)
                {
                    cah.AddEntry(String.Format("Folder Monitor: The following error occurred while starting: {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        public void Stop()
        {
            if (!_IsStarted)
                return;

            lock (_lockStartStop)
            {
                if (!_IsStarted)
                    return;

                try
                {

                    // Disabling events stops new scans from being triggered; any scan or purge
                    // thread already running finishes on its own.
                    if (_FileSystemWatcher != null)
                    {
                        _FileSystemWatcher.EnableRaisingEvents = false;
                        _FileSystemWatcher = null;
                    }
                    _IsStarted = false;

                    _ClientApplicationHost.AddEntry("Folder Monitor: Successfully stopped.");
                }
                catch (Exception ex)
                {
                    _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: The following error occurred while stopping: {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Each event starts a new scan thread and a new purge thread; several events in a row
        /// queue up behind the shared lock. Each later scan lists the folder again and finds only
        /// files that have not been archived yet.
        /// </summary>
        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {

            BeginProcessingFiles();
            BeginPurgingFiles();

        }

        public void BeginProcessingFiles()
        {
            // Each call starts a new thread, and no handle to it is kept.
            new Thread(ProcessFiles).Start();               // goes to the process files function below 
        }

        private void ProcessFiles() //send the monitored files
        {
            lock (_lockProcessing)
            {
                try
                {
                    string sTargetFolder = _CommandFolderMonitor.OutboundTargetFolder;
                    string sFilenamePattern = _CommandFolderMonitor.OutboundFilenamePattern;

                    // Lists the top folder only, with the same pattern the watcher uses.
                    List<string> lFilenames = new List<string>(
                        Directory.GetFiles(sTargetFolder, sFilenamePattern)
                    );


                    if (lFilenames.Count == 0)
                        return;

                    // Sorting by write time sends the files in the order they were written.
                    if (lFilenames.Count > 1)
                    {
                        FileSort fs = new FileSort();
                        fs.Process(lFilenames);
                    }

                    // This is the batch size. With a threshold of 3 and 7 files, batches of 3 and
                    // 3 are sent inside the loop and the last file after it. Any threshold of 1 or
                    // less sends each file on its own, because the count is at least 1 after each
                    // add.
                    int iOutboundFileCountThreshold = _CommandFolderMonitor.OutboundFileCountThreshold;



                    List<string> lSendFilenames = new List<string>();
                    List<string> lSkipFilenames = new List<string>();
                    List<FileInfo> lFileInfo = new List<FileInfo>();
                    // Each successful read assigns a new array, so each FileInfo keeps its own
                    // content.
                    byte[] abContents = null;

                    foreach (string sFilename in lFilenames)
                    {

                        bool bFileIsBlocked = true;


                        // The counter drops before each sleep, so the waits after failures 1 to 5
                        // are 1, 2, 3, 4 and 5 seconds, the last one included. A file that stays
                        // locked costs 15 seconds.
                        int iBlockWaitSecondsSoFar = 5;

                        while (iBlockWaitSecondsSoFar > 0)// attempts 5 times to open the file exclusively, waiting an extra second after each failed attempt
                        {
                            try
                            {
                                // FileShare.None fails while any other handle is open, for example
                                // while the writer is still copying. This means a file is only
                                // sent once nothing else has it open.
                                using (FileStream fs = new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.None)) //if it can't open, throw "The process cannot access"
                                {
                                    int iFileLength = (int)fs.Length;
                                    abContents = new byte[iFileLength];
                                    // A short read throws inside the try, so it counts as one
                                    // failed attempt and is retried.
                                    if (fs.Read(abContents, 0, iFileLength) != iFileLength)
                                        throw new Exception("The entire contents of the file could not be read");
                                }
                                bFileIsBlocked = false;
                                break;
                            }
                            catch
                            {
                                Thread.Sleep(1000 * (5 - (--iBlockWaitSecondsSoFar) ) );
                            }

                        }


                        // Skipped files stay in the folder and are tried again on the next scan.
                        if (bFileIsBlocked)
                        {
                            lSkipFilenames.Add(sFilename);
                            continue;
                        }

                        // Only the bare file name is sent, not the local path.
                        lFileInfo.Add(new FileInfo() { Filename = Path.GetFileName(sFilename), // get only file name from the whole path name
                                                       ContentData = abContents,
                                                       LastModifiedDate = File.GetLastWriteTime(sFilename) });

                        // Holds the same files in the same order as lFileInfo; ProcessFileList
                        // clears both lists together.
                        lSendFilenames.Add(sFilename);

                        if (lFileInfo.Count >= iOutboundFileCountThreshold)
                        {
                            // A failed batch ends the scan. Its files and all files after it stay
                            // in the folder for the next scan, and the skipped-file warning is not
                            // written.
                            if (!ProcessFileList(ref lFileInfo, lSendFilenames))
                            {
                                return;
                            }
                        }
                    }

                    // Sends the last, partly filled batch.
                    if (lFileInfo.Count > 0)
                    {
                        if (!ProcessFileList(ref lFileInfo, lSendFilenames))
                        {
                            return;
                        }
                    }

                    if (lSkipFilenames.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (string sFilename in lSkipFilenames)
                        {
                            sb.AppendFormat("\t{0}\r\n", Path.GetFileName(sFilename));
                        }

                        _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: The following file(s) were skipped:\r\n{0}", sb.ToString()), System.Diagnostics.EventLogEntryType.Warning);
                    }
                }
                catch (Exception ex)
                {
                    _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: The following error occurred while processing files: {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Returns true whenever the upload call completes. If the reply status is not Success, no
        /// files are moved, but both lists are still cleared, so those files stay in the folder and
        /// are sent again on a later scan. Returns false on any exception and leaves both lists
        /// unchanged.
        /// </summary>
        private bool ProcessFileList(ref List<FileInfo> lFileInfo, List<string> lFilenames)
        {
            try
            {
        

                string sFile;


                using (MemoryStream ms = new MemoryStream())
                {
                    // The gzip stream must be disposed before ms.ToArray, so that its final block
                    // and footer are flushed into ms.
                    using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                    {
                        ProtoBuf.Serializer.NonGeneric.Serialize(gzip, lFileInfo);
                    }

                    sFile = _Certificate.ServerPublicKey.EncryptToBase64(ms.ToArray());
                }
                // serializes the files, compresses them, and encrypts them with the server's public key into the base64 string "sFile"


                SecurityToken token = _Certificate.CurrentToken;
                using (Service service = new LANNERIX.Client.Sync.Data.Service())
                {
                    MethodResponse mr;
                    // The token comes from the certificate and is shared with the other tasks that
                    // use it. Locking it keeps sending its current use and updating it from the
                    // response as one step that other callers cannot interleave with.
                    lock(token)
                    {
                        mr = service.AddCommandResult(new TokenUse(token.TokenUse), _TaskCode, true, sFile);
                        token.UpdateTokenUseIndex(mr);
                    }

                    // A non-success status throws nothing and moves nothing.
                    if (mr.MethodStatus == MethodStatus.Success)
                    {
                        // The signature on the reply is checked before the success is acted on. A
                        // failed check throws, so the method returns false and nothing is
                        // archived.
                        if (!_Certificate.VerifySignedData(mr.UnsignedData, mr.SignedData))
                            throw new Exception("Verification failed");

                        // Files are archived only after a verified success.
                        MoveFiles(_CommandFolderMonitor.OutboundArchiveFolder, lFilenames);
                    
                    }
                }

                // The lists are cleared in place, so the caller's same list objects start the next
                // batch empty.
                lFilenames.Clear();
                lFileInfo.Clear();

                return true;
            }
            catch (Exception ex)
            {
                _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: The following error occurred while processing a file list: {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// On a name clash in the archive a counter suffix is added: if a.txt and a_1.txt exist,
        /// the file becomes a_2.txt.
        /// </summary>
        private void MoveFiles(string sTargetFolder, List<string> lFilenames) // archives them after success
        {
            try
            {
                foreach (string sSourceFilename in lFilenames)
                {
                    int iNameSuffix = 0;
                    string sTargetFilename = Path.Combine(sTargetFolder, Path.GetFileName(sSourceFilename));

                    while (File.Exists(sTargetFilename))
                    {
                        sTargetFilename = Path.Combine(sTargetFolder, String.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(sSourceFilename), ++iNameSuffix, Path.GetExtension(sSourceFilename)));
                    }

                    File.Move(sSourceFilename, sTargetFilename);

                    System.IO.FileInfo fi = new System.IO.FileInfo(sTargetFilename);
                    // Stamps the archived copy with the current time, so the purge age counts from
                    // archiving and not from the file's original write time.
                    fi.LastWriteTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // A failed move stops the rest of the batch and fails it, which ends the scan; files
                // not moved are still in the folder and may be sent again.
                _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: The following error occurred while moving a file list: {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                // Rethrown, so ProcessFileList logs the error too and returns false.
                throw;
            }
        }

        public void BeginPurgingFiles()
        {
            new Thread(PurgeFiles).Start();
        }

        /// <summary>
        /// Deletes archived files older than the configured age, at most once per calendar day per
        /// instance, and waits behind any running scan because it takes the same lock.
        /// </summary>
        private void PurgeFiles() // deletes archived files older than x days
        {
            lock (_lockProcessing)
            {
                // _LastPurgeDate is set only after a completed pass. An empty archive or an error
                // leaves it unchanged, so the next event tries the purge again.
                if (_LastPurgeDate == DateTime.Today)
                    return;

                try
                {
                    string sArchiveFolder = _CommandFolderMonitor.OutboundArchiveFolder;
                    string sFilenamePattern = _CommandFolderMonitor.OutboundFilenamePattern;

                    // The archive folder is listed with the same filename pattern as the outbound
                    // folder.
                    List<string> lArchiveFilenames = new List<string>(
                        Directory.GetFiles(sArchiveFolder, sFilenamePattern)
                        );


                    if (lArchiveFilenames.Count == 0)
                        return;

                    int iOutboundPurgeAge = _CommandFolderMonitor.OutboundPurgeAge;
                    int iDeletedFileCount = 0;
                    foreach (string sFilename in lArchiveFilenames)
                    {
                        // Days counts whole days and drops the rest. With an age of 30, a file
                        // archived 30 days and 23 hours ago gives 30, which is not above 30, so it
                        // is kept until 31 full days have passed.
                        if (DateTime.Now.Subtract(File.GetLastWriteTime(sFilename)).Days > iOutboundPurgeAge)
                        {
                            try
                            {
                                File.Delete(sFilename);
                                iDeletedFileCount ++;
                            }
                            catch
                            {
                                continue; // don't care if this fails for some reason
                            }
                        }
                    }

                    if (iDeletedFileCount > 0)
                        _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: Deleted {0} archived file(s) from {1}", iDeletedFileCount, sArchiveFolder), System.Diagnostics.EventLogEntryType.Information);

                    _LastPurgeDate = DateTime.Today;
                }
                catch (Exception ex)
                {
                    _ClientApplicationHost.AddEntry(String.Format("Folder Monitor: The following error occurred while delete archived  files: {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }
    }
}
