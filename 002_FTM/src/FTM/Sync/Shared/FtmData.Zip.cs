using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;
using System.Data.SQLite;
using FTM.Shared;
using FTM.Data.NextDB;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
    //Contents of the compressed data file.
    //The zip holds the multi.sync database and the extra data XML, which are extracted to a temporary folder.
    public class FtmDataZip
    {
        private static string _lastZipFilePath;
        private static FtmDataZip _singletonInstance;
        private string _tempExtractPath;
        private string _fileMultiSyncDb;
        private string _fileExtraDataXml;
        private string _filePropertiesXml;
        private ExtraData _extraData;

        public string MultiSyncDb { get { return _fileMultiSyncDb; } }//full filename and path of the multi.sync database inside the zip after it's been extracted
        public ExtraData ExtraData { get { return _extraData; } }//the extra data read from the zip
        #region Singleton implementation
        private FtmDataZip()
        {
            _extraData = new ExtraData();
            InitNew();
        }
        private FtmDataZip(string filePath)
        {
            _lastZipFilePath = filePath;
            InitLoad();
        }
        public static FtmDataZip Instance { get { return _singletonInstance; } }//the singleton instance
        public static void LoadFtmDataZip(FtmSyncState state)//load from the project state
        {
            if (state == null) return;
            LoadFtmDataZip(state.ExtraDataZipFile);
        }
        public static void LoadFtmDataZip(long treeId)//load from the project state
        {
            if (treeId <= 0) return;
            using (var projects = new SyncProjects())
                LoadFtmDataZip(projects.FindProject(treeId));
        }
        public static void LoadFtmDataZip(string zipFilePath)
        {
            if (string.IsNullOrEmpty(zipFilePath) || !File.Exists(zipFilePath)) return;
            if (_singletonInstance != null && _lastZipFilePath != null && _lastZipFilePath.ToLower() == zipFilePath.ToLower())
            {
                if (_lastZipWriteTime.Ticks != DateTime.MinValue.Ticks)
                {
                    if (File.GetLastWriteTimeUtc(zipFilePath).Ticks == _lastZipWriteTime.Ticks)
                        return;//it's the same as when we loaded it
                }
            }

            //This means we're switching zips, so clean up the old one.
            if (_singletonInstance != null)
            {
                _singletonInstance.Cleanup();
                _singletonInstance = null;
            }

            _singletonInstance = new FtmDataZip(zipFilePath);
        }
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
        #endregion

        private void SetTempExtractPath(string prefix)
        {
            var name = string.Format("ftmdata_{0}_{1}", prefix, _lastZipWriteTime.ToString("yyyyMMdd HHmmss"));
            _tempExtractPath = Path.Combine(FileUtils.TempDirectory, name);
            if (Directory.Exists(_tempExtractPath))
                Directory.Delete(_tempExtractPath, true);
            Directory.CreateDirectory(_tempExtractPath);
        }
        private void InitNew()
        {
            _lastZipWriteTime = DateTime.UtcNow;
            SetTempExtractPath("bulk");
        }
        private void InitLoad()
        {
            _lastZipWriteTime = File.GetLastWriteTimeUtc(_lastZipFilePath);
            SetTempExtractPath("incr");
            using (var zip = new ZipFile(_lastZipFilePath))
            {
                foreach (var entry in zip.Entries)
                    if (entry.FileName.Contains("_multi.sync"))
                    {
                        entry.Extract(_tempExtractPath, ExtractExistingFileAction.OverwriteSilently);
                        _fileMultiSyncDb = Path.Combine(_tempExtractPath, entry.FileName);
                        if (!File.Exists(_fileMultiSyncDb)) _fileMultiSyncDb = null;
                    }
                    else if (entry.FileName.Contains("_xml-serialize.xml") || entry.FileName.Contains("extradata.xml"))
                    {
                        entry.Extract(_tempExtractPath, ExtractExistingFileAction.OverwriteSilently);
                        _fileExtraDataXml = Path.Combine(_tempExtractPath, entry.FileName);
                        if (!File.Exists(_fileExtraDataXml)) _fileExtraDataXml = null;
                    }
                    else if (entry.FileName.Contains("_xml-properties.xml"))
                    {
                        entry.Extract(_tempExtractPath, ExtractExistingFileAction.OverwriteSilently);
                        _filePropertiesXml = Path.Combine(_tempExtractPath, entry.FileName);
                        if (!File.Exists(_filePropertiesXml)) _filePropertiesXml = null;
                    }
            }
            DeserializeExtraData();
        }
        private void Cleanup()
        {
            _lastZipWriteTime = DateTime.MinValue;
            try
            {
                if (!string.IsNullOrEmpty(_tempExtractPath) && Directory.Exists(_tempExtractPath))
                    Directory.Delete(_tempExtractPath, true);
            }
            catch { }
        }

        private void DeserializeExtraData()
        {
            _extraData = new ExtraData();
            if (string.IsNullOrEmpty(_fileExtraDataXml) || !File.Exists(_fileExtraDataXml)) return;
            using (var stream = new FileStream(_fileExtraDataXml, FileMode.Open))
            using (XmlReader reader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                _extraData = _extraDataSerializer.Deserialize(reader) as ExtraData;
        }

        public string WriteZip(string projectId, ExtraData extraData, string multiSyncDb)
        {
            return null;
        }

        private static DateTime _lastZipWriteTime = DateTime.MinValue;
        private static readonly XmlSerializer _extraDataSerializer = new XmlSerializer(typeof(ExtraData));
        private static readonly object lockObject = new object();
    }
}
