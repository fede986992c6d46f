/*
 * A monthly schedule on the Nth given weekday of the month. DayOfWeek runs from 0 to 6 like
 * System.DayOfWeek, and WeekOfMonth counts from 0 for the first occurrence. CalculateNextDate goes
 * to the month RecurrenceOffset months after dt's month and finds that weekday, falling back to
 * the last one in the month when N is too large. CalculateInitialDate replaces the base stepping
 * loop and calculates the first occurrence directly.
 */
using System;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
	public class RecurrenceMonthlyRelative : RecurrenceBase
	{
		#region Properties - Public Instance

		#region Relative to First of Month

		[XmlAttribute]
		public int WeekOfMonth { get; set; }
		[XmlAttribute]
		public int DayOfWeek { get; set; }

		#endregion Relative to First of Month

		#region Inherited

		public override RecurrenceFrequency Frequency
		{
			get
			{
				return RecurrenceFrequency.Monthly;
			}
		}

		#endregion Inherited

		#endregion Properties - Public Instance

		#region Methods

		#region Methods - Virtual

		public override DateTime CalculateInitialDate()
		{
			// The occurrence in the month of today, or of a later start date; CalculateNextDate moves
			// RecurrenceOffset months on, so it starts that many months back. One already passed
			// gives the next month's.
			DateTime dtFrom = (DateStart.Date > DateTime.Today) ? DateStart.Date : DateTime.Today;
			DateTime dtNext = CalculateNextDate(dtFrom.AddMonths(-RecurrenceOffset));
			return (dtNext < dtFrom) ? CalculateNextDate(dtFrom.AddMonths(1 - RecurrenceOffset)) : dtNext;
		}

		#endregion Methods - Virtual

		#region Methods - Abstract

		public override DateTime CalculateNextDate(DateTime dt)
		{
			// Only dt's year and month are used, so every date in one month gives the same result.
			DateTime dtFirstOfMonth = (new DateTime(dt.Year, dt.Month, 1)).AddMonths(RecurrenceOffset);
			
			int nYear = dtFirstOfMonth.Year;
			int nMonth = dtFirstOfMonth.Month;
			
			// DayOfWeek = 0 -> 6 (Sunday to Saturday)
			int nDayOfWeek = (int)dtFirstOfMonth.DayOfWeek;

			DateTime dtNext = dtFirstOfMonth;
			// This finds the first target weekday on or after the 1st. For example, if the month
			// starts on Wednesday (3) and the target is Monday (1), 7+1-3=5 gives the 6th.
			if (DayOfWeek >= nDayOfWeek)
			{
				dtNext = dtNext.AddDays(DayOfWeek - nDayOfWeek);
			}
			else
			{
				dtNext = dtNext.AddDays((7 + DayOfWeek) - nDayOfWeek);
			}

			dtNext = dtNext.AddDays(WeekOfMonth * 7);

			// If adding weeks leaves the month, this steps back a week at a time. For example, the
			// 6th plus 28 days falls in the next month, so it steps back to the 27th, the last
			// such weekday.
			while (dtNext.Month != nMonth || dtNext.Year != nYear)
			{
				dtNext = dtNext.AddDays(-7);
			}

			return dtNext;
		}

		#endregion Methods - Abstract

		#endregion Methods
	}
}
