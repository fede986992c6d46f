using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// Keeps per-tree sync, upload and download counters, keyed by tree id text, and stores them in
	/// an XML file in the application data folder.
	/// </summary>
	public class TreeStatistics : IDisposable
	{
		private const string OutputFileName = "TreeStatistics.xml";

		// State variables...
		private Dictionary<string, TreeStats> _treeStatsLookup;
		private string _filePath;
		private bool _loadFailed;

		/// <summary>
		/// The file is read once here. Later edits live only in memory until UpdateProject,
		/// RemoveProject or SaveChanges writes the whole set back.
		/// </summary>
		public TreeStatistics()
		{
			// Setup the file path...
			_filePath = Path.Combine(FTM.Shared.FileUtils.FtmApplicationData, OutputFileName);

			// Load the trees...
			this.LoadProjects();
		}

		public void Dispose()
		{
		}

		#region Interface...

		/// <summary>
		/// Online trees are keyed by their numeric id as text, so a tree id of 42 is stored under
		/// "42". The result is marked as an online tree only when createIfNotFound is true.
		/// </summary>
		public TreeStats FindProject(long treeId, bool createIfNotFound = true)
		{
			string tid = treeId.ToString();
			var ts = this.FindProject(tid, createIfNotFound);
			if (ts != null && createIfNotFound == true)
			{
				ts.IsOnlineTree = true;
			}

			return ts;
		}

		/// <summary>
		/// Local projects are keyed by the Guid's default "D" text form. That form must stay
		/// stable, or saved entries will no longer be found.
		/// </summary>
		public TreeStats FindProject(Guid projectId, bool createIfNotFound = true)
		{
			string tid = projectId.ToString();
			return this.FindProject(tid, createIfNotFound);
		}

		/// <summary>
		/// A missing entry is created and added to the map only when createIfNotFound is true;
		/// otherwise null is returned. It is not written to disk until a later save.
		/// </summary>
		private TreeStats FindProject(string tid, bool createIfNotFound)
		{
			TreeStats ts = null;
			if (!_treeStatsLookup.TryGetValue(tid, out ts) && createIfNotFound)
			{
				// Create a new TreeStats object...
				ts = new TreeStats();
				ts.TreeId = tid;

				// Add it to the dictionary...
				_treeStatsLookup.Add(tid, ts);
			}

			return ts;
		}

		public void RemoveProject(long treeId)
		{
			string tid = treeId.ToString();
			this.RemoveProject(tid);
		}

		public void RemoveProject(Guid guid)
		{
			string tid = guid.ToString();
			this.RemoveProject(tid);
		}

		/// <summary>
		/// The file is rewritten only when an entry was actually removed.
		/// </summary>
		private void RemoveProject(string tid)
		{
			// Remove it...
			if (_treeStatsLookup.ContainsKey(tid))
			{
				// Remove it...
				_treeStatsLookup.Remove(tid);

				// Save the changes...
				this.SaveChanges();
			}
		}

		/// <summary>
		/// The entry is added or replaced by TreeId, and the whole collection is then saved. A null
		/// TreeId makes the dictionary throw.
		/// </summary>
		public void UpdateProject(TreeStats stat)
		{
			if (_treeStatsLookup.ContainsKey(stat.TreeId))
			{
				_treeStatsLookup[stat.TreeId] = stat;
			}
			else
			{
				_treeStatsLookup.Add(stat.TreeId, stat);
			}

			this.SaveChanges();
		}

		#endregion
		#region Serialize...

		/// <summary>
		/// XmlSerializer instances are costly to build, so one is shared. The lock is static
		/// because every instance writes to the same file.
		/// </summary>
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(TreeStatsCollection));
		private static object _lockObject = new object();

		/// <summary>
		/// Any failure while writing is swallowed, so the caller is never told that a save did not
		/// happen. A file that existed but could not be read is not overwritten.
		/// </summary>
		public void SaveChanges()
		{
			lock(_lockObject)
			{
				if (_loadFailed)
					return;
				try
				{
					this.Serialize();
				}
				catch(Exception)
				{
				}
			}
		}

		// Loads the tree statistics XML file...
		private void LoadProjects()
		{
			// On a missing, empty or unreadable file, or on any error while reading, the map
			// starts out empty rather than throwing; after a read error the file is not saved over.
			lock(_lockObject)
			{
				// Clear the existing dictionary...
				_treeStatsLookup = null;
				try
				{
					if (FTM.Shared.FileUtils.Exists(_filePath))
					{
						var collection = this.Deserialize();
						if (collection != null && collection.Trees.Count > 0)
						{
							// Create the dictionary...
							_treeStatsLookup = new Dictionary<string, TreeStats>();

							// Move the collection to the dictionary...
							foreach (var ts in collection.Trees)
							{
								// If the file holds duplicate tree ids, the first one read wins
								// and the later ones are dropped.
								if (!_treeStatsLookup.ContainsKey(ts.TreeId))
								{
									_treeStatsLookup.Add(ts.TreeId, ts);
								}
							}
						}
					}
				}
				catch(Exception)
				{
					_loadFailed = true;
				}

				// Did it create...
				if (_treeStatsLookup == null)
				{
					// Empty...
					_treeStatsLookup = new Dictionary<string, TreeStats>();
				}
			}
		}

		private void Serialize()
		{
			// Setup...
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// Adding an empty prefix and namespace stops the serializer from writing the xsi and
			// xsd attributes on the root element.
			ns.Add("", "");

			// Check...
			if (!string.IsNullOrEmpty(_filePath))
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Indent = true;
				// XmlWriter.Create overwrites the whole file each time, writing every tree from
				// the current in-memory map.
				using (XmlWriter writer = XmlWriter.Create(_filePath, settings))
				{
					TreeStatsCollection collection = new TreeStatsCollection();
					collection.Trees = _treeStatsLookup.Values.ToList();

					_serializer.Serialize(writer, collection, ns);
				}
			}
		}

		private TreeStatsCollection Deserialize()
		{
			TreeStatsCollection ts = null;
			// FileMode.Open would throw on a missing file, so this check keeps a missing file
			// quiet, apart from a race with deletion.
			if (File.Exists(_filePath))
			{
				using(FileStream stream = new FileStream(_filePath, FileMode.Open))
				{
					ts = _serializer.Deserialize(stream) as TreeStatsCollection;
				}
			}

			return ts;
		}
