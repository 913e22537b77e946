/*
 * Holds report settings read from a form's name/value collection and turns them into the date
 * intervals a report is split into. Init fills the fields from tb_* keys with defaults;
 * GetCurrentIntervals uses PeriodType, Quantity and ReportPeriodStartDate (or StartDate and
 * EndDate for a custom period) to build intervals oldest first, and GenerateName labels each one.
 * Subclasses override Init and call the base version first. Every interval runs from midnight to
 * 23:59:59 of its last day.
 */
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AlraNix.Domain.ViewModels
{
	public class ReportParam
	{
		public enum ReportPeriodType
		{
			Period,

			Days,
			Weeks,
			Months,
			Quarters,
			Years
		}

		private int _quantity;
		public ReportPeriodType PeriodType { get; set; }

		/// <summary>
		/// 0 - заявки в этом периоде
		/// 1 - просроченные заявки
		/// 2 - выполненные заявки
		/// </summary>
		public int ReportType { get; set; }

		public DateTime StartDate { get; set; }

		public DateTime EndDate { get; set; }

		public bool FromToday { get; set; }

		public bool FromTodayPeriod { get; set; }

		public bool FromTodayStage { get; set;}

		public int GroupType { get; set; }

		private DateTime _reportPeriodStartDate;

		public DateTime ReportPeriodStartDate
		{
			get
			{
				if(_reportPeriodStartDate == DateTime.MinValue)
				{
					//Не null на случай, если выбран адхок-период отчета, начинающийся между _reportPeriodStartDate и сегоднешней датой
					//В этом случае конечная дата выпадет за рамки диапазона периодов, и автоматически числу будут присвоены нули
					return DateTime.MaxValue;
				}
				return _reportPeriodStartDate;
			}
			set
			{
				_reportPeriodStartDate = value;
			}
		}

		public int Quantity
		{
			get
			{
				return _quantity;
			}
			set
			{
				// Stores the magnitude, so -5 becomes 5; int.MinValue makes Math.Abs throw
				// OverflowException.
				_quantity = Math.Abs(value);
			}
		}

		/// <summary>
		/// Leaves Quantity at 0 and PeriodType at its first member, Period, until Init runs.
		/// </summary>
		public ReportParam()
		{
			
		}

		/// <summary>
		/// Calls the virtual Init, so a subclass override runs before the subclass constructor
		/// body.
		/// </summary>
		public ReportParam(NameValueCollection state)
		{
			Init(state);
		}

		public virtual void Init(NameValueCollection state)
		{
			// Three periods by default, kept when tb_quantity is missing or not a number.
			Quantity = 3;
			bool boolval;
			// Flags change only on a successful parse, so absent fields keep their current value.
			if (bool.TryParse(state["tb_fromtoday"], out boolval))
			{
				FromToday = boolval;
			}
			if (bool.TryParse(state["tb_fromtodayperiod"], out boolval))
			{
				FromTodayPeriod = boolval;
			}
			if (bool.TryParse(state["tb_fromtodaystage"], out boolval))
			{
				FromTodayStage = boolval;
			}

			DateTime start;
			// DateTime.TryParse uses the current culture; an unreadable start falls back to today,
			// and the time part is dropped.
			if (!DateTime.TryParse(state["tb_startdate"], out start))
				start = DateTime.Now;
			StartDate = start.Date;

			DateTime end;
			// FromTodayPeriod must be parsed before this line, because it replaces any given end
			// date with today.
			if (!DateTime.TryParse(state["tb_enddate"], out end) || FromTodayPeriod)
				end = DateTime.Now;
			EndDate = end.Date;

			string field = state["tb_period_type"] ?? "Months";

			// A missing type means months; matching ignores case, and an unknown name throws
			// ArgumentException.
			PeriodType = (ReportPeriodType)Enum.Parse(typeof(ReportPeriodType), field, true);

			field = state["tb_report_type"] ?? "0";
			int fieldval;
			if (int.TryParse(field, out fieldval))
				ReportType = fieldval;

			if(int.TryParse(state["tb_withgroup"], out fieldval))
				GroupType = fieldval;

			if (int.TryParse(state["tb_quantity"], out fieldval))
				Quantity = fieldval;

			DateTime date;
			// FromToday wins over a given report date; only the date part is kept.
			if (!DateTime.TryParse(state["tb_startreportdate"], out date) || FromToday)
				date = DateTime.Now;
			ReportPeriodStartDate = date.Date;
		}

		/// <summary>
		/// Maps a month to its quarter: May gives (5-1)/3+1 = 2, December gives 11/3+1 = 4.
		/// </summary>
		public static int GetQuerter(DateTime date)
		{
			return (date.Month - 1) / 3 + 1;
		}

		/// <summary>
		/// Ends each quarter at 23:59:59 on the day before the next quarter's first day, e.g.
		/// quarter 1 of 2024 ends 31 March; quarter 4 uses 1 January of the next year, and any
		/// other number returns null.
		/// </summary>
		private static Interval<DateTime> GetQuarterInterval(int querter, int year)
		{
			switch (querter)
			{
				case 1:
					{
						var start = new DateTime(year, 1, 1);
						var end = new DateTime(year, 4, 1);
						end = end.AddDays(-1).AddHours(23).AddMinutes(59);
						return new Interval<DateTime>(start, end.AddSeconds(59));
					}
				case 2:
					{
						var start = new DateTime(year, 4, 1);
						var end = new DateTime(year, 7, 1);
						end = end.AddDays(-1).AddHours(23).AddMinutes(59);
						return new Interval<DateTime>(start, end.AddSeconds(59));
					}
				case 3:
					{
						var start = new DateTime(year, 7, 1);
						var end = new DateTime(year, 10, 1);
						end = end.AddDays(-1).AddHours(23).AddMinutes(59);
						return new Interval<DateTime>(start, end.AddSeconds(59));
					}
				case 4:
					{
						var start = new DateTime(year, 10, 1);
						var end = new DateTime(year + 1, 1, 1);
						end = end.AddDays(-1).AddHours(23).AddMinutes(59);
						return new Interval<DateTime>(start, end.AddSeconds(59));
					}
				default:
					return null;
			}
		}

		public IEnumerable<Interval<DateTime>> GetCurrentIntervals()
		{
			DateTime start = ReportPeriodStartDate;
			start = start.Date;
			// The anchor moves to 23:59:59 of its day; every branch below uses only its date, or
			// its year and month.
			start = new DateTime(start.Year, start.Month, start.Day, 23, 59, 59);
			var result = new List<Interval<DateTime>>();
			switch (PeriodType)
			{
				case ReportPeriodType.Days:
				{
					// Quantity days ending on the anchor day, oldest first; e.g. Quantity 3 with
					// anchor 10 March gives 8, 9 and 10 March.
					for (int i = Quantity - 1; i >= 0; i--)
					{
						var date = start.Date.AddDays(-i);
						var lastDate = date.AddHours(23).AddMinutes(59).AddSeconds(59);
						result.Add(new Interval<DateTime>(date, lastDate));
					}
					return result;
				}
				case ReportPeriodType.Weeks:
				{
					for (int i = 0; i < Quantity; i++)
					{
						// The first week holds the anchor, each next one holds the day before the
						// previous week's Monday, and the reverse puts the oldest first.
						result.Add(i != 0 ? GetWeek(result[i - 1].Min.AddDays(-1)) : GetWeek(start));
					}
					result.Reverse();
					return result;
				}
				case ReportPeriodType.Months:
				{
					// Each month ends on the next month's first day minus one, e.g. anchor 15 May
					// 2024 with Quantity 3 gives March, April and May, and February would end on
					// the 29th.
					for (int i = Quantity - 1; i >= 0; i--)
					{
						var date = new DateTime(start.Year, start.Month, 1);
						date = date.AddMonths(-i);
						var lastDate = date.AddMonths(1).AddDays(-1).AddHours(23).AddMinutes(59);
						result.Add(new Interval<DateTime>(date, lastDate.AddSeconds(59)));
					}
					return result;
				}
				case ReportPeriodType.Quarters:
				{
					// Inserting at the front keeps the anchor's quarter last; e.g. anchor 15
					// February 2024 with Quantity 2 gives October–December 2023, then
					// January–March 2024.
					if (Quantity > 0)
					{
						var q = GetQuarterInterval(GetQuerter(start), start.Year);
						result.Insert(0, q);
						for (int i = 1; i < Quantity; i++)
						{
							// Each earlier quarter is built whole from the date three months
							// before the previous quarter's start, so its end is the true last day.
							q = GetQuarterInterval(GetQuerter(q.Min.AddMonths(-3)), q.Min.AddMonths(-3).Year);
							result.Insert(0, q);
						}
					}
					return result;
				}
				case ReportPeriodType.Years:
				{
					for (int i = Quantity - 1; i >= 0; i--)
					{
						var date = new DateTime(start.Year, 1, 1);
						date = date.AddYears(-i);
						var lastDate = date.AddYears(1).AddDays(-1).AddHours(23).AddMinutes(59);
						result.Add(new Interval<DateTime>(date, lastDate.AddSeconds(59)));
					}
					return result;
				}
				case ReportPeriodType.Period:
				{
					// A custom period is one interval from StartDate to the end of EndDate;
					// Quantity and the anchor are not used.
					var interval = new List<Interval<DateTime>>();
					interval.Add(new Interval<DateTime>(StartDate.Date, new DateTime(EndDate.Year, EndDate.Month, EndDate.Day, 23, 59, 59)));
					return interval;
				}
				default:
					// Reached only for a PeriodType value outside the enum, such as one cast from
					// an integer.
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Returns the Monday-to-Sunday week holding the date, e.g. Wednesday 13 March 2024 gives
		/// Monday 11 March 00:00:00 to Sunday 17 March 23:59:59.
		/// </summary>
		private static Interval<DateTime> GetWeek(DateTime date)
		{
			var day = date.DayOfWeek;
			var firstDate = date.Date;
			var lastDate = firstDate.AddHours(23).AddMinutes(59).AddSeconds(59);
			switch (day)
			{
				case DayOfWeek.Monday:
					{
						lastDate = lastDate.AddDays(6);
						return new Interval<DateTime>(firstDate, lastDate);
					}
				case DayOfWeek.Tuesday:
					{
						firstDate = firstDate.AddDays(-1).Date;
						lastDate = lastDate.AddDays(5);
						return new Interval<DateTime>(firstDate, lastDate);
					}
				case DayOfWeek.Wednesday:
					{
						firstDate = firstDate.AddDays(-2).Date;
						lastDate = lastDate.AddDays(4);
						return new Interval<DateTime>(firstDate, lastDate);
					}
				case DayOfWeek.Thursday:
					{
						firstDate = firstDate.AddDays(-3).Date;
						lastDate = lastDate.AddDays(3);
						return new Interval<DateTime>(firstDate, lastDate);
					}
				case DayOfWeek.Friday:
					{
						firstDate = firstDate.AddDays(-4).Date;
						lastDate = lastDate.AddDays(2);
						return new Interval<DateTime>(firstDate, lastDate);
					}
				case DayOfWeek.Saturday:
					{
						firstDate = firstDate.AddDays(-5).Date;
						lastDate = lastDate.AddDays(1);
						return new Interval<DateTime>(firstDate, lastDate);
					}
				case DayOfWeek.Sunday:
					{
						// Sunday already ends the week, so only the start moves back six days.
						firstDate = date.AddDays(-6).Date;
						return new Interval<DateTime>(firstDate, lastDate);
					}
				default:
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Month names follow the current culture; days, months and years show the start only,
		/// weeks, quarters and custom periods show both ends, and an unknown type gives null.
		/// </summary>
		public string GenerateName(Interval<DateTime> interval)
		{
			switch (PeriodType)
			{
				case ReportPeriodType.Days:
					return interval.Min.ToString("dd MMMM yyyy");
				case ReportPeriodType.Months:
					return interval.Min.ToString("MMMM yyyy");
				case ReportPeriodType.Weeks:
					return $"{interval.Min.ToString("dd MMMM yyyy")} - {interval.Max.ToString("dd MMMM yyyy")}";
				case ReportPeriodType.Years:
					return interval.Min.ToString("yyyy");
				case ReportPeriodType.Period:
				case ReportPeriodType.Quarters:
					return $"{interval.Min.ToString("dd MMMM yyyy")} - {interval.Max.ToString("dd MMMM yyyy")}";
				default:
					return null;
			}
		}
	}
}
