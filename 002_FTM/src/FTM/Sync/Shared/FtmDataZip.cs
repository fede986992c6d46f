/*
 * Loads a zip that holds a sync database file and an extra-data XML file, extracts them into a
 * temp folder, and deserializes the XML into an ExtraData object held by one static instance. The
 * LoadFtmDataZip overloads resolve a sync state or tree id to a zip path. When the path matches
 * the last one loaded (ignoring case) and its UTC write time is unchanged, the current instance is
 * kept; otherwise the old instance's temp folder is deleted and a new instance is built.
 * CreateFtmDataZip builds an empty instance with its own fresh temp folder instead. Close deletes
 * the temp folder and clears Instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;
using FTM.Shared;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
    public class FtmDataZip
    {

        /// <summary>
        /// Static and shared by every instance: it names the temp folder and drives the reload
        /// check, and MinValue means no usable write time, so the reuse check never passes.
        /// </summary>
        private static DateTime _lastZipWriteTime         = DateTime.MinValue;
        /// <summary>
        /// Set by the loading constructor and compared case-insensitively in LoadFtmDataZip to
        /// decide whether the zip is already loaded.
        /// </summary>
        private static string   _lastZipFilePath          = null;
        
        /// <summary>
        /// One serializer is built once and reused for every load.
        /// </summary>
        private static readonly XmlSerializer _extraDataSerializer
            = new XmlSerializer(typeof( ExtraData ));
        /// <summary>
        /// The instance Instance returns; it is null until a load or create succeeds and again
        /// after Close.
        /// </summary>
        private static FtmDataZip _singletonInstance        = null;
        private        string     _tempExtractPath          = null;
        /// <summary>
        /// The extracted file paths stay null when no matching entry was found or the entry
        /// produced no file.
        /// </summary>
        private        string     _fileMultiSyncDb          = null;
        private        string     _fileExtraDataXml         = null;
        private        string     _filePropertiesXml        = null;
        private        ExtraData  _extraData                = null;
        /// <summary>
        /// Taken by Close around clearing the singleton.
        /// </summary>
        private static readonly object lockObject           = new object();
        public  ExtraData ExtraData { get { return _extraData; } }
        public  string MultiSyncDb { get { return _fileMultiSyncDb; } }

        /// <summary>
        /// Builds an empty instance: a new ExtraData and a "bulk" temp folder named from the
        /// current UTC time.
        /// </summary>
        private FtmDataZip()
        {
            _extraData = new ExtraData();
            InitNew();
        }

        /// <summary>
        /// The path is stored before InitLoad, because InitLoad reads the write time and opens the
        /// zip from this field.
        /// </summary>
        private FtmDataZip(string filePath)
        {
            _lastZipFilePath = filePath;
            InitLoad();
        }

        public static FtmDataZip Instance
        {
            get { return _singletonInstance; }
        }

        /// <summary>
        /// A null state is ignored; otherwise the state's ExtraDataZipFile path is loaded.
        /// </summary>
        public static void LoadFtmDataZip(FtmSyncState state)
        {
            if (state == null) return;
            LoadFtmDataZip( state.ExtraDataZipFile );
        }
        /// <summary>
        /// Non-positive ids are ignored; otherwise the project for the tree is looked up in a
        /// SyncProjects that is disposed after the call, and the result is passed on.
        /// </summary>
        public static void LoadFtmDataZip(long treeId)
        {
            if (treeId <= 0)
                return;

            using (var projects = new SyncProjects(false, false))
            {
                LoadFtmDataZip( projects.FindProject(treeId) );
            }
        }
        public static void LoadFtmDataZip(string zipFilePath)

        {
            // An empty or missing path returns at once and leaves the current instance untouched.
            if (string.IsNullOrEmpty( zipFilePath) || !File.Exists(zipFilePath))
                return;

            // For example, if a zip was loaded when its write time was T, a second call for the
            // same path while the file still shows T returns here. If the file was rewritten
            // since, the ticks differ and it is reloaded.
            if (_singletonInstance != null && _lastZipFilePath != null && _lastZipFilePath.ToLower() == zipFilePath.ToLower())
            {
                if (_lastZipWriteTime.Ticks != DateTime.MinValue.Ticks &&
                    File.GetLastWriteTimeUtc(zipFilePath).Ticks == _lastZipWriteTime.Ticks)
                    return ;
            }

            // The previous instance's temp folder is removed before the replacement is built.
            if (_singletonInstance != null)
            {
                _singletonInstance.Cleanup();
                _singletonInstance = null;
            }
            // If extraction or deserialization throws, the exception leaves this method and
            // Instance stays null.
            _singletonInstance = new FtmDataZip( zipFilePath);

        }
       
        /// <summary>
        /// Replaces any current instance with an empty one without calling Cleanup on it.
        /// </summary>
        public static void CreateFtmDataZip()
        {
            _singletonInstance = new FtmDataZip();
        }

        public static void Close()
        {
            lock (lockObject)
            {
                if (_singletonInstance != null)
                {
                    _singletonInstance.Cleanup();
                    _singletonInstance = null;
                }
            }
        }

        /// <summary>
        /// The folder is named "ftmdata_{prefix}_{yyyyMMdd HHmmss}" from _lastZipWriteTime. An
        /// existing folder of that name is deleted with its contents, so files left over from an
        /// earlier extraction are not picked up.
        /// </summary>
        private  void SetTempExtractPath(string prefix)
        {
            string folderName = string.Format ("ftmdata_{0}_{1}", prefix, _lastZipWriteTime.ToString("yyyyMMdd HHmmss"));
            _tempExtractPath = Path.Combine(FileUtils.TempDirectory, folderName);
            if (Directory.Exists(_tempExtractPath))
                Directory.Delete(_tempExtractPath, true);
            Directory.CreateDirectory(_tempExtractPath );
        }
        /// <summary>
        /// The write time has to be set before SetTempExtractPath, which builds the folder name
        /// from it.
        /// </summary>
        private void InitNew()
        {
            _lastZipWriteTime = DateTime.UtcNow;
            SetTempExtractPath("bulk");
        }
        /// <summary>
        /// The order matters: the write time names the folder, the folder must exist before
        /// extraction, and deserialization reads the path chosen by the loop.
        /// </summary>
        private void InitLoad()
        {
            _lastZipWriteTime = File.GetLastWriteTimeUtc(_lastZipFilePath);
            SetTempExtractPath("incr");
            using (var zip = new ZipFile(_lastZipFilePath))
            {
                // Entries are matched by substring, so when several names match, the last one
                // extracted wins. A path is set back to null if no file appears on disk after
                // extraction. An entry whose name leads outside the temp folder is skipped.
                string extractRoot = Path.GetFullPath(_tempExtractPath) + Path.DirectorySeparatorChar;
                foreach (var ze in zip.Entries)
                {
                    if (!Path.GetFullPath(Path.Combine(_tempExtractPath, ze.FileName)).StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A name is tested against the database pattern first, so an entry matching
                    // both that and an XML pattern is treated as the database.
                    if (ze.FileName.Contains("_multi.sync"))
                    {
                        ze.Extract(_tempExtractPath, ExtractExistingFileAction.OverwriteSilently);
                        _fileMultiSyncDb = Path.Combine(_tempExtractPath, ze.FileName);
                        if (!File.Exists(_fileMultiSyncDb))
                            _fileMultiSyncDb = null;
                    }
                    else if (ze.FileName.Contains("_xml-serialize.xml") ||
                             ze.FileName.Contains("extradata.xml"))
                    {
                        ze.Extract(_tempExtractPath, ExtractExistingFileAction.OverwriteSilently);
                        _fileExtraDataXml = Path.Combine(_tempExtractPath, ze.FileName);
                        if (!File.Exists(_fileExtraDataXml))
                            _fileExtraDataXml = null;
                    }
                    else if (ze.FileName.Contains("_xml-properties.xml"))
                    {
                        ze.Extract(_tempExtractPath, ExtractExistingFileAction.OverwriteSilently);
                        _filePropertiesXml = Path.Combine(_tempExtractPath, ze.FileName);
                        if (!File.Exists(_filePropertiesXml))
                            _filePropertiesXml = null;
                    }
                }
            }
            // This runs after the loop, so it reads the last extra-data entry that matched.
            DeserializeExtraData();
        }
        /// <summary>
        /// Cleanup resets the shared write time and tries to delete the temp folder. Delete
        /// failures are swallowed so that Close and reloads still go on, and the stored file paths
        /// are left as they were.
        /// </summary>
        private void Cleanup()
        {
            _lastZipWriteTime = DateTime.MinValue;
            try
            {
                if (!string.IsNullOrEmpty(_tempExtractPath) && Directory.Exists(_tempExtractPath))
                    Directory.Delete(_tempExtractPath, true);
            }
            catch {}
        }
        /// <summary>
        /// With no extra-data XML this always leaves a fresh, empty ExtraData. DTDs are refused and
        /// XmlResolver is null, so external resources referenced by the XML are not fetched.
        /// </summary>
        private void DeserializeExtraData()
        {
            _extraData = new ExtraData();
            if (string.IsNullOrEmpty(_fileExtraDataXml) || !File.Exists(_fileExtraDataXml))
                return;

            using (var fs = new FileStream(_fileExtraDataXml, FileMode.Open) )
            using (XmlReader r = new XmlTextReader(fs) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                    // If the result is not an ExtraData, the as cast leaves _extraData null
                    // instead of throwing. Malformed XML makes Deserialize throw, and that
                    // exception leaves the method.
                    _extraData = _extraDataSerializer.Deserialize(r) as ExtraData;
            }
        }

        public string WriteZip(string projectId, ExtraData extraData, string multiSyncDb)
        {
            return null;
        }



    }
}
