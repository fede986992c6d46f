/*
 * Checks how each recurrence type computes run dates and start times, using a Friday as a fixed
 * reference and DateTime.Today where the result depends on the current date. RunTimes subclasses
 * RecurringData so its protected InitializeNextRunTime and CalculateNextRunTime, which combine
 * dates with start times, can be called directly. The last test reaches RecurringTask's private
 * timer callback and next run time by reflection.
 */
using System;
using System.Reflection;
using LANNERIX.Client.Sync.Business;
using LANNERIX.Client.Sync.Shared;
using Xunit;

namespace LANNERIX.Tests
{
	public class RecurrenceTests
	{
		/// <summary>
		/// A Friday, the reference day for the fixed-date checks below.
		/// </summary>
		private static readonly DateTime Friday = new DateTime(2026, 1, 2);

		[Fact]
		public void SingleRunsOnItsDateUntilItsEndTimeHasPassed()
		{
			RecurrenceSingle future = new RecurrenceSingle { DateStart = DateTime.Today.AddDays(3) };
			RecurrenceSingle passed = new RecurrenceSingle { DateStart = DateTime.Today, TimeInfo = "00:00:00,00:00:00,00:00:00" };

			Assert.Equal(DateTime.Today.AddDays(3), future.CalculateInitialDate());
			// Starting today with an end of midnight, its one time has passed, so it never runs
			// and gives DateTime.MaxValue; a single recurrence also has no date after its own.
			Assert.Equal(DateTime.MaxValue, passed.CalculateInitialDate());
			Assert.Equal(DateTime.MaxValue, future.CalculateNextDate(DateTime.Today.AddDays(3)));
		}

		[Fact]
		public void DailyStepsByItsOffsetFromTheStartToTodayOrLater()
		{
			RecurrenceDaily rd = new RecurrenceDaily { DateStart = DateTime.Today.AddDays(-5), RecurrenceOffset = 2 };

			Assert.Equal(Friday.AddDays(2), rd.CalculateNextDate(Friday));
			// From five days ago in steps of 2 the dates run -5, -3, -1, +1, so the first on or
			// after today is tomorrow.
			Assert.Equal(DateTime.Today.AddDays(1), rd.CalculateInitialDate());
		}

		[Fact]
		public void WeeklyTakesTheNextChosenDayOrTheFirstOneOffsetWeeksOn()
		{
			RecurrenceWeekly rw = new RecurrenceWeekly { RecurrenceOffset = 2, DaysOfWeek = "3,1" };

			// From a Monday, the next chosen day that week is Wednesday, two days later; from the
			// Friday, past both chosen days, it goes to the Monday two weeks after that week's
			// Monday; the initial date instead takes the very next chosen day, the following
			// Monday, without the offset.
			Assert.Equal(new DateTime(2026, 1, 7), rw.CalculateNextDate(new DateTime(2026, 1, 5)));
			Assert.Equal(new DateTime(2026, 1, 12), rw.CalculateNextDate(Friday));
			Assert.Equal(new DateTime(2026, 1, 5), rw.AdjustInitialDate(Friday));
		}

		[Fact]
		public void MonthlyAbsoluteClampsDaysToTheEndOfTheMonth()
		{
			RecurrenceMonthlyAbsolute rma = new RecurrenceMonthlyAbsolute { RecurrenceOffset = 2, DaysOfMonth = "31,15" };

			// Day 31 becomes April's 30th, which is after the 20th; from the 30th no chosen day is
			// left, so it moves two months to June and takes the earlier day, the 15th; with an
			// offset of 1, the 31st of January clamps to February's 28th.
			Assert.Equal(new DateTime(2026, 4, 30), rma.CalculateNextDate(new DateTime(2026, 4, 20)));
			Assert.Equal(new DateTime(2026, 6, 15), rma.CalculateNextDate(new DateTime(2026, 4, 30)));
			Assert.Equal(new DateTime(2026, 2, 28), new RecurrenceMonthlyAbsolute { RecurrenceOffset = 1, DaysOfMonth = "31" }.CalculateNextDate(new DateTime(2026, 1, 31)));
		}

