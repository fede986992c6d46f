/*
 * Defines the command payloads for a client: a database connection with its type and connection
 * string, a list of SQL statements, and parameter objects for those statements. It also defines
 * control commands for polling frequency, reload, version retrieval and update, archive removal
 * and folder monitoring. Each parameter type binds itself to a provider DbCommand through
 * AddParametersToCommand and renders a text form through GetDisplayString.
 * ParameterizedCommandDatabase carries a list of these parameters, which stays null until
 * PopulateInitialParameters runs or deserialization fills it. The parameter types are among
 * CommandBase's extra serializer types, so they are written inside a command's XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable]
	public class DatabaseConnection : CommandBase
	{

		#region Properties - Public - Database

		/// <summary>
		/// Both connection fields are XML attributes; when ConnectionString is null the attribute
		/// is left out.
		/// </summary>
		[XmlAttribute]
		public ConnectionType ConnectionType { get; set; }
		[XmlAttribute]
		public string ConnectionString { get; set; }
		#endregion Properties - Public - Database
	}

	[Serializable]
	public abstract class CommandParameterBase
	{

		#region Methods - Static Creator

		private static XmlSerializer CreateSerializer()
		{
			// The extra types from Utilities.GetSubClassTypes are what let XmlSerializer restore
			// the concrete parameter type behind a CommandParameterBase reference.
			return new XmlSerializer(typeof(CommandParameterBase), Utilities.GetSubClassTypes(new[] { typeof(CommandParameterBase) }));
		}

		#endregion Methods - Static Creator

		#region Methods - Instance

		#region Methods - Instance - Serialization

		public string Serialize()
		{
			return Utilities.Serialize(CreateSerializer, this);
		}
		public static CommandParameterBase Deserialize(string sSerializedInfo)
		{
			return Utilities.Deserialize(CreateSerializer, sSerializedInfo) as CommandParameterBase;
		}
		public static CommandParameterBase Deserialize(byte[] rgbSerializedInfo)
		{
			return Utilities.Deserialize(CreateSerializer, rgbSerializedInfo) as CommandParameterBase;
		}

		#endregion Methods - Instance - Serialization

		#region Methods - Instance - Database

		/// <summary>
		/// Implementations build each parameter with cmd.CreateParameter, so it has the provider
		/// type that matches the command, and then append it to cmd.Parameters.
		/// </summary>
		public abstract void AddParametersToCommand(DbCommand cmd);

		#endregion Methods - Instance - Database

		#region Methods - Instance - Display

		/// <summary>
		/// Gives a short human-readable text of the parameter values.
		/// </summary>
		public abstract string GetDisplayString();

		#endregion Methods - Instance - Display

		#endregion Methods - Instance
	}

	[Serializable, Obsolete]
	public class CommandParameterPatient : CommandParameterBase
	{		
		[XmlAttribute]
		public string PatientID { get; set; }

		#region Methods - Instance - Database

		public override void AddParametersToCommand(DbCommand cmd)
		{
			DbParameter parameter;

			// Sends PatientID as a non-Unicode string input named "PatientID".
			parameter = cmd.CreateParameter();
			parameter.DbType = DbType.AnsiString;
			parameter.Direction = ParameterDirection.Input;
			parameter.ParameterName = "PatientID";
			parameter.Value = PatientID;
			cmd.Parameters.Add(parameter);
		}

		#endregion Methods - Instance - Database

		#region Methods - Instance - Display

		public override string GetDisplayString()
		{
			return string.Format("PatientID: {0}", PatientID);
		}

		#endregion Methods - Instance - Display
	}

	public class CommandParameterID : CommandParameterBase
	{		
		[XmlAttribute]
		public string ID { get; set; }

		#region Methods - Instance - Database

		public override void AddParametersToCommand(DbCommand cmd)
		{
			DbParameter parameter;

			parameter = cmd.CreateParameter();
			parameter.DbType = DbType.AnsiString;
			parameter.Direction = ParameterDirection.Input;
			parameter.ParameterName = "ID";
			// The object cast gives both branches a common type. A null ID is sent as DBNull,
			// which the provider passes as SQL NULL.
			parameter.Value = ((ID == null) ? (object)DBNull.Value : ID);
			cmd.Parameters.Add(parameter);
		}

		#endregion Methods - Instance - Database

		#region Methods - Instance - Display

		public override string GetDisplayString()
		{
			return string.Format("ID: {0}", ID);
		}

		#endregion Methods - Instance - Display
	}

	public class CommandParameterDateID : CommandParameterBase
	{
		[XmlAttribute]
		public DateTime MinDate { get; set; }
		[XmlAttribute]
		public string ID { get; set; }

		#region Methods - Instance - Database

		public override void AddParametersToCommand(DbCommand cmd)
		{
			DbParameter parameter;

			// MinDate is added before ID. For providers that bind parameters by position rather
			// than by name, this order has to match the placeholders in the command text.
			parameter = cmd.CreateParameter();
			parameter.DbType = DbType.DateTime;
			parameter.Direction = ParameterDirection.Input;
			parameter.ParameterName = "MinDate";
			parameter.Value = MinDate;
			cmd.Parameters.Add(parameter);
			
			parameter = cmd.CreateParameter();
			parameter.DbType = DbType.AnsiString;
			parameter.Direction = ParameterDirection.Input;
			parameter.ParameterName = "ID";
			parameter.Value = ((ID == null) ? (object)DBNull.Value : ID);
			cmd.Parameters.Add(parameter);
		}

		#endregion Methods - Instance - Database

		#region Methods - Instance - Display

		public override string GetDisplayString()
		{
			// A value at exactly midnight prints as date only, in M/d/yyyy form. Any time part
			// adds h:mm:ss tt, for example 2:30:00 PM. The separators and AM/PM designators come
			// from the current culture.
			if (MinDate.TimeOfDay.TotalMilliseconds == 0)
			{
				return string.Format("ID: {0}, MinDate: {1:M/d/yyyy}", ID, MinDate);
			}
			else
			{
				return string.Format("ID: {0}, MinDate: {1:M/d/yyyy h:mm:ss tt}", ID, MinDate);
			}
		}

		#endregion Methods - Instance - Display
	}

	[Serializable]
	public class CommandParameterDate : CommandParameterBase
	{
		[XmlAttribute]
		public DateTime MinDate { get; set; }

		#region Methods - Instance - Database

		public override void AddParametersToCommand(DbCommand cmd)
		{
			DbParameter parameter;

			parameter = cmd.CreateParameter();
			parameter.DbType = DbType.DateTime;
			parameter.Direction = ParameterDirection.Input;
			parameter.ParameterName = "MinDate";
			parameter.Value = MinDate;
			cmd.Parameters.Add(parameter);
		}

		#endregion Methods - Instance - Database

		#region Methods - Instance - Display

		public override string GetDisplayString()
		{
			// The same midnight rule as the date-and-ID parameter: a zero time of day prints the
			// date only.
			if (MinDate.TimeOfDay.TotalMilliseconds == 0)
			{
				return string.Format("MinDate: {0:M/d/yyyy}", MinDate);
			}
			else
			{
				return string.Format("MinDate: {0:M/d/yyyy h:mm:ss tt}", MinDate);
			}
		}

		#endregion Methods - Instance - Display
	}

	[Serializable]
	public class CommandDatabase : DatabaseConnection
	{

		#region Properties - Public - Database

		/// <summary>
		/// With XmlElement on a list, each statement is written as a repeated element with no
		/// wrapper. The constructor creates an empty list, so callers can add to it without a null
		/// check.
		/// </summary>
		[XmlElement]
		public List<SqlCommand> CommandList { get; set; }

		#endregion Properties - Public - Database

		#region Constructors

		public CommandDatabase()
		{
			CommandList = new List<SqlCommand>();
		}

		#endregion Constructors
	}
	
	[Serializable]
	public class ParameterizedCommandDatabase : CommandDatabase
	{
		#region Properties - Public - Database

		/// <summary>
		/// Not set by any constructor, so this stays null until PopulateInitialParameters runs or
		/// deserialization fills it.
		/// </summary>
		[XmlElement]
		public List<CommandParameterBase> CommandParameterList { get; set; }

		#endregion Properties - Public - Database

		#region Methods - Public - Database

		/// <summary>
		/// Replaces any existing parameters with an empty list. Subclasses override this to put in
		/// their default parameters instead.
		/// </summary>
		public virtual void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>();
		}

		#endregion Methods - Public - Database
	}

	[Serializable]
	public class CommandPollingFrequency : CommandBase
	{

		#region Properties - Public - Polling Frequency

		[XmlElement]
		public int NewFrequency { get; set; }
		#endregion Properties - Public - Polling Frequency
	}

	/// <summary>
	/// This command has no members; the type alone tells the receiver what to do. The same holds
	/// for version retrieval and archive removal below.
	/// </summary>
	[Serializable]
	public class CommandReloadConfiguration : CommandBase
	{
	}

	[Serializable]
	public class CommandRetrieveVersion : CommandBase
	{
	}

	[Serializable]
	public class CommandUpdateVersion : CommandBase
	{

		#region Properties - Public - Version

		[XmlAttribute]
		public string Version { get; set; }
		[XmlAttribute]
		public string Filename { get; set; }
		/// <summary>
		/// XmlSerializer writes a byte array as base64 text inside the element.
		/// </summary>
		[XmlElement]
		public byte[] ContentData { get; set; }

		#endregion Properties - Public - Version
	}

	[Serializable]
	public class CommandRemoveArchive : CommandBase
	{
	}

	[Serializable]
	public class CommandFolderMonitor : CommandBase
	{

		#region Properties - Public - Folder Monitor

		[XmlAttribute]
		public string InboundTargetFolder { get; set; }
		[XmlAttribute]
		public string OutboundTargetFolder { get; set; }
		[XmlAttribute]
		public string OutboundFilenamePattern { get; set; }
		[XmlAttribute]
		public string OutboundArchiveFolder { get; set; }
		#endregion Properties - Public - Folder Monitor

		#region Properties - Public - Folder Monitor - Archiving

		[XmlAttribute]
		public int OutboundFileCountThreshold { get; set; }
		[XmlAttribute]
		public int OutboundPurgeAge { get; set; }

		#endregion Properties - Public - Folder Monitor - Archiving
	}
}
