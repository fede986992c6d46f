/*
 * Keeps per-tree sync state in a dictionary keyed by tree id. The dictionary is read from an XML
 * file with DataContractSerializer when the object is constructed and is written back by
 * SaveChanges, which Dispose also calls. Constructor flags pick the file: a current-state file in
 * the temp directory by default, or an application-data file under the older or newer name when
 * useGlobalFile is set. Lookups and updates work only on the in-memory map until it is saved. A
 * static lock serializes loads and saves across instances in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using FTM.Shared;

namespace FTM.Sync.Shared
{
	public class SyncProjects : IDisposable
	{
		private static object _lockObject = new object();

		private const string ProjectsFileName2012 = "SyncProjects.xml";
		private const string ProjectsFileName = "SyncProjects2014.xml";
		private const string TempProjectsFileName = "CurrentSyncState2014.xml";

		/// <summary>
		/// These paths match the locations LoadProjects uses for the temp file and for the non-2012
		/// global file.
		/// </summary>
		public static string CurrentProjectsFilePath { get { return Path.Combine(FileUtils.TempDirectory, TempProjectsFileName); } }
		public static string GlobalProjectsFilePath { get { return Path.Combine(FileUtils.FtmApplicationData, ProjectsFileName); } }

		public const string SyncLogDateFormat = "MM-dd-yyyy HHmmss";
		public const string API3ListTreeLogName = "API3ListTreeLog";

		private Dictionary<long, FtmSyncState> syncProjects;
		private string fileLocation;
		private bool _useGlobalFile;
		private bool _use2012;
		/// <summary>
		/// Loads immediately, so a file that exists but cannot be read makes the constructor throw.
		/// </summary>
		public SyncProjects(bool useGlobalFile = false, bool use2012 = false)
		{
			_useGlobalFile = useGlobalFile;
			_use2012 = use2012;
			LoadProjects();
		}

		/// <summary>
		/// Writes the whole map back to the file it was loaded from, so a failed save surfaces as
		/// an exception from Dispose.
		/// </summary>
		public void Dispose()
		{
			SaveChanges();
		}

		public FtmSyncState FindProject(long treeId)
		{
			if (syncProjects.ContainsKey(treeId))
			{
				return syncProjects[treeId];
			}

			return null;
		}

		/// <summary>
		/// A linear scan returning the first entry with that FtmId, in dictionary enumeration
		/// order.
		/// </summary>
		public FtmSyncState FindProject(Guid projectId)
		{
			foreach (var item in syncProjects.Values)
			{
				if (item.FtmId == projectId)
				{
					return item;
				}
			}

			return null;
		}

		/// <summary>
		/// Compares paths case-insensitively through ToLower. xmlFile must not be null whenever any
		/// entry has a download file.
		/// </summary>
		public FtmSyncState FindProject(string xmlFile)
		{
			foreach (var item in syncProjects.Values)
			{
				if (!string.IsNullOrEmpty(item.DownloadFile) &&
					item.DownloadFile.ToLower().Equals(xmlFile.ToLower()))
				{
					return item;
				}
			}

			return null;
		}

		public void RemoveProject(long treeId)
		{
			if (syncProjects.ContainsKey(treeId))
			{
				syncProjects.Remove(treeId);
			}
		}

		/// <summary>
		/// Removes the entry and also deletes its downloaded file from disk.
		/// </summary>
		public void RemoveProject(FtmSyncState state)
		{
			RemoveProject(state.TreeId);

			if (!string.IsNullOrEmpty(state.DownloadFile))
			{
				FileUtils.Delete(state.DownloadFile);
			}
		}

		/// <summary>
		/// An existing tree id is replaced as given. A new tree id in the temp-file mode first
		/// clears the map, so that file holds at most one project. Only on add are an empty
		/// FtmFilePath and ProjectFile set to FileUtils.FtmTreeDataFilePath.
		/// </summary>
		public void UpdateProject(FtmSyncState state)
		{
			if (syncProjects.ContainsKey(state.TreeId))
			{
				syncProjects[state.TreeId] = state;
			}
			else
			{
				if (!_useGlobalFile && syncProjects.Count > 0)
				{
					syncProjects.Clear();
				}

				state.FtmFilePath = string.IsNullOrEmpty(state.FtmFilePath) ? FileUtils.FtmTreeDataFilePath : state.FtmFilePath;
				state.ProjectFile = string.IsNullOrEmpty(state.ProjectFile) ? FileUtils.FtmTreeDataFilePath : state.ProjectFile;
				syncProjects.Add(state.TreeId, state);
			}
		}

		public void SaveChanges()
		{
			lock (_lockObject)
			{
				try
				{
					var serializer = new DataContractSerializer(syncProjects.GetType());

					// File.Create truncates, so a failed write can leave a partial file; the error
					// is passed on to the caller.
					using (var stream = File.Create(fileLocation))
					{
						serializer.WriteObject(stream, syncProjects);
					}
				}
				catch
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Returns a new dictionary, so adding or removing entries there leaves the store alone,
		/// but the FtmSyncState objects are the stored ones, so changes made to them carry into the
		/// next save.
		/// </summary>
		public Dictionary<long, FtmSyncState> GetAllProjects()
		{
			var copyOfProjects = new Dictionary<long, FtmSyncState>(syncProjects.Count);

			foreach (var treeId in syncProjects.Keys)
			{
				copyOfProjects.Add(treeId, syncProjects[treeId]);
			}

			return copyOfProjects;
		}

		/// <summary>
		/// fileLocation is fixed here and reused by SaveChanges, so each instance saves to the file
		/// it loaded from.
		/// </summary>
		private void LoadProjects()
		{
			lock (_lockObject)
			{
				if (_useGlobalFile) fileLocation = Path.Combine(FileUtils.FtmApplicationData, _use2012 ? ProjectsFileName2012 : ProjectsFileName);
				else fileLocation = Path.Combine(FileUtils.TempDirectory, TempProjectsFileName);
				syncProjects = null;

				// A missing file leaves the set empty. A file that exists but cannot be read throws,
				// so it is never saved over with an empty set.
				try
				{
					if (FileUtils.Exists(fileLocation))
					{
						using (var file = File.OpenRead(fileLocation))
						{
							var serializer = new DataContractSerializer(typeof(Dictionary<long, FtmSyncState>));
							syncProjects = (Dictionary<long, FtmSyncState>)serializer.ReadObject(file);
						}
					}
				}
				catch
				{
					throw;
				}

				if (syncProjects == null)
				{
					syncProjects = new Dictionary<long, FtmSyncState>();
				}
			}
		}
	}
}