		[Fact]
		public void MonthlyRelativeTakesTheNthWeekdayOrTheLastOneInTheMonth()
		{
			// From the Friday the next month is February, whose first Tuesday is the 3rd:
			// WeekOfMonth 1 gives the second, the 10th, and WeekOfMonth 4 finds no fifth Tuesday
			// and takes the last, the 24th.
			Assert.Equal(new DateTime(2026, 2, 10), new RecurrenceMonthlyRelative { RecurrenceOffset = 1, WeekOfMonth = 1, DayOfWeek = 2 }.CalculateNextDate(Friday));
			Assert.Equal(new DateTime(2026, 2, 24), new RecurrenceMonthlyRelative { RecurrenceOffset = 1, WeekOfMonth = 4, DayOfWeek = 2 }.CalculateNextDate(Friday));

			// dtStart is the first of a month three months ahead, and dtNextMonth the first day of
			// the following month with the same weekday.
			DateTime dtStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(3);
			DateTime dtNextMonth = dtStart.AddMonths(1);
			while (dtNextMonth.DayOfWeek != dtStart.DayOfWeek)
				dtNextMonth = dtNextMonth.AddDays(1);
			// Starting on the weekday's first occurrence gives the start itself; starting a day
			// later gives the next month's first occurrence, so the offset of 2 is not applied to
			// the initial date.
			Assert.Equal(dtStart, new RecurrenceMonthlyRelative { DateStart = dtStart, RecurrenceOffset = 2, DayOfWeek = (int)dtStart.DayOfWeek }.CalculateInitialDate());
			Assert.Equal(dtNextMonth, new RecurrenceMonthlyRelative { DateStart = dtStart.AddDays(1), RecurrenceOffset = 2, DayOfWeek = (int)dtStart.DayOfWeek }.CalculateInitialDate());
		}

		[Fact]
		public void StartTimesRunFromTheStartBeforeTheEndOrAreTheStartAloneWithoutAnOffset()
		{
			RecurrenceDaily rd = new RecurrenceDaily { TimeInfo = "08:00:00,09:00:00,00:25:00" };
			// Times run from 08:00 in steps of 25 minutes: 08:00, 08:25 and 08:50, and the next,
			// 09:15, is past the 09:00 end.
			Assert.Equal(new[] { TimeSpan.FromMinutes(480), TimeSpan.FromMinutes(505), TimeSpan.FromMinutes(530) }, rd.StartTimesList);

			rd.TimeInfo = "07:00:00,00:00:00,00:00:00";
			// With a zero step, only the start time is listed.
			Assert.Equal(new[] { TimeSpan.FromHours(7) }, rd.StartTimesList);
		}

		private class RunTimes : RecurringData
		{
			public RunTimes(RecurrenceBase rb) : base(new Certificate("TESTPRACTICE1"), "T", new TaskBase { Recurrence = rb })
			{
			}

			public DateTime First()
			{
				return InitializeNextRunTime();
			}

			public DateTime Next(DateTime dtLastRunTime)
			{
				return CalculateNextRunTime(dtLastRunTime);
			}
		}

		[Fact]
		public void ARunIsFollowedByTheNextStartTimeThatDayThenByTheFirstOneOnTheNextDate()
		{
			RunTimes weekly = new RunTimes(new RecurrenceWeekly { RecurrenceOffset = 1, DaysOfWeek = "1", TimeInfo = "08:00:00,15:00:00,06:00:00" });
			// The start times are 08:00 and 14:00, since 20:00 passes the 15:00 end; after 08:00
			// on a Monday the next run is 14:00 that day, and after 14:00 it is 08:00 the next
			// Monday.
			Assert.Equal(new DateTime(2026, 1, 5, 14, 0, 0), weekly.Next(new DateTime(2026, 1, 5, 8, 0, 0)));
			Assert.Equal(new DateTime(2026, 1, 12, 8, 0, 0), weekly.Next(new DateTime(2026, 1, 5, 14, 0, 0)));

			// Steps forward a week at a time from today while the next week stays in this month,
			// reaching the last day this month with today's weekday, which WeekOfMonth 4 picks, at
			// 23:59.
			DateTime dtLastThisMonth = DateTime.Today;
			while (dtLastThisMonth.AddDays(7).Month == DateTime.Today.Month)
				dtLastThisMonth = dtLastThisMonth.AddDays(7);
			RunTimes monthly = new RunTimes(new RecurrenceMonthlyRelative { RecurrenceOffset = 1, WeekOfMonth = 4, DayOfWeek = (int)DateTime.Today.DayOfWeek, TimeInfo = "23:59:00,23:59:00,00:00:00" });
			Assert.Equal(dtLastThisMonth.Add(new TimeSpan(23, 59, 0)), monthly.First());
		}

		[Fact]
		public void ARunMoreThanAWeekAwayKeepsItsTimeThroughEachRecheckAndARecheckAfterStopDoesNothing()
		{
			MethodInfo miTimerCallback = typeof(RecurringTask).GetMethod("TimerCallback", BindingFlags.NonPublic | BindingFlags.Instance);
			FieldInfo fiNextRunTime = typeof(RecurringTask).GetField("_NextRunTime", BindingFlags.NonPublic | BindingFlags.Instance);
			// The first run is twenty days away, more than a week off; one timer callback must
			// leave _NextRunTime at that date.
			RunTimes daily = new RunTimes(new RecurrenceDaily { DateStart = DateTime.Today.AddDays(20), RecurrenceOffset = 30 });

			daily.Start(new RecordingHost());
			miTimerCallback.Invoke(daily, new object[] { null });
			Assert.Equal(DateTime.Today.AddDays(20), fiNextRunTime.GetValue(daily));

			daily.Stop();
			// After Stop, a further callback has to return without throwing, which is all this
			// call checks.
			miTimerCallback.Invoke(daily, new object[] { null });
		}
	}
}
