/*
 * Converts, formats and parses dates, times and durations for display, for data-file fields, and
 * for sqlite sorting and grouping. One display time zone is shared by every conversion; Initialize
 * sets it, and otherwise it is the device's local zone. GetUtcDateTime reads a clock time as being
 * in that zone and returns UTC. ConvertDateTimeToLocalTime reads a value as UTC and returns it in
 * that zone, marked Local. FormatDateTime converts any value not marked Local before applying
 * current-culture patterns, so values that are already converted are not shifted twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TimeZoneConverter;

namespace Dorveren.MobileX.Common
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Time zone for every display and UTC conversion here; it starts as the device's local
        /// zone and is replaced only through Initialize.
        /// </summary>
        private static TimeZoneInfo _DisplayTimeZoneInfo = TimeZoneInfo.Local;

        /// <summary>
        /// A null argument is ignored and the current zone is kept, so callers can pass an optional
        /// setting straight through.
        /// </summary>
        public static void Initialize(TimeZoneInfo DisplayTimeZoneInfo)
        {
            if (DisplayTimeZoneInfo != null)
                _DisplayTimeZoneInfo = DisplayTimeZoneInfo;
        }

        public enum DateTimeFormat
        {
            DayName = 0,
            ShortDate = 1,
            ShortDateTime = 2,
            AbbreviatedShortDate = 3,
            LongDate = 4,
            LongDateTime = 5,
            DayNameLongDate = 6,
            Time = 7,
        }

        /// <summary>
        /// The string must match exactly, including an offset such as +02:00, and AdjustToUniversal
        /// shifts the result to UTC, so 10:00:00+02:00 gives 08:00:00. Null, empty or any
        /// mismatched input throws inside and yields null instead.
        /// </summary>
        public static DateTime? ParseDateTimeIncludingZoneInfo(string dateTimeString)
        {
            DateTime? result = null;
            try
            {
                result = DateTime.ParseExact(dateTimeString, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// The ticks are copied into an Unspecified value so ConvertTime reads the clock time as
        /// being in the display zone, whatever Kind the caller passed; ConvertTime would otherwise
        /// reject a Local or Utc value whose Kind does not match the source zone. The UTC result is
        /// stripped back to Unspecified to match GetUtcNow. With a display zone at UTC+2, 10:00
        /// becomes 08:00.
        /// </summary>
        public static DateTime GetUtcDateTime(DateTime value)
        {
            return new DateTime(TimeZoneInfo.ConvertTime(new DateTime(value.Ticks, DateTimeKind.Unspecified), _DisplayTimeZoneInfo, TimeZoneInfo.Utc).Ticks, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Reads the ticks as UTC regardless of Kind and returns the display-zone time, marked
        /// Local.
        /// </summary>
        public static DateTime GetDisplayDateTime(this DateTime value)
        {
            return ConvertDateTimeToLocalTime(value);
        }

        /// <summary>
        /// The converted value is marked Local, so FormatDateTime formats it without converting a
        /// second time.
        /// </summary>
        public static string GetDisplayDateTime(this DateTime value, DateTimeFormat dateTimeFormat)
        {
            DateTime? result = ConvertDateTimeToLocalTime(value);
            return DateTimeUtils.FormatDateTime(result, dateTimeFormat);
        }

        /// <summary>
        /// Current time in the display zone, marked Local, so FormatDateTime will not shift it
        /// again.
        /// </summary>
        public static DateTime GetAppNow()
        {
            return GetDisplayDateTime(DateTime.UtcNow);
        }

        public static DateTime GetUtcNow()
        {
            // we will neve need to know about the time zone, keep it  
            //     specified as unspecified
            return DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Midnight of the current UTC date, marked Unspecified like GetUtcNow; at 23:30 UTC this
        /// gives 00:00 of that same UTC day, even if the display zone has already moved to the next
        /// day.
        /// </summary>
        public static DateTime GetUtcToday()
        {
            var utcNow = DateTime.UtcNow;
            return new DateTime(utcNow.Year,
                               utcNow.Month,
                               utcNow.Day,
                               00,
                               00,
                               00,
                               DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Formats  DateTime into the required format for Dorveren 
        /// LN Srl data file date fields
        /// </summary>
        public static string StringFormatToIsoUtc(this DateTime? dateTime)
        {
            // A missing value becomes an empty string rather than null, unlike
            // StringFormatToIsoPeriod and FormatToSerialDate, which return null.
            if (!dateTime.HasValue) return String.Empty;

            return DateTimeUtils.StringFormatToIsoUtc((DateTime)dateTime);
        }

        /// <summary>
        /// Formats  DateTime into the required format for Dorveren 
        /// LN Srl data file date fields
        /// </summary>
        public static string StringFormatToIsoUtc(DateTime dateTime)
        {
            // Required format for LN infiles = {1970-01-01T13:30:00Z}
            //                                                    |
            // Notice the Z here is required by LN...             |!
            // This method assumes the date submitted is UTC, so that's not done here. Do that before this method.     
            return String.Format(CultureInfo.InvariantCulture, "{0:" + "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'" + "}", dateTime);
        }

        /// <summary>
        /// Formats TimeSpan into the required format for Dorveren 
        /// LN Srl data file timespan fields
        /// </summary>
        public static string StringFormatToIsoPeriod(this TimeSpan? timeSpan)
        {
            // Hours come from TotalHours, so days fold into hours: 1 day 2 hours 5 minutes gives
            // PT26H5M0S. Each part is taken as an absolute value and the sign is prefixed once, so
            // minus 1 hour 30 minutes gives -PT1H30M0S. Fractions of a second are dropped, and
            // null input returns null.
            string result = null;
            if (timeSpan != null && timeSpan.HasValue)
            {
                result = string.Format("PT{0}H{1}M{2}S", Math.Abs((int)timeSpan.Value.TotalHours),
                    Math.Abs(timeSpan.Value.Minutes),
                    Math.Abs(timeSpan.Value.Seconds));

                if (timeSpan.Value.Ticks < 0)
                    result = "-" + result;
            }

            return result;
        }

        /// <summary>
        /// Copies the specified DateTime object, and using the passed in DateTime, it changes the "date" part.
        /// </summary>
        public static DateTime SetDatePart(DateTime dateTime, DateTime newDate)
        {
            // A new value is built from the parts, so milliseconds are dropped and the Kind
            // becomes Unspecified; the same holds for both SetTimePart overloads and
            // RemoveTimePart.
            return new DateTime(newDate.Year,
                                       newDate.Month,
                                       newDate.Day,
                                       dateTime.Hour,
                                       dateTime.Minute,
                                       dateTime.Second);
        }

        /// <summary>
        /// Copies the specified DateTime object, and using the passed in DateTime, it changes the "time" part.
        /// </summary>
        public static DateTime SetTimePart(DateTime dateTime, DateTime newTime)
        {
            return new DateTime(dateTime.Year,
                                       dateTime.Month,
                                       dateTime.Day,
                                       newTime.Hour,
                                       newTime.Minute,
                                       newTime.Second);
        }

        /// <summary>
        /// Copies the specified DateTime object, and using the passed in TimeSpan, it changes the "time" part.
        /// </summary>
        public static DateTime SetTimePart(DateTime dateTime, TimeSpan newSpan)
        {
            // Only the Hours, Minutes and Seconds components are used, so a span of 1 day 2 hours
            // sets the time to 02:00 and the day is not added to the date.
            return new DateTime(dateTime.Year,
                                       dateTime.Month,
                                       dateTime.Day,
                                       newSpan.Hours,
                                       newSpan.Minutes,
                                       newSpan.Seconds);
        }

        /// <summary>
        /// Copies the specified DateTime object, and it removes the "time" part.
        /// </summary>
        public static DateTime RemoveTimePart(DateTime dateTime)
        {
            // Unlike DateTime.Date, this also resets the Kind to Unspecified.
            return new DateTime(dateTime.Year,
                                       dateTime.Month,
                                       dateTime.Day,
                                       0,
                                       0,
                                       0);
        }

        public static string FormatToSerialDate(string dateTime)
        {
            string result = null;

            if (dateTime != null)
            {
                DateTime convertedValue = new DateTime();

                // Parsing uses the current culture, so the same text can give different dates on
                // differently configured devices; null or unparsable text returns null.
                if (DateTime.TryParse(dateTime, out convertedValue))
                {
                    result = DateTimeUtils.FormatToSerialDate(convertedValue);
                }
            }

            return result;
        }

        public static string FormatToSerialDate(DateTime? dateTime)
        {
            string result = null;

            if (dateTime.HasValue)
            {
                // Year, month and day are written as digits with no separators, so the text sorts
                // in date order.
                result = dateTime.Value.ToString("yyyyMMdd");
            }

            return result;
        }

        /// <summary>
        /// As enumeration for the rounding type.
        /// </summary>
        public enum TimeSpanRoundingType
        {
            Hours = 0,
            Minutes = 1,
            Seconds = 2,
            Nearest15Minutes = 3,
            TwoDecimals = 4,
            Up = 5,
        }

        /// <summary>
        /// A null input returns TimeSpan.Zero. The Hours, Minutes and Seconds modes truncate
        /// TotalHours, so days are folded into hours, and then add one unit when the next smaller
        /// component reaches half.
        /// </summary>
        public static TimeSpan RoundTimeSpan(TimeSpan? unroundedValue, TimeSpanRoundingType typeOfRounding)
        {
            TimeSpan roundedValue = new TimeSpan();

            if (unroundedValue.HasValue)
            {

                roundedValue = (TimeSpan)unroundedValue;

                // A value outside the listed modes matches no case and returns the input
                // unrounded.
                switch (typeOfRounding)
                {
                    case TimeSpanRoundingType.Hours:

                        // 2h 45m gives 3h, and 2h 29m 59s gives 2h, because only the minute
                        // component is checked, not the seconds.
                        roundedValue = new TimeSpan((int)roundedValue.TotalHours
                                                    + (roundedValue.Minutes >= 30 ? 1 : 0)
                                                    , 0
                                                    , 0);
                        break;

                    case TimeSpanRoundingType.Minutes:

                        // 59m 30s rounds up to 60 minutes, and the TimeSpan constructor carries
                        // that into an extra hour.
                        roundedValue = new TimeSpan((int)roundedValue.TotalHours
                                                    , roundedValue.Minutes
                                                    + (roundedValue.Seconds >= 30 ? 1 : 0)
                                                    , 0);
                        break;
                    case TimeSpanRoundingType.Seconds:

                        // Milliseconds of 500 or more add a second, so 1m 59.5s becomes 2m 0s
                        // through the constructor's carrying.
                        roundedValue = new TimeSpan((int)roundedValue.TotalHours
                                                    , roundedValue.Minutes
                                                    , roundedValue.Seconds
                                                        + (roundedValue.Milliseconds >= 500 ? 1 : 0)
                                                    );
                        break;

                    case TimeSpanRoundingType.Nearest15Minutes:

                        // Midpoints round away from zero: 22m 30s is 1.5 quarters, rounded to 2,
                        // giving 30m, while 7m 29s gives 0.
                        roundedValue = TimeSpan.FromMinutes(Math.Round(roundedValue.TotalMinutes / 15, MidpointRounding.AwayFromZero) * 15);
                        break;

                    case TimeSpanRoundingType.TwoDecimals:

                        // Hours to two decimals, e.g. 1h 20m 30s (1.3417h) gives 1.34h, 1h 20m 24s.
                        roundedValue = TimeSpan.FromHours(Math.Round(roundedValue.TotalHours, 2, MidpointRounding.AwayFromZero));
                        break;

                    case TimeSpanRoundingType.Up:

                        // Any part of a minute counts as a whole minute, e.g. 10m 1s gives 11m.
                        roundedValue = TimeSpan.FromMinutes(Math.Ceiling(roundedValue.TotalMinutes));
                        break;
                }
            }

            return roundedValue;
        }

        /// <summary>
        /// The value must be a boxed TimeSpan, because the cast throws for anything else. Hours are
        /// not wrapped at 24, so 26h 5m gives 26:05. The mm format writes the minute component
        /// without a sign, so the sign comes only from the hours: -1h 30m gives -1:30.
        /// </summary>
        public static string TimeSpanToTotalDisplayTime(object value)
        {
            string result = "";
            TimeSpan timeSpanValue = (TimeSpan)value;

            result = ((int)timeSpanValue.TotalHours).ToString() + timeSpanValue.ToString(@"\:mm");
            // When the span is negative but under an hour, the truncated hours are 0 and carry no
            // sign, so the minus is added here: -30m gives -0:30.
            if (timeSpanValue.Ticks < 0 && ((int)timeSpanValue.TotalHours) == 0)
                result = "-" + result;

            return result;
        }

        /// <summary>
        /// Reverses TimeSpanToTotalDisplayTime. Anything other than a string returns TimeSpan.Zero,
        /// parts that fail to parse count as 0 (so an empty string also gives zero), and seconds
        /// are not read.
        /// </summary>
        public static TimeSpan TotalDisplayTimeToTimeSpan(object value)
        {
            TimeSpan result = default(TimeSpan);
            if (value is string)
            {
                // A minus anywhere marks the value as negative, but this flag is only used when
                // the hours parse to 0, since -0 loses its sign as an int.
                var isNegative = ((string)value).IndexOf('-') >= 0;
                var stringParts = ((string)value).Split(':');
                int totalHours = 0;
                int remainingMinutes = 0;
                int.TryParse(stringParts[0], out totalHours);
                if (stringParts.Length > 1)
                    int.TryParse(stringParts[1], out remainingMinutes);

                // For -0:30 the hours are 0 and the flag makes the minutes -30, giving minus 30
                // minutes; otherwise the minutes take the sign of the hours, so -1:30 becomes -1h
                // -30m and 2:15 becomes 2h 15m.
                if (totalHours == 0 && isNegative)
                {
                    result = new TimeSpan(totalHours, 0 - remainingMinutes, 0);
                }

                else
                    result = new TimeSpan(totalHours, totalHours >= 0 ? remainingMinutes : 0 - remainingMinutes, 0);
            }
            return result;
        }

        public static DateTime GetFirstDateOfTheWeek(DateTime referenceDate)
        {
            var dayOfWeek = (int)referenceDate.DayOfWeek;
            // Adding 7 before the modulo keeps the offset in 0..6 when the day comes before the
            // culture's first day in enum order: with Monday first, a Sunday gives (7 + 0 - 1) % 7
            // = 6 and steps back six days to Monday. The time of day is kept.
            var daysFromWeekStart = (7 + dayOfWeek - (int)DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek) % 7;
            return referenceDate.AddDays(0 - daysFromWeekStart);
        }

        public static DateTime GetLastDateOfTheWeek(DateTime referenceDate)
        {
            var dayOfWeek = (int)referenceDate.DayOfWeek;
            var daysFromWeekStart = (7 + dayOfWeek - (int)DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek) % 7;
            // Same offset as GetFirstDateOfTheWeek, then six days past the week start, so with
            // Monday first a Wednesday moves forward 4 days to Sunday.
            return referenceDate.AddDays(6 - daysFromWeekStart);
        }

        /// <summary>
        /// Null returns an empty string. ShortDate has no case of its own and falls to the default
        /// short-date pattern, as do values outside the enum. The first character is upper-cased
        /// with the current culture, since some cultures write day and month names in lower case.
        /// </summary>
        public static string FormatDateTime(this DateTime? dateTime, DateTimeFormat dateTimeFormat)
        {
            string displayString = "";

            if (!dateTime.HasValue)
                return displayString;

            // Any Kind other than Local is read as UTC and shifted to the display zone; Local
            // values are taken as already converted, including Local values read from the system
            // clock.
            if (dateTime.Value.Kind != DateTimeKind.Local)
                dateTime = ConvertDateTimeToLocalTime(dateTime.Value);

            switch (dateTimeFormat)
            {
                case DateTimeUtils.DateTimeFormat.DayName:
                    displayString = dateTime.Value.ToString("dddd");
                    break;
                case DateTimeUtils.DateTimeFormat.LongDate:
                    displayString = FormatLongDateWithoutDayName(dateTime.Value);
                    break;
                case DateTimeUtils.DateTimeFormat.LongDateTime:
                    displayString = FormatLongDateTimeWithoutDayName(dateTime.Value);
                    break;
                case DateTimeUtils.DateTimeFormat.DayNameLongDate:
                    displayString = dateTime.Value.ToString("D");
                    break;
                case DateTimeUtils.DateTimeFormat.Time:
                    displayString = dateTime.Value.ToString("t");
                    break;
                case DateTimeUtils.DateTimeFormat.ShortDateTime:
                    displayString = dateTime.Value.ToString("g");
                    break;
                case DateTimeUtils.DateTimeFormat.AbbreviatedShortDate:
                    displayString = FormatAbbreviatedShortDate(dateTime.Value);
                    break;
                default:
                    displayString = dateTime.Value.ToString("d");
                    break;
            }

            return displayString.Substring(0, 1).ToUpper() + displayString.Substring(1);
        }

        private static string FormatLongDateWithoutDayName(DateTime dateTime)
        {
            // The day name is removed from the culture's long date pattern, along with any comma
            // left at either end; for the pattern dddd, MMMM d, yyyy this leaves MMMM d, yyyy.
            string format = DateTimeFormatInfo.CurrentInfo.LongDatePattern;
            format = format.Replace("dddd", "").Trim();
            if (format.StartsWith(","))
                format = format.Substring(1).Trim();
            if (format.EndsWith(","))
                format = format.Substring(0, format.Length - 1).Trim();
            string result = String.Format("{0:" + format + "}", dateTime);
            return result.Substring(0, 1).ToUpper() + result.Substring(1);
        }

        private static string FormatLongDateTimeWithoutDayName(DateTime dateTime)
        {
            string format = DateTimeFormatInfo.CurrentInfo.FullDateTimePattern;
            format = format.Replace("dddd", "").Trim();

            // replace long time format with short format.
            // it could be dynamic, like different types of dash's used between values.
            // should be safe to assume the pattern input above is "swapable".
            var longTimeFormat = DateTimeFormatInfo.CurrentInfo.LongTimePattern;
            var shortTimeFormat = DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
            // The long time pattern is swapped for the short one inside the full pattern, so
            // h:mm:ss tt becomes h:mm tt and seconds are not shown; if the long time pattern does
            // not appear verbatim in the full pattern, nothing is replaced and the seconds remain.
            format = format.Replace(longTimeFormat, shortTimeFormat).Trim();

            if (format.StartsWith(","))
                format = format.Substring(1).Trim();
            if (format.EndsWith(","))
                format = format.Substring(0, format.Length - 1).Trim();
            string result = String.Format("{0:" + format + "}", dateTime);
            return result.Substring(0, 1).ToUpper() + result.Substring(1);
        }

        private static string FormatAbbreviatedShortDate(DateTime dateTime)
        {
            string format = DateTimeFormatInfo.CurrentInfo.LongDatePattern;
            format = format.Replace("dddd", "").Trim();
            if (format.StartsWith(","))
                format = format.Substring(1).Trim();
            if (format.EndsWith(","))
                format = format.Substring(0, format.Length - 1).Trim();
            // The month name is abbreviated, so MMMM d, yyyy becomes MMM d, yyyy.
            format = format.Replace("MMMM", "MMM").Trim();
            string result = String.Format("{0:" + format + "}", dateTime);
            return result.Substring(0, 1).ToUpper() + result.Substring(1);
        }

        private static DateTime ConvertDateTimeToLocalTime(DateTime dateTime)
        {
            // The ticks are reinterpreted as UTC whatever the input Kind, then converted to the
            // display zone; the result is marked Local so FormatDateTime recognizes it as already
            // converted.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(new DateTime(dateTime.Ticks, DateTimeKind.Utc), _DisplayTimeZoneInfo), DateTimeKind.Local);
        }

        /// <summary>
        /// Returns date time in format expected by sqlite sort.  Removes trailing "Z".
        /// </summary>
        /// <param name="utcDateTime">ISO 8601 format.  Trailing "Z" will be removed.</param>
        public static string FormatDateTimeForSqlite(string utcDateTime)
        {
            // DateTime.Parse converts a value ending in Z to the device's local time, so stripping
            // the Z keeps the UTC clock time unchanged. The output pattern sorts as text in
            // chronological order.
            if (utcDateTime.EndsWith("Z"))
                utcDateTime = utcDateTime.Substring(0, utcDateTime.Length - 1);
            return DateTime.Parse(utcDateTime).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Return just the YYY-MM-DD portion of the DateTime for sqlite
        /// 
        /// Added to support ListView grouping of header values to DateTime
        /// </summary>
        /// <param name="utcDateTime">Universal Date time</param>
        public static string FormatDateForSqlite(DateTime utcDateTime)
        {
            // No zone conversion is done; the date part is taken exactly as given.
            return utcDateTime.ToString("yyyy-MM-dd");
        }

        public static string FormatDateForSqlite(string utcDateTime)
        {
            // Same Z handling as FormatDateTimeForSqlite, keeping only the UTC date.
            if (utcDateTime.EndsWith("Z"))
                utcDateTime = utcDateTime.Substring(0, utcDateTime.Length - 1);
            return DateTime.Parse(utcDateTime).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// UTC dates can be passed as string literals, this method will handle the parsing and return
        /// a value that can be used in sqlite sort by clauses.
        /// </summary>
        public static long FormatDateToSqliteTicks(string utcDateTime)
        {
            if (utcDateTime.EndsWith("Z"))
                utcDateTime = utcDateTime.Substring(0, utcDateTime.Length - 1);

            // Ticks of the parsed clock time compare as plain integers, and the Kind is not part
            // of the Ticks.
            return DateTime.Parse(utcDateTime).Ticks;
        }

        /// <summary>
        /// Builds a date description list that will be used when grouping by DATETIME parts
        /// </summary>
        public static List<DateDescription> GetDateDescriptionList(DateTime utcPeriodStartDate, DateTime utcPeriodEndDate)
        {
            List<DateDescription> dateDescriptions = new List<DateDescription>();

            DateTime currentDate = utcPeriodStartDate;

            // The do-while always adds the start date, so a period whose end is before its start
            // still yields one entry. Steps are whole days from the start's time of day, so
            // midnight to midnight three days later gives four entries.
            do
            {
                // The label goes through FormatDateTime, which reads a value not marked Local as
                // UTC and shifts it to the display zone, so near midnight the label can name the
                // day before or after UtcDate.
                dateDescriptions.Add(new DateDescription()
                {
                    UtcDate = currentDate,
                    LocalDateDescription = DateTimeUtils.FormatDateTime(currentDate, DateTimeFormat.DayNameLongDate)
                });

                currentDate = currentDate.AddDays(1);

            } while (currentDate <= utcPeriodEndDate);

            return dateDescriptions;
        }

        public static string GetLocalTimeZone()
        {
            string timeZone = null;
            // convert the local timezone from Microsoft base windows time format to IANA format used 
            // by .NET core for the HTTP headers.
            if (TZConvert.KnownWindowsTimeZoneIds.Any(x => x == DateTimeUtils._DisplayTimeZoneInfo.Id))
            {
                try
                {
                    timeZone = TZConvert.WindowsToIana(DateTimeUtils._DisplayTimeZoneInfo.Id);
                }
                catch (Exception ex)
                {
                    Logger.Error(new Exception("Windows to IANA time zone conversion failed", ex));
                }
            }
            else
            {
                timeZone = DateTimeUtils._DisplayTimeZoneInfo.Id;
            }

            return timeZone;
        }



    }
}
