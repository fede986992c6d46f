/*
 * A weekly schedule on chosen weekdays, numbered 0 for Sunday to 6 for Saturday as in
 * System.DayOfWeek, and kept as a sorted list with a comma-separated XML form. The next date is
 * the next chosen day later in the same week. If there is none, the result is the first chosen day
 * of the week RecurrenceOffset weeks ahead. Time of day carries through because only AddDays is
 * used.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using LANNERIX.Client.Sync.Shared;

namespace LANNERIX.Client.Sync.Shared
{
	public class RecurrenceWeekly : RecurrenceBase
	{
		#region Properties - Public Instance

		#region Weekly Configuration

		[XmlAttribute]
		public string DaysOfWeek
		{
			get
			{
				return GetIDs(DaysOfWeekList);
			}
			set
			{
				DaysOfWeekList = GetIDList(value).ToList();
			}

		}

		private List<int> _DaysOfWeekList = new List<int>();
		[XmlIgnore]
		public List<int> DaysOfWeekList
		{
			get
			{
				return _DaysOfWeekList;
			}
			set
			{
				_DaysOfWeekList = value.OrderBy(o => o).ToList();
			}
		}

		#endregion Weekly

		#region Inherited

		public override RecurrenceFrequency Frequency
		{
			get
			{
				return RecurrenceFrequency.Weekly;
			}
		}

		#endregion Inherited

		#endregion Properties - Public Instance

		#region Methods

		#region Methods - Virtual

		public override DateTime AdjustInitialDate(DateTime dtInitial)
		{
			// A start on a chosen weekday is kept. Otherwise it moves with an offset of 1, so it
			// lands within the same or the next week.
			return (DaysOfWeekList.Contains((int)dtInitial.DayOfWeek))
				? dtInitial
				:CalculateNextDate(dtInitial, 1);
		}

		#endregion Methods - Virtual

		#region Methods - Abstract

		public override DateTime CalculateNextDate(DateTime dt)
		{
			return CalculateNextDate(dt, RecurrenceOffset);
		}

		private DateTime CalculateNextDate(DateTime dt, int nRecurrenceOffset)
		{
			int nDayOfWeek = (int)dt.DayOfWeek;

			// For example, with days [1,3,5] and dt on Wednesday (3), 5 is picked and two days are
			// added, giving Friday.
			List<int> rgDates = DaysOfWeekList.Where(o => o > nDayOfWeek).ToList();
			if (rgDates.Count > 0)
			{
				return dt.AddDays(rgDates[0] - nDayOfWeek);
			}

			// This goes back to the Sunday of dt's week, forward by whole weeks, then to the first
			// chosen day. For example, from Friday with offset 2 and first day 1, it does -5, +14,
			// +1, which is 10 days later. An empty list throws at First().
			dt = dt.AddDays(-nDayOfWeek).AddDays(7 * nRecurrenceOffset);
			dt = dt.AddDays(DaysOfWeekList.First());

			return dt;
		}

		#endregion Methods - Abstract

		#endregion Methods
	}
}
