/*
 * Declares parameterized query commands. Each one overrides PopulateInitialParameters to replace
 * CommandParameterList with a single default date parameter. Most use a date one year before
 * today, the referral list uses one month, and the schedule also binds a null ID. DateTime.Today
 * is read each time the method runs, so the defaults depend on when it is called. Calling it again
 * throws away any values set earlier.
 */
using System;
using System.Collections.Generic;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable]
	public class CommandGetPracticeSchedule : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			// MinDate falls at midnight, so GetDisplayString shows it as a date only. The null ID
			// is later bound as DBNull, which is SQL NULL. On February 29 AddYears(-1) gives
			// February 28.
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDateID { MinDate = DateTime.Today.AddYears(-1), ID = null },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientList : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			// Only a "MinDate" parameter is bound here, with no ID, unlike the practice schedule.
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryBillingAdjustment : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			// Same default as the patient list: one date parameter set to today minus one year.
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryBillingTransaction : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryBiometric : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryDiagnosis : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			// The patient history commands here and below all share this one-year default window;
			// only the class name differs.
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryEncounter : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryMedication : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryOrder : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryPayment : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryPrescription : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryProblem : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			// The default is still a single CommandParameterDate, so a query for this command can
			// use only the MinDate parameter by default.
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryProcedure : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetPatientHistoryReferral : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddYears(-1) },
			};
		}
	}

	[Serializable]
	public class CommandGetReferralList : ParameterizedCommandDatabase
	{
		public override void PopulateInitialParameters()
		{
			// This is a one-month window instead of a year. AddMonths clamps the day, so from the
			// 31st into a shorter month it gives that month's last day.
			CommandParameterList = new List<CommandParameterBase>
			{
				new CommandParameterDate { MinDate = DateTime.Today.AddMonths(-1) },
			};
		}
	}
}
