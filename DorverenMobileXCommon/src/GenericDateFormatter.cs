using System;
using System.Collections.Generic;
using System.Globalization;

using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common
{
	/// <summary>
	///     Handles generic date formatting.
	/// </summary>
	public static class GenericDateFormatter
	{
		#region Public properties

		/// <summary>
		///     Associated workstation formatting.
		/// </summary>
		public static string WorkstationDateFormatString { get; set; }

		/// <summary>
		///     Generic date formatting (day, month, year, ...)
		/// </summary>
		public static string GenericDateFormatString { get; set; }

		/// <summary>
		///     Date precedence (day before month or differently?)
		/// </summary>
		public static bool IsDayBeforeMonth { get; set; }

		/// <summary>
		///     Literals (text that doesn't get localized)
		/// </summary>
		public static string[] Literals { get; set; }

		/// <summary>
		///     Pattern used to format days
		/// </summary>
		public static string DayPattern { get; set; }

		/// <summary>
		///     Pattern used to format months
		/// </summary>
		public static string MonthPattern { get; set; }

		/// <summary>
		///     Pattern used to format years
		/// </summary>
		public static string YearPattern { get; set; }

		/// <summary>
		///     Pattern used to format day names
		/// </summary>
		public static string DayNamePattern { get; set; }

		/// <summary>
		///     Pattern used to format month names
		/// </summary>
		public static string MonthNamePattern { get; set; }

		#endregion

		#region Public static methods

		/// <summary>
		///     Returns a generically formatted time period (eg 1 Jul 2014 - 1 Aug 2014)
		/// </summary>
		/// <param name="fromDate">Time period from</param>
		/// <param name="toDate">Time period to</param>
		/// <param name="useDayName">Optional, add day name (Monday, ..)</param>
		/// <returns></returns>
		public static string GetFormattedPeriod(DateTime fromDate, DateTime toDate, bool useDayName = false)
		{
			// Intialize
			if (!_isInitialized)
			{
				// Patterns are derived once from the current culture's long date pattern; a later
				// culture change is not picked up.
				InitializeGenericDateFormatter();
			}

			var result = "";

			var fromDateFormatString = WorkstationDateFormatString;
			var toDateFormatString = WorkstationDateFormatString;
			try
			{
				var dateFormatString = GenericDateFormatString;

				if (!useDayName)
				{
					// Day names are shown only on request, so their placeholder is removed from
					// both halves of the period.
					dateFormatString = dateFormatString.Replace(DAY_NAME_REPLACEMENT, "").Trim();
				}

				fromDateFormatString = dateFormatString;
				if (fromDate.Year == toDate.Year)
				{
					// When both dates fall in the same year the year is shown only once, on the
					// end date.
					fromDateFormatString = fromDateFormatString.Replace(YEAR_REPLACEMENT, "").Trim();
				}

				// The shared month is dropped from the half where it would stand next to the other
				// date: from the start date when the day comes first ("1 - 31 Jul"), otherwise
				// from the end date ("Jul 1 - 31").
				if (IsDayBeforeMonth && fromDate.Year == toDate.Year && fromDate.Month == toDate.Month)
				{
					fromDateFormatString = fromDateFormatString.Replace(MONTH_REPLACEMENT, "").Trim();
					fromDateFormatString = fromDateFormatString.Replace(MONTH_NAME_REPLACEMENT, "").Trim();
				}

				fromDateFormatString = GetDateFormatString(fromDateFormatString);


				toDateFormatString = dateFormatString;
				if (!IsDayBeforeMonth && fromDate.Year == toDate.Year && fromDate.Month == toDate.Month)
				{
					toDateFormatString = toDateFormatString.Replace(MONTH_REPLACEMENT, "").Trim();
					toDateFormatString = toDateFormatString.Replace(MONTH_NAME_REPLACEMENT, "").Trim();
				}

				toDateFormatString = GetDateFormatString(toDateFormatString);



				// E.g. 1 Jul 2014 to 15 Jul 2014 with a day-first culture gives "1 - 15 July
				// 2014".
				result = FormatDate(fromDate, fromDateFormatString) + PERIOD_SEPARATOR + FormatDate(toDate, toDateFormatString);
			}
			catch
			{
				// Any failure while building the generic pattern falls back to the full
				// workstation pattern for both dates.
				fromDateFormatString = WorkstationDateFormatString;
				toDateFormatString = WorkstationDateFormatString;

				result = fromDate.ToString(fromDateFormatString) + PERIOD_SEPARATOR + toDate.ToString(toDateFormatString);
			}

			return result;
		}

		#endregion

		#region Static helper methods

		private static string FormatDate(DateTime dateTime, string formatString)
		{
			// Literals left at either end after placeholders were removed would show up as stray
			// separators, so they are trimmed off.
			formatString = RemoveStartingAndTrailingText(formatString, Literals);

			// The "[" prefix makes sure a one-letter pattern such as "d" is read as a custom
			// format rather than a standard one; it is cut off again after formatting.
			return dateTime.ToString("[" + formatString).Substring(1);
		}

		private static string RemoveStartingAndTrailingText(string formatString, params string[] removableText)
		{
			bool hasBeenTrimmed = true;
			// Trimming repeats until nothing changes, because removing one literal can uncover
			// another one at the edge.
			while (hasBeenTrimmed)
			{
				hasBeenTrimmed = false;

				foreach (string s in removableText)
				{
					while (formatString.StartsWith(s))
					{
						formatString = formatString.Substring(s.Length).TrimStart();
						hasBeenTrimmed = true;
					}

					while (formatString.EndsWith(s))
					{
						formatString = formatString.Substring(0, formatString.Length - s.Length).TrimEnd();
						hasBeenTrimmed = true;
					}
				}
			}

			return formatString;
		}

		private static string GetDateFormatString(string genericDateFormatString)
		{
			// The day name placeholder "##DN##" does not contain "##D##", so the replacements
			// cannot get in each other's way.
			return genericDateFormatString.Replace(DAY_REPLACEMENT, DayPattern).Replace(MONTH_REPLACEMENT, MonthPattern).Replace(YEAR_REPLACEMENT, YearPattern).Replace(DAY_NAME_REPLACEMENT, DayNamePattern).Replace(MONTH_NAME_REPLACEMENT, MonthNamePattern);
		}

		/// <summary>
		///     Loops through the date pattern and extracts information that can be used to perform generic date formatting.
		/// </summary>
		private static void InitializeGenericDateFormatter()
		{
			var systemDateFormatString = DateTimeFormatInfo.CurrentInfo.LongDatePattern;

			WorkstationDateFormatString = systemDateFormatString;
			GenericDateFormatString = systemDateFormatString;

			// In month and day pattern, from 1digit to 4 digit can be used, which makes it nescesary to remember where the start of 
			// those digits is... and end
			var inTextframe = false;

			// Placements...
			// If the day is placed before the month... < 0
			var dayPlacement = -1;
			// Adjust generic date time
			var dayStringPosition = -1; // - means it could not be defined yet
			var dayEndPosition = -1;

			var monthNamePlacement = -1;
			var monthStringPosition = -1;
			var monthEndPosition = -1;

			var yearStringPosition = -1;
			// Adjust generic date time
			var yearEndPosition = -1;

			var endOfLiteralPositions = -1;
			var startOfLiteralPositions = -1;
			
			var literals = new List<string>();
			literals.AddRange(new List<string>{",", "."});

			// Loop through all characters in the entire day pattern, but from end to start
			for (var i = systemDateFormatString.Length - 1;i >= 0;i-- )
			{
				var c = systemDateFormatString.Substring(i, 1);
				var cBefore = i > 0 ? systemDateFormatString.Substring(i - 1, 1) : "";

				// Text mark found?
				if (c == "'")
				{
					// A quoted literal is closed when the opening quote is reached, since the scan
					// runs backwards; the quoted text including the quotes is collected as a
					// literal.
					startOfLiteralPositions = i;

					if (endOfLiteralPositions == -1)
					{
						endOfLiteralPositions = i;
					}

					if (inTextframe)
					{
						// We reached the end of the text frame start
						var frame = systemDateFormatString.Substring(startOfLiteralPositions, 1 + endOfLiteralPositions - startOfLiteralPositions);
						if (!literals.Contains(frame))
						{
							literals.Add(frame);	
						}

						endOfLiteralPositions = -1;
					}

					// Toggle text frame
					inTextframe = !inTextframe;
				}
				else if (!inTextframe)
				{
					if (c == DAY_CHARACTER.ToString())
					{
						// Remember start of digits only when matched for the a first time
						dayStringPosition = i;

						// Remember end day end position when matched for the first time
						if (dayEndPosition == -1)
						{
							dayEndPosition = i;
						}

						// Write day pattern on first find or at last find before pattern changes
						if (cBefore != c)
						{
							// Three or more 'd' characters mean a day name ("ddd", "dddd") rather
							// than a day number.
							if (1 + dayEndPosition - dayStringPosition >= 3)
							{
								DayNamePattern = new string(DAY_CHARACTER, 1 + dayEndPosition - dayStringPosition);
								
								GenericDateFormatString = GenericDateFormatString.Substring(0, dayStringPosition) + DAY_NAME_REPLACEMENT + GenericDateFormatString.Substring(dayEndPosition + 1);
							}
							else
							{
								DayPattern = new string(DAY_CHARACTER, 1 + dayEndPosition - dayStringPosition);

								GenericDateFormatString = GenericDateFormatString.Substring(0, dayStringPosition) + DAY_REPLACEMENT + GenericDateFormatString.Substring(dayEndPosition + 1);

								// Only the numeric day records its position; it is compared with
								// the month name position afterwards.
								dayPlacement = i;
							}

							dayEndPosition = -1;
						}
					}

					if (c == MONTH_CHARACTER.ToString())
					{
						// Remember start of digits only when matched for the a first time
						monthStringPosition = i;

						// Remember end day end position when matched for the first time
						if (monthEndPosition == -1)
						{
							monthEndPosition = i;
						}

						// Write day pattern on first find or at last find before pattern changes
						if (cBefore != c)
						{
							// Three or more 'M' characters mean a month name rather than a month
							// number.
							if (1 + monthEndPosition - monthStringPosition >= 3)
							{
								MonthNamePattern = new string(MONTH_CHARACTER, 1 + monthEndPosition - monthStringPosition);

								GenericDateFormatString = GenericDateFormatString.Substring(0, monthStringPosition) + MONTH_NAME_REPLACEMENT + GenericDateFormatString.Substring(monthEndPosition + 1);

								monthNamePlacement = i;
							}
							else
							{
								MonthPattern = new string(MONTH_CHARACTER, 1 + monthEndPosition - monthStringPosition);

								GenericDateFormatString = GenericDateFormatString.Substring(0, monthStringPosition) + MONTH_REPLACEMENT + GenericDateFormatString.Substring(monthEndPosition + 1);
							}

							monthEndPosition = -1;
						}
					}

					if (c == YEAR_CHARACTER.ToString())
					{
						// Always match end pos for year
						yearEndPosition = i;

						// Remember year string start position when matched first time
						if (yearStringPosition == -1)
						{
							yearStringPosition = i;
						}

						// Write pattern when it changes
						if (cBefore != c)
						{
							// The start and end variables are swapped compared with day and month,
							// but the length comes out the same, e.g. "yyyy" gives a length of 4.
							YearPattern = new string(YEAR_CHARACTER, 1 + yearStringPosition - yearEndPosition);

							GenericDateFormatString = GenericDateFormatString.Substring(0, yearEndPosition) + YEAR_REPLACEMENT + GenericDateFormatString.Substring(yearStringPosition + 1);
						}
					}
				}
			}

			// Only a month name position is recorded, so with a numeric month monthNamePlacement
			// stays -1 and IsDayBeforeMonth stays false.
			if (dayPlacement < monthNamePlacement)
			{
				IsDayBeforeMonth = true;
			}

			// The collected literals always include "," and ".", so trailing punctuation around
			// removed parts gets trimmed as well.
			Literals = literals.ToArray();

			_isInitialized = true;
		}

		#endregion

		#region Member variables

		private const char DAY_CHARACTER = 'd';
		private const char MONTH_CHARACTER = 'M';
		private const char YEAR_CHARACTER = 'y';

		private const int MIN_DAY_NAME_PATTERN_LENGTH = 3;
		private const int MIN_MONTH_NAME_PATTERN_LENGTH = 3;

		// Replacement for the day
		private const string DAY_REPLACEMENT = "##D##";
		// Replacement for the month
		private const string MONTH_REPLACEMENT = "##M##";
		// Replacement for the year
		private const string YEAR_REPLACEMENT = "##Y##";
		// Replacement for the day name
		private const string DAY_NAME_REPLACEMENT = "##DN##";
		// Replacement for the month name
		private const string MONTH_NAME_REPLACEMENT = "##MN##";

		private const string PERIOD_SEPARATOR = " - ";

		private static bool _isInitialized;

		#endregion
	}
}
