using System;

using FTM.Shared;
using InstallerLib;

namespace FTM.Sync.Shared
{
    // ReSharper disable once InconsistentNaming
    public class TreeVaultSyncLog
    {
        #region need to be static
        /// <summary>
        /// Static state outlives Close, so a later create call with the same tree or prefix reuses
        /// the same start time and log name.
        /// </summary>
        protected static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        protected static Guid _lastFtmId = Guid.Empty;
        protected static long _lastTreeId = 0;
        protected static SyncType _lastSyncType;
        protected static string _lastPrefix = null;
        private static SyncLogger _syncLogger = null;
        #endregion

        #region Properties
        public static bool IsLoaded
        {
            get
            {
                return false;
            }
        }

        public DateTime LogStartTime
        {
            get
            {
                return _lastSyncStart;
            }
        }
        #endregion

        #region Methods

        /// Инициализирует лог с параметрами по умолчанию
        private static void Initialize()
        {
            // ReSharper disable once UseNullPropagation
            if (_syncLogger != null)
            {
                // The previous logger is closed before it is replaced, so only one log is open at
                // a time.
                _syncLogger.CloseLog();
            }

            _syncLogger = new SyncLogger(isZipped: true, isInCacheFolder: true);

            // The new logger takes the remembered state, which decides which log file it opens.
            _syncLogger._lastFtmId = _lastFtmId;
            _syncLogger._lastSyncStart = _lastSyncStart;
            _syncLogger._lastTreeId = _lastTreeId;
            _syncLogger._lastSyncType = _lastSyncType;

            // An empty prefix opens a sync log. Any other prefix opens a message log.
            if (string.IsNullOrEmpty(_lastPrefix))
            {
                _syncLogger.Initialize();
            }
            else
            {
                _syncLogger.Initialize(_lastPrefix);
            }
        }

        /// Создает лог для синхронизации с заданными параметрами
        /// Если имя создаваемого файла лога соответствует имене открытого или уже созданного, файл не пересоздается а открывается.
        /// Чтобы создать новый файл для того же FtM-дерева, заранее вызовите Close
        public static void CreateSyncLog(Guid ftmId, DateTime startTime, SyncType syncType)
        {
            // Always takes the given start time and type, even when the tree is the same.
            _lastSyncType = syncType;
            _lastSyncStart = startTime;
            _lastFtmId = ftmId;
            _lastPrefix = null;
            Initialize();
        }

        /// Создает лог для синхронизации с текущим временем (закрывает предыдущий, если был открыт)
        /// Если имя создаваемого файла лога соответствует имене открытого или уже созданного, файл не пересоздается а открывается.
        /// Чтобы создать новый файл для того же FtM-дерева, заранее вызовите Close
        public static void CreateSyncLog(Guid ftmId, SyncType syncType)
        {
            // For the same tree, the old start time and sync type are kept, so the log is reopened
            // rather than created anew.
            if (ftmId != _lastFtmId)
            {
                _lastSyncType = syncType;
                _lastFtmId = ftmId;
                _lastSyncStart = DateTime.Now;
            }

            _lastPrefix = null;

            Initialize();
        }

        /// Создает лог для синхронизации с текущим временем и типом синхронизации - после генеалогического поиска (закрывает предыдущий, если был открыт)
        /// Если имя создаваемого файла лога соответствует имене открытого или уже созданного, файл не пересоздается а открывается.
        /// Чтобы создать новый файл для того же FtM-дерева, заранее вызовите Close
        public static void CreateSyncLog(long treeId)
        {
            // For the same tree ID, the old start time is kept and the log is reopened.
            if (_lastTreeId != treeId)
            {
                _lastSyncType = SyncType.SyncAms;
                _lastTreeId = treeId;
                _lastSyncStart = DateTime.Now;
                _lastFtmId = Guid.Empty;
            }

            _lastPrefix = null;

            Initialize();
        }

        /// Создает лог для записи сообщений не связанных с синхронизацией
        /// Чтобы создать новый файл - закрывает предыдущий, если был открыт
        /// Если имя создаваемого файла лога соответствует имене открытого или уже созданного, файл не пересоздается а открывается.
        /// Чтобы создать новый файл для того же FtM-дерева, заранее вызовите Close
        public static void CreateMessageLog(string prefix)
        {
            // For the same prefix, the old start time is kept and the log is reopened.
            if (!string.Equals(_lastPrefix, prefix))
            {
                _lastPrefix = prefix;
                _lastSyncStart = DateTime.Now;
                _lastFtmId = Guid.Empty;
                _lastTreeId = 0;
            }
            Initialize();
        }

        /// Закрывает файловый лог
        public static void Close()
        {
            // Discards the location of the zipped log.
            Close(out _);
        }
        public static void Close(out string finalZipLocation)
        {
            if (_syncLogger != null)
            {
                try
                {
                    _syncLogger?.CloseLog();
                    finalZipLocation = _syncLogger?.CurrentFilenameInZip();
                    // ReSharper disable once EmptyGeneralCatchClause
                    try
                    {
                        // The plain log files are deleted after closing, so only the zip is kept.
                        // Deletion failures are ignored.
                        FileUtils.Delete(_syncLogger._ordinaryFileLocation);
                        FileUtils.Delete(_syncLogger._serviceFileLocation);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // The logger is cleared even if closing throws, so the next create call starts
                    // fresh.
                    _syncLogger = null;
                }
            }
            else
            {
                // With no open log the location is empty, never null.
                finalZipLocation = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing when no log is open.
        /// </summary>
        public static void SaveToZip(string filePath, string zipDirectory = "")
        {
            _syncLogger?.AddToZip(filePath, zipDirectory);
        }

        /// Добавляет в лог строку сообщения
        public static void AddLogEntry(string message)
        {
            _syncLogger?.AddSyncLogEntry(message, (FtmSyncState)null);
        }

        /// Добавляет в лог информацию об ошибке и ее трассировку
        public static void AddLogEntry(Exception ex)
        {
            _syncLogger?.AddSyncLogEntry(ex, (FtmSyncState)null);
        }

        /// Добавляет в лог информацию об ошибке и ее трассировку, также добавляет сообщение
        public static void AddLogEntry(Exception ex, string message)
        {
            _syncLogger?.AddSyncLogEntry(ex, message, (FtmSyncState)null);
        }

        public static void AddServiceLogEntry(string message)
        {
            // Service entries are written only when the verbose log setting is on.
            if (_syncLogger != null && RegistryManager.Default.WriteVerboseLog)
            {
                _syncLogger?.AddServiceLogEntry(message, null);
            }
        }

        public static void AddSyncLogEntriesFromExceptionNotifyee(IExceptionCollector notifyee)
        {
            // A null collector or a null list writes nothing.
            var exceptions = notifyee?.GetExceptions();

            if (exceptions == null)
            {
                return;
            }

            foreach (Exception ex in exceptions)
            {
                AddLogEntry(ex);
            }
        }

        public static string GetLogFilenameInZip()
        {
            if (_syncLogger != null)
            {
                return _syncLogger.CurrentFilenameInZip();
            }
            // Empty string when no log is open.
            return string.Empty;
        }
        #endregion
    }
}
