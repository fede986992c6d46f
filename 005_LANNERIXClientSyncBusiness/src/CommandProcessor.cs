/*
 * Polls the sync web service for one certificate's commands and runs them. A
 * System.Threading.Timer calls CheckForCommands at the certificate's polling frequency, with a
 * floor of one minute. Each poll runs under _lockProcessing: it fetches new commands with the
 * certificate's shared security token, verifies the signed response, decrypts each command and
 * dispatches it by type to a ProcessCommand overload. Each result is encrypted with the server
 * public key and returned through AddCommandResult, whose response can carry more commands that
 * are run the same way. ProcessTaskCommand gives task code the same database path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using LANNERIX.Client.Common;
using LANNERIX.Client.Common.Security;
using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Data;
using LANNERIX.Client.Sync.Data.SyncWS;
using LANNERIX.Client.Sync.Shared;
using ProtoBuf;
using Ionic.Zlib;
using Service = LANNERIX.Client.Sync.Data.SyncWS.Service;

namespace LANNERIX.Client.Sync.Business
{
	public class CommandProcessor
	{
		#region Variables and Properties
		/// <summary>
		/// Held for a whole poll and by Stop, so Stop waits for a running poll to finish before the
		/// timer is disposed.
		/// </summary>
		private readonly object _lockProcessing = new object();

		private static readonly TimeSpan _MinCheckInterval = TimeSpan.FromMinutes(1);

		private IClientApplicationHost _ClientApplicationHost;
        private Application _Application;
		private Certificate _Certificate;
		private Timer _Timer;
		#endregion

		#region Initializing Methods
		public CommandProcessor(Certificate cert)
		{
			_Certificate = cert;
		}

		public void Start(IClientApplicationHost cah, Application app)
		{
			_ClientApplicationHost = cah;
            _Application = app;

			SetupTimer();
		}

		public void Stop()
		{
			lock (_lockProcessing)
			{
				StopTimer();
			}
		}
		#endregion

		#region Timer Methods
		/// <summary>
		/// On the first call the timer gets a zero due time, so the first check runs at once; later
		/// calls keep the timer and set both due time and period to the new interval. For example,
		/// 30 seconds is raised to 1 minute, and 90 seconds stays 90 but is logged as 1 minute
		/// because of the int cast.
		/// </summary>
		private void SetupTimer()
		{
			TimeSpan tsFrequency = _Certificate.PollingFrequency;

			if (tsFrequency < _MinCheckInterval)
				tsFrequency = _MinCheckInterval;

			if (_Timer == null)
				_Timer = new Timer(new TimerCallback(Timer_Elapsed), null, TimeSpan.Zero, tsFrequency);
			else
				_Timer.Change(tsFrequency, tsFrequency);

			_ClientApplicationHost.AddEntry(string.Format("Command Processor ({0}): Monitoring for new commands every {1} minute(s)", _Certificate.PracticeKey, (int)tsFrequency.TotalMinutes));
		}

		/// <summary>
		/// Clearing _Timer makes a later SetupTimer create a fresh timer that fires immediately;
		/// the stop is logged only when a timer existed.
		/// </summary>
		private void StopTimer()
		{
			if (_Timer != null)
			{
				_Timer.Dispose();
				_Timer = null;

				_ClientApplicationHost.AddEntry(string.Format("Command Processor ({0}): Successfully stopped", _Certificate.PracticeKey));
			}
		}

		private void Timer_Elapsed(object sender)
		{
			CheckForCommands();
		}
		#endregion

		#region Command Processing Methods
		/// <summary>
		/// The token lock is taken inside the processing lock. Every exception is caught and
		/// logged, so nothing escapes onto the timer thread.
		/// </summary>
		private void CheckForCommands()
		{
			lock (_lockProcessing)
			{
				try
				{
					CommandListResponse response;
                    SecurityToken st = _Certificate.CurrentToken;
					using (Service ws = new LANNERIX.Client.Sync.Data.Service())
					{
                        lock (st)
                        {
                            response = ws.GetNewCommands(new TokenUse(st.TokenUse));
                            st.UpdateTokenUseIndex(response);
                        }

                        if (response.MethodStatus == MethodStatus.Success)
						{
							// A verification failure throws before any command in this response
							// runs; the catch below logs it.
							if (!_Certificate.VerifySignedData(response.UnsignedData, response.SignedData))
								throw new Exception("Verification failed");

							foreach (CommandInfo ci in response.CommandList)
							{
								ProcessCommand(ws, st, ci);
							}
						}
						else if (response.MethodStatus == MethodStatus.SecurityTokenExpired || response.MethodStatus == MethodStatus.SecurityTokenInvalid)
                        {
							_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.CheckForCommands ({0}): Status - {1} - resetting security token", _Certificate.PracticeKey, response.MethodStatus));
                            _Certificate.ResetCurrentToken();
						}
						else
						{
							_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.CheckForCommands ({0}): Status - {1}", _Certificate.PracticeKey, response.MethodStatus));
						}
					}
				}
				catch (Exception ex)
				{
					_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.CheckForCommands ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));
				}
			}
		}

		/// <summary>
		/// The command text is decrypted with the client private key, deserialized and dispatched
		/// by runtime type; an unknown type is reported as a failure with encrypted text. Either
		/// way the result goes back through AddCommandResult.
		/// </summary>
		private void ProcessCommand(Service ws, SecurityToken st, CommandInfo ci)
		{
			try
			{
				bool fSucceeded = false;
				string sResultText = string.Empty;

				CommandBase cb = CommandBase.Deserialize(_Certificate.ClientPrivateKey.DecryptFromBase64(ci.CommandText));

				if (cb is CommandDatabase)
				{
					fSucceeded = ProcessCommand(_ClientApplicationHost, ws, st, ci.CommandCode, (CommandDatabase)cb, false, out sResultText);
				}
				else if (cb is CommandPollingFrequency)
				{
                    fSucceeded = ProcessCommand((CommandPollingFrequency)cb, out sResultText);
				}
				else if (cb is CommandReloadConfiguration)
				{
                    fSucceeded = ProcessCommand((CommandReloadConfiguration)cb, out sResultText);
				}
				else if (cb is CommandRetrieveVersion)
				{
					fSucceeded = ProcessCommand((CommandRetrieveVersion)cb, out sResultText);
				}
				else if (cb is CommandUpdateVersion)
				{
					fSucceeded = ProcessCommand((CommandUpdateVersion)cb, out sResultText);
				}
				else if (cb is CommandRemoveArchive)
				{
					fSucceeded = ProcessCommand((CommandRemoveArchive)cb, out sResultText);
				}
				else if (cb is CommandGetLogEntries)
				{
                    fSucceeded = ProcessCommand((CommandGetLogEntries)cb, out sResultText);
				}
				else if (cb is CommandFolderMonitor)
				{
					fSucceeded = ProcessCommand((CommandFolderMonitor)cb, out sResultText);
				}
				else
				{
					fSucceeded = false;
					sResultText = CreateResultText(string.Format("CommandProcessor.ProcessCommand: Unrecognized Command Type - {0}", cb.GetType().FullName));
				}

				AddCommandResult(ws, st, ci.CommandCode, fSucceeded, sResultText);
			}
			catch (Exception ex)
			{
                // Try to send the ProcessCommand error to the server
                try
                {
                    bool fSucceeded = false;
                    string sResultText = this.CreateResultText(string.Format("CommandProcessor.ProcessCommand: Unrecognized Command Type - {0}", ex.ToString()));
                    lock (st)
                    {
						MethodResponse mr = ws.AddCommandResult(new TokenUse(st.TokenUse), ci.CommandCode, fSucceeded, sResultText);
						st.UpdateTokenUseIndex(mr);
                    }
				}
                catch
                {
                }

				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));
				
			}
		}

        /// <summary>
        /// Sends one result and runs any commands in the reply through ProcessCommand, which sends
        /// its own result here again. The chain goes on until the server returns an empty list or a
        /// non-success status. A verification failure throws to the caller.
        /// </summary>
        public void AddCommandResult(Service ws, SecurityToken st, string sCommandCode, bool fSucceeded, string sResultText)
		{
            CommandListResponse response;
            lock (st)
            {
                response = ws.AddCommandResult(new TokenUse(st.TokenUse), sCommandCode, fSucceeded, sResultText);
				st.UpdateTokenUseIndex(response);
            }

            if (response.MethodStatus == MethodStatus.Success)
			{
				if (!_Certificate.VerifySignedData(response.UnsignedData, response.SignedData))
					throw new Exception("Verification failed");

				foreach (CommandInfo ci in response.CommandList)
				{
					ProcessCommand(ws, st, ci);
				}
			}
			else
			{
				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.AddCommandResult ({0}): Status - {1}", _Certificate.PracticeKey, response.MethodStatus));
			}
		}

		private string CreateResultText(string sResult)
		{
			// Encrypts the text with the server's public key and returns it as Base64.
			return _Certificate.ServerPublicKey.EncryptToBase64(sResult);
		}

		private string CreateResultText(byte[] rgbResult)
		{
			return _Certificate.ServerPublicKey.EncryptToBase64(rgbResult);
		}

		/// <summary>
		/// Only database commands are supported for tasks; any other command type throws
		/// NotImplementedException to the caller. Empty results are ignored, so a task whose first
		/// table has no rows gets empty text.
		/// </summary>
		public bool ProcessTaskCommand(Service ws, SecurityToken st, string sTaskCode, TaskBase tb, out string sResultText)
		{
			bool fSucceeded = false;

			if (tb.Command is CommandDatabase)
			{
				fSucceeded = ProcessCommand(_ClientApplicationHost, ws, st, sTaskCode, (CommandDatabase)tb.Command, true, out sResultText);
			}
			else
			{
				throw new NotImplementedException(string.Format("Unknown task type: {0}", tb.Command.GetType().FullName));
			}

			return fSucceeded;
		}

		/// <summary>
		/// Runs each SqlCommand in order and adds one DataTable per statement to a DataSet. Reads
		/// return query results, and writes return a one-row table whose Count column holds the
		/// affected-row count. Tables are named by ResultKey, or Table{n} where n is the number
		/// already present, so an unnamed third statement becomes Table2. The DataSet is wrapped,
		/// protobuf-serialized, gzip-compressed and encrypted.
		/// </summary>
		private bool ProcessCommand(IClientApplicationHost cah, Service ws, SecurityToken st, string sCommandCode, CommandDatabase cmd, bool fIgnoreEmptyResult, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				IDatabase db = Database.GetDatabase(cmd);

				using (DataSet ds = new DataSet())
				{
					using (MemoryStream stream = new MemoryStream())
					{
						foreach (SqlCommand sql in cmd.CommandList)
						{
							DataTable dt;

							if (sql.SqlAccess == SqlAccess.Read)
							{
								if (cmd is ParameterizedCommandDatabase)
								{
									List<CommandParameterBase> paramList = new List<CommandParameterBase>();
									paramList.AddRange(((ParameterizedCommandDatabase)cmd).CommandParameterList);

									// Parameters are fetched from the server only when the command
									// carries none, and because the list is rebuilt for each read
									// statement, the fetch repeats per statement. Entries that
									// deserialize to null are skipped, and a non-success status
									// leaves the list empty.
									if (paramList.Count == 0)
									{
										CommandParameterResponse cpr;
										lock (st)
										{
                                            cpr = ws.GetCommandParameters(new TokenUse(st.TokenUse), sCommandCode);
                                            st.UpdateTokenUseIndex(cpr);
										}

                                        if (cpr.MethodStatus == MethodStatus.Success)
										{
											foreach (ParameterInfo pi in cpr.ParameterList)
											{
												CommandParameterBase cpb = CommandParameterBase.Deserialize(_Certificate.ClientPrivateKey.DecryptFromBase64(pi.ParameterText));
												if (cpb != null)
													paramList.Add(cpb);
											}
										}
									}

									dt = db.ExecuteParameterizedQuery(sql.CommandText, paramList);
								}
								else
								{
									dt = db.ExecuteQuery(sql.CommandText);
								}
							}
							else
							{
								int recordsAffected = db.ExecuteNonQuery(sql.CommandText);
								dt = new DataTable();
                                dt.Columns.Add("Count", typeof(int));
                                dt.Rows.Add(recordsAffected);
							}

							if (string.IsNullOrWhiteSpace(sql.ResultKey))
								dt.TableName = string.Format("Table{0}", ds.Tables.Count);
							else
								dt.TableName = sql.ResultKey;

							ds.Tables.Add(dt);
						}

						// Only the first table's rows are checked, so later tables with rows still
						// yield empty text when the first table is empty.
						if (fIgnoreEmptyResult && (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0))
						{
							sResultText = string.Empty;
						}
						else
						{
							// The GZipStream must be disposed before ToArray so the compressed
							// data is flushed; MemoryStream.ToArray still works after the stream
							// is closed.
							using (GZipStream gz = new GZipStream(stream, CompressionMode.Compress))
							{
								DataSetWrapper dsw = new DataSetWrapper(ds);
								Serializer.Serialize(gz, dsw);
							}

							sResultText = CreateResultText(stream.ToArray());
						}
					}
				}

				fSucceeded = true;
			}
			catch (Exception ex)
			{
				// The failure result carries the encrypted exception text, and the error is also
				// logged through the host passed in.
				sResultText = CreateResultText(ex.ToString());
				cah.AddEntry(string.Format("CommandProcessor.DatabaseCommand ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

        /// <summary>
        /// The result text is built before the change, so it reports the old minutes. NewFrequency
        /// is taken as minutes and stored as is, while SetupTimer applies the one-minute floor: a
        /// value of 0 is stored but the timer still runs every minute.
        /// </summary>
        private bool ProcessCommand(CommandPollingFrequency cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				sResultText = CreateResultText(string.Format("Changed polling frequency from {0} to {1}", _Certificate.PollingFrequency.TotalMinutes, cmd.NewFrequency));
                _Certificate.PollingFrequency = TimeSpan.FromMinutes(cmd.NewFrequency);
                SetupTimer();

				fSucceeded = true;
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.PollingFrequency ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

        private bool ProcessCommand(CommandReloadConfiguration cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				// This runs on its own thread, so the reply goes out first. The thread's
				// LoadConfiguration blocks in this processor's Stop on _lockProcessing until the
				// current poll releases it, then restarts every certificate. "Success" here only
				// means the thread started.
				Thread th = new Thread(new ThreadStart(_Application.LoadConfiguration));
				th.Start();

				sResultText = CreateResultText("Success");
				fSucceeded = true;
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
                _ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.ReloadConfiguration ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

		private bool ProcessCommand(CommandRetrieveVersion cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				sResultText = CreateResultText(string.Format("Running version {0}", Configuration.BusinessVersion));

				fSucceeded = true;
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
                _ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.ApplicationVersion ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

		private bool ProcessCommand(CommandUpdateVersion cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				string sDirectoryExecutable = AppDomain.CurrentDomain.BaseDirectory;
				string sBusinessVersionPrevious = Configuration.BusinessVersion;

				// There must be an update directory
				string sDirectoryUpdate = Path.Combine(sDirectoryExecutable, "Update");
				if (!Directory.Exists(sDirectoryUpdate))
					Directory.CreateDirectory(sDirectoryUpdate);

				// Convert the version from M.m.b.r to M_m_b_r
				Version v = Version.Parse(cmd.Version);
				string sBusinessVersionNew = string.Format("{0}_{1}_{2}_{3}", v.Major, v.Minor, v.Build, v.Revision);

				// Setup the directory for the new executables
				string sDirectoryNewVersion = Path.Combine(sDirectoryUpdate, sBusinessVersionNew);
				if (!Directory.Exists(sDirectoryNewVersion))
					Directory.CreateDirectory(sDirectoryNewVersion);

				// Extract the file to the update directory
				_ClientApplicationHost.AddEntry(string.Format("Command Processor ({0}): Extracting version {1} to {2}", _Certificate.PracticeKey, cmd.Version, sDirectoryNewVersion));
				// The archive is read from the command's bytes in memory, and existing files in
				// the target folder are overwritten without prompting.
				using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(new MemoryStream(cmd.ContentData)))
					zip.ExtractAll(sDirectoryNewVersion, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);

				// Hand the extracted version to the host to apply
				_ClientApplicationHost.ApplyUpdate(sDirectoryExecutable, sDirectoryNewVersion, sBusinessVersionPrevious, cmd.Version);

				// Stops this processor's polling once the host has the update; the result reports
				// Configuration.BusinessVersion as read at this point.
				StopTimer();
				sResultText = CreateResultText(string.Format("Started updating from {0} to {1}", Configuration.BusinessVersion, cmd.Version));

				fSucceeded = true;
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.UpdateVersion ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

		/// <summary>
		/// Recursively deletes the Archive folder under the base directory; a missing folder still
		/// counts as success.
		/// </summary>
		private bool ProcessCommand(CommandRemoveArchive cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				string sFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive");

				if (Directory.Exists(sFolderPath))
				{
					Directory.Delete(sFolderPath, true);
					sResultText = CreateResultText(string.Format("Deleted folder {0}", sFolderPath));
				}
				else
					sResultText = CreateResultText("Archive folder does not exist");

				fSucceeded = true;
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.RemoveArchive ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

		/// <summary>
		/// Walks the host's event log from the last entry backward and keeps only entries whose
		/// source matches the host's source, ignoring case. It stops when EntryCount entries are
		/// collected or the log runs out, so an EntryCount of 0 or less gives an empty list. The
		/// list is protobuf-serialized, gzip-compressed and encrypted.
		/// </summary>
		private bool ProcessCommand(CommandGetLogEntries cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				int iEntries = cmd.EntryCount;
				List<EventEntry> eel = new List<EventEntry>();

				string sEventLogSourceName = _ClientApplicationHost.EventLogSource;

				using (EventLog el = new EventLog(EventLog.LogNameFromSourceName(sEventLogSourceName, "."), ".", sEventLogSourceName))
				{
					EventLogEntryCollection eleList = el.Entries;

					int ele = eleList.Count;

					while (iEntries > 0 && ele > 0)
					{
						EventLogEntry entry = eleList[--ele];
						if (entry.Source.Equals(sEventLogSourceName, StringComparison.OrdinalIgnoreCase))
						{
							iEntries--;
							eel.Add(new EventEntry()
							{
								EntryType = entry.EntryType,
								Index = entry.Index,
								Message = entry.Message,
								TimeGenerated = entry.TimeGenerated
							});
						}
					}
				}

				using (MemoryStream stream = new MemoryStream())
				{
					using (GZipStream gz = new GZipStream(stream, CompressionMode.Compress))
					{
						Serializer.Serialize(gz, eel);
					}

					sResultText = CreateResultText(stream.ToArray());
				}

				fSucceeded = true;
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.GetLogEntries ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

				fSucceeded = false;
			}

			return fSucceeded;
		}

		/// <summary>
		/// Checks the inbound target, outbound target and outbound archive folders; each missing or
		/// nonexistent one adds a line. The command succeeds only when all three exist, and
		/// otherwise the collected lines are returned as encrypted failure text.
		/// </summary>
		private bool ProcessCommand(CommandFolderMonitor cmd, out string sResultText)
		{
			bool fSucceeded;

			try
			{
				StringBuilder sb = new StringBuilder();

				if (string.IsNullOrWhiteSpace(cmd.InboundTargetFolder))
				{
					sb.AppendLine("Missing InboundTargetFolder");
				}
				else if (!Directory.Exists(cmd.InboundTargetFolder))
				{
					sb.AppendLine("The InboundTargetFolder directory does not exist");
				}

				if (string.IsNullOrWhiteSpace(cmd.OutboundTargetFolder))
				{
					sb.AppendLine("Missing OutboundTargetFolder");
				}
				else if (!Directory.Exists(cmd.OutboundTargetFolder))
				{
					sb.AppendLine("The OutboundTargetFolder directory does not exist");
				}

				if (string.IsNullOrWhiteSpace(cmd.OutboundArchiveFolder))
				{
					sb.AppendLine("Missing OutboundArchiveFolder");
				}
				else if (!Directory.Exists(cmd.OutboundArchiveFolder))
				{
					sb.AppendLine("The OutboundArchiveFolder directory does not exist");
				}

                if (sb.Length == 0)
                {
                    sResultText = CreateResultText("The specified directories are all valid");
                    fSucceeded = true;
                }
                else
                {
                    sResultText = CreateResultText(sb.ToString());
                    fSucceeded = false;
                }
			}
			catch (Exception ex)
			{
				sResultText = CreateResultText(ex.ToString());
				_ClientApplicationHost.AddEntry(string.Format("CommandProcessor.ProcessCommand.FolderMonitor ({0}): Error - {1}", _Certificate.PracticeKey, ex.ToString()));

                fSucceeded = false;
			}

            return fSucceeded;
		}
		#endregion
	}
}
