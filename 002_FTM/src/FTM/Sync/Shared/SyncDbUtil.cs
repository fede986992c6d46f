using System;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FTM.Shared;
using FTM.Data.NextDB;

namespace FTM.Sync.Shared
{
    public class SyncDbUtil
    {
        #region Decrypt and Encrypt
        /// <summary>
        ///  Builds the connection string for the given database file and password
        /// </summary>
        public static SQLiteConnectionStringBuilder CreateConnectionString(string filename, string password)
        {
            // Synchronous writes off and an in-memory journal favour speed over durability if the
            // process stops mid-write. With pooling off, closing the connection releases the file
            // instead of parking it in a pool. DateTimeKind Utc marks DateTime values read back as
            // UTC.
            return new SQLiteConnectionStringBuilder { 
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                SyncMode = SynchronizationModes.Off,
                Pooling = false, 
                JournalMode = SQLiteJournalModeEnum.Memory, 
                ForeignKeys = false, 
                Password = password, 
                DateTimeKind = DateTimeKind.Utc, 
                CollateSettings = Utils.GetCollateSettingsForConnectionString()
            };
        }

        public static SQLiteConnectionStringBuilder CreateConnectionString(string filename)
        {
            // Supplies NextDbUtil.GetB(3) as the password. EncryptDatabase rekeys to this same
            // call, so files it encrypted open through this overload.
            return CreateConnectionString(filename, NextDbUtil.GetB(3));
        }

        /// <summary>
        ///  Wrapper method around Rekey with the old password being empty
        /// </summary>
        public static void EncryptDatabase(string fileName)
        {
            // Any SQLiteException from opening or rekeying is dropped, so the caller carries on as
            // if it succeeded. Every other exception propagates.
            try
            {
                Rekey(fileName, string.Empty, NextDbUtil.GetB(3));
            }
            catch (SQLiteException) { /* Ignore */ }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///  Wrapper method around Rekey with the new password being empty
        /// </summary>
        public static void DecryptDatabase(string fileName)
        {
            try
            {
                Rekey(fileName, NextDbUtil.GetB(3), string.Empty);
            }
            catch (SQLiteException) { /* Ignore */ }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Recrypt the database.
        /// 
        /// Re-encrypts the database with a new password.
        /// 
        /// If newpassword is NULL or an empty string then the database is decrypted.
        /// </summary>
        private static void Rekey(string filename, string oldpassword, string newpassword)
        {
            try
            {
                var sqliteConnectStr = CreateConnectionString(filename, oldpassword);
                using (var connection = new SQLiteConnection(sqliteConnectStr.ConnectionString))
                {
                    try
                    {
                        connection.Open();

                        using (SQLiteCommand dbCommand = connection.CreateCommand())
                        {
                            dbCommand.CommandText = string.Format("PRAGMA key = '{0}'", EscapeSqlLiteral(oldpassword));
                            dbCommand.ExecuteNonQuery();

                            dbCommand.CommandText = string.Format("PRAGMA rekey = '{0}'", EscapeSqlLiteral(newpassword));
                            dbCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static string EscapeSqlLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }
        #endregion
    }
}