#endregion
	}

	#region Serializable classes...

	/// <summary>
	/// The XML element names set in these classes form the on-disk format. Renaming one makes saved
	/// values load as defaults.
	/// </summary>
	[XmlType("stats")]
	public class TreeStatsCollection
	{
		[XmlArray("trees")]
		public List<TreeStats> Trees { get; set; }

		/// <summary>
		/// The list is created here so that a file with no trees element still gives an empty list
		/// rather than null.
		/// </summary>
		public TreeStatsCollection()
		{
			// Create the list...
			this.Trees = new List<TreeStats>();
		}
	}

	[XmlType("tree")]
	public class TreeStats
	{
		[XmlElement("Id")]
		public string TreeId { get; set; }

		[XmlElement("IsOnlineTree")]
		public bool IsOnlineTree { get; set; }

		[XmlElement("LinkedTreeId")]
		public string LinkedTreeId { get; set; }

		[XmlElement("BulkAttempts")]
		public int BulkAttemptCount { get; set; }

		[XmlElement("BulkSuccesses")]
		public int BulkSuccessCount { get; set; }

		[XmlElement("IncrementalAttempts")]
		public int IncrementalAttemptCount { get; set; }

		[XmlElement("IncrementalErrors")]
		public int IncrementalErrorCount { get; set; }

		[XmlElement("IncrementalSuccesses")]
		public int IncrementalSuccessCount { get; set; }

		[XmlElement("SyncUnlinks")]
		public int UnlinkCount { get; set; }

		[XmlElement("SyncRestores")]
		public int RestoreCount { get; set; }

		[XmlElement("GedzDownloadAttempts")]
		public int GedzDownloadAttemptCount { get; set; }

		[XmlElement("GedzDownloadSuccesses")]
		public int GedzDownloadSuccessCount { get; set; }

		[XmlElement("GedzUploadAttempts")]
		public int GedzUploadAttemptCount { get; set; }

		[XmlElement("GedzUploadSuccesses")]
		public int GedzUploadSuccessCount { get; set; }

	}
	#endregion
}
