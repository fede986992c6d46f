/*
 * Two simple schedules. The single schedule runs once on DateStart and reports DateTime.MaxValue
 * to mean no further run. The daily schedule adds RecurrenceOffset days each step and uses the
 * base CalculateInitialDate loop.
 */
using System;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
	public class RecurrenceSingle : RecurrenceBase
	{
		public override RecurrenceFrequency Frequency
		{
			get
			{
				return RecurrenceFrequency.Single;
			}
		}
		
		public override DateTime CalculateInitialDate()
		{
			DateTime dt = DateTime.Now;
			// Gives MaxValue when today is past DateStart, or when it is DateStart and the current
			// time is after TimeEnd. The equality check works only if DateStart has no time part.
			if (dt.Date > DateStart ||
				(dt.Date == DateStart && dt.TimeOfDay.TotalMinutes > TimeEnd.TotalMinutes))
			{
				return DateTime.MaxValue;
			}
			else
			{
				return DateStart;
			}
		}
		public override DateTime CalculateNextDate(DateTime dt)
		{
			return DateTime.MaxValue;
		}

	}

	public class RecurrenceDaily : RecurrenceBase
	{
		public override RecurrenceFrequency Frequency
		{
			get
			{
				return RecurrenceFrequency.Daily;
			}
		}

		public override DateTime CalculateNextDate(DateTime dt)
		{
			// If DateStart is before today, RecurrenceOffset must be positive, otherwise the base
			// initial-date loop never advances.
			return dt.AddDays(RecurrenceOffset);
		}
	}
}
