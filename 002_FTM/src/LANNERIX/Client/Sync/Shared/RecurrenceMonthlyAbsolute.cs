/*
 * A monthly schedule on listed days of the month. DaysOfMonth is the comma-separated XML form of a
 * list that is kept sorted. The next date is the next listed day later in the same month, with
 * days past the month's length clamped to its last day. If there is none, the result is the first
 * listed day in the month RecurrenceOffset months ahead.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIX.Client.Sync.Shared
{
	public class RecurrenceMonthlyAbsolute : RecurrenceBase
	{
		#region Properties - Public Instance

		#region Monthly Configuration

		[XmlAttribute]
		public string DaysOfMonth
		{
			get
			{
				return GetIDs(DaysOfMonthList);
			}
			set
			{
				DaysOfMonthList = GetIDList(value).ToList();
			}

		}

		private List<int> _DaysOfMonthList = new List<int>();
		[XmlIgnore]
		public List<int> DaysOfMonthList
		{
			get
			{
				return _DaysOfMonthList;
			}
			set
			{
				// Sorting here makes index 0 the earliest day, which CalculateNextDate relies on.
				// Changing the list through the getter skips this sort.
				_DaysOfMonthList = value.OrderBy(o => o).ToList();
			}
		}

		#endregion Monthly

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

		public override DateTime AdjustInitialDate(DateTime dtInitial)
		{
			// A start date that is already a listed day is kept. Otherwise it moves with an offset
			// of 1, so the first occurrence is in this month or the next whatever RecurrenceOffset
			// is.
			return (DaysOfMonthList.Contains(dtInitial.Day))
				? dtInitial
				: CalculateNextDate(dtInitial, 1);
		}

		#endregion Methods - Virtual

		#region Methods - Abstract

		public override DateTime CalculateNextDate(DateTime dt)
		{
			return CalculateNextDate(dt, RecurrenceOffset);
		}

		private DateTime CalculateNextDate(DateTime dt, int nRecurrenceOffset)
		{
			int nDaysInMonth = DateTime.DaysInMonth(dt.Year, dt.Month);
			// Example with days [15,31] in a 30-day month: from the 10th, 15 is picked. From the
			// 20th, 31 is clamped to 30, which is later, so the 30th is picked. From the 30th
			// nothing is later, so the date moves on to a following month.
			List<int> rgDates = DaysOfMonthList.Where(o => Math.Min(o, nDaysInMonth) > dt.Day).ToList();
			if (rgDates.Count > 0)
			{
				return new DateTime(dt.Year, dt.Month, Math.Min(rgDates[0], nDaysInMonth));
			}
			else
			{
				// For example, offset 2 from any January date goes to March 1, and a first listed
				// day of 31 in February is clamped to 28 or 29. An empty list throws at
				// DaysOfMonthList[0].
				DateTime dtFirstOfMonth = (new DateTime(dt.Year, dt.Month, 1)).AddMonths(nRecurrenceOffset);
				DateTime dtMonthEnd = dtFirstOfMonth.AddMonths(1).AddDays(-1);
				
				int nYear = dtFirstOfMonth.Year;
				int nMonth = dtFirstOfMonth.Month;
				int nDay = DaysOfMonthList[0];

				if (nDay > dtMonthEnd.Day)
				{
					nDay = dtMonthEnd.Day;
				}

				return new DateTime(nYear, nMonth, nDay);
			}
		}

		#endregion Methods - Abstract

		#endregion Methods
	}
}
