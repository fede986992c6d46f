/*
 * Abstract base for schedules: a start date, an integer offset and a daily time window, stored in
 * XML as the single attribute TimeInfo. StartTimesList turns the window into individual start
 * times. CalculateInitialDate passes DateStart through AdjustInitialDate and then calls the
 * subclass's CalculateNextDate repeatedly until it reaches today. GetIDList and GetIDs convert
 * between comma-separated text and integer lists for the subclasses' day attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
	public abstract class RecurrenceBase
	{

		#region Properties - Public Instance

		#region Overridable / Abstract Properties

		[XmlIgnore]
		public abstract RecurrenceFrequency Frequency { get; }

		#endregion Overridable / Abstract Properties
		
		#region Calendar

		[XmlAttribute]
		public DateTime DateStart { get; set; }

		#endregion Calendar

		#region Offset

		[XmlAttribute]
		public int RecurrenceOffset { get; set; }

		#endregion Offset

		#region Time

		[XmlAttribute]
		public string TimeInfo
		{
			get
			{
				// For example, start 08:00, end 17:00 and offset 01:00 give
				// "08:00:00,17:00:00,01:00:00", which TimeSpan.Parse reads back.
				return string.Format("{0},{1},{2}", TimeStart, TimeEnd, TimeOffset);
			}
			set
			{
				string[] parts = value.Split(',');

				// A value without exactly three parts leaves the times unchanged. A null value
				// throws at Split.
				if (parts.Length == 3)
				{
					TimeStart = TimeSpan.Parse(parts[0]);
					TimeEnd = TimeSpan.Parse(parts[1]);
					TimeOffset = TimeSpan.Parse(parts[2]);
				}
			}
		}
		[XmlIgnore]
		public TimeSpan TimeStart { get; set; }
		[XmlIgnore]
		public TimeSpan TimeEnd { get; set; }
		[XmlIgnore]
		public TimeSpan TimeOffset { get; set; }
		[XmlIgnore]
		public List<TimeSpan> StartTimesList
		{
			get
			{
				List<TimeSpan> lStartTimes = new List<TimeSpan>();
				// A zero offset gives only TimeStart. Otherwise it steps from TimeStart by
				// TimeOffset while the time is still before TimeEnd, so the end itself is
				// excluded. For example, 08:00 to 10:00 by 00:30 gives 08:00, 08:30, 09:00 and
				// 09:30. If TimeStart is not before TimeEnd, the list is empty.
				if (TimeOffset.TotalSeconds == 0)
				{
					lStartTimes.Add(TimeStart);
				}
				else
				{
					for (TimeSpan tsNext = TimeStart; tsNext < TimeEnd; tsNext = tsNext.Add(TimeOffset))
					{
						lStartTimes.Add(tsNext);
					}
				}
				
				return lStartTimes;
			}
		}

		#endregion Time

		#endregion Properties - Public Instance

		#region Methods

		#region Methods - Protected

		protected List<int> GetIDList(string sIDs)
		{
			List<int> lIDs = new List<int>();

			foreach (string sID in sIDs.Split(','))
			{
				int ID;
				// Pieces that are not numbers are skipped, so "1,x,3" gives [1,3]. An empty string
				// gives an empty list.
				if (int.TryParse(sID, out ID))
				{
					lIDs.Add(ID);
				}
			}

			return lIDs;
		}


		protected string GetIDs(IEnumerable<int> lIDs)
		{
			StringBuilder sb = new StringBuilder();
			foreach (int ID in lIDs)
			{
				// A comma goes only between items, so [1,15] gives "1,15" and an empty list gives
				// "".
				if (sb.Length > 0)
				{
					sb.Append(",");
				}

				sb.Append(ID);
			}

			return sb.ToString();
		}

		#endregion Methods - Protected
		
		#region Methods - Abstract

		public abstract DateTime CalculateNextDate(DateTime dt);

		#endregion Methods - Abstract

		#region Methods - Virtual

		public virtual DateTime CalculateInitialDate()
		{
			DateTime dtNext = AdjustInitialDate(DateStart);

			// This loop has an empty body and just advances dtNext until it is no earlier than
			// midnight today. A start on or after today is returned as adjusted. The loop ends
			// only if CalculateNextDate returns a later date each time.
			for (DateTime dt = DateTime.Today; dtNext < dt; dtNext = CalculateNextDate(dtNext)) ;
			
			return dtNext;
		}

		public virtual DateTime AdjustInitialDate(DateTime dtInitial)
		{
			// The default keeps the start date; the weekly and absolute monthly schedules override
			// this to move it to a chosen day.
			return dtInitial;
		}

		#endregion Methods - Virtual

		#endregion Methods
	}
}
