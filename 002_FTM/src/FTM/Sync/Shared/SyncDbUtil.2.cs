using System;
using System.Data.SQLite;
using FTM.Shared;
using FTM.Data.NextDB;
using InstallerLib;

namespace FTM.Sync.Shared
{
    public class SyncDbUtil
    {   
        /// <summary>
        /// Pooling is off so every connection really opens and closes the file, which lets a rekey
        /// act on it alone. An in-memory journal and SyncMode off trade crash durability for speed.
        /// </summary>
        public static SQLiteConnectionStringBuilder CreateConnectionString(string filename, string password)
        {
            var conn = new SQLiteConnectionStringBuilder
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                SyncMode = SynchronizationModes.Off,
                Pooling = false,
                JournalMode = SQLiteJournalModeEnum.Memory,
                ForeignKeys = false,
                Password = password,
                DateTimeKind = DateTimeKind.Utc,
                CollateSettings = Utils.GetCollateSettingsForConnectionString()
            };
            return conn;
        }

        public static SQLiteConnectionStringBuilder CreateConnectionString(string filename)
        {
           return CreateConnectionString(filename, NextDbUtil.GetB(3));
        }

        /// <summary>
        /// Rekeys from no password to the standard one. A SQLiteException is ignored, so a file
        /// that cannot be opened that way is left as it is.
        /// </summary>
        public static void EncryptDatabase(string fileName)
        {
            try
            {
                Rekey(fileName, "", NextDbUtil.GetB(3));
            }
            catch (SQLiteException)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reverse of EncryptDatabase. An empty new password leaves the file unencrypted, and a
        /// SQLiteException is ignored in the same way.
        /// </summary>
        public static void DecryptDatabase(string fileName)
        {
            try
            {
                Rekey(fileName, NextDbUtil.GetB(3), "");
            }
            catch (SQLiteException)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static void Rekey(string filename, string oldpassword, string newpassword)
        {
            try
            {
                var conn = CreateConnectionString(filename, oldpassword);
                using (var masterConnection = new SQLiteConnection(conn.ConnectionString))
                {
                    try
                    {
                        masterConnection.Open();
                        using (var cmd2 = masterConnection.CreateCommand())
                        {
                            // Single quotes are doubled so the password stays one SQL string
                            // literal. A null password is treated as empty.
                            cmd2.CommandText = string.Format("PRAGMA key = '{0}'", (oldpassword ?? "").Replace("'", "''"));
                            cmd2.ExecuteNonQuery();

                            // The key must be applied before the rekey, because the rekey rewrites
                            // the already opened file under the new password.
                            cmd2.CommandText = string.Format("PRAGMA rekey = '{0}'", (newpassword ?? "").Replace("'", "''"));
                            cmd2.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        masterConnection.Close();                        
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
