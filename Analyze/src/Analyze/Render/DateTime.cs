/*
 * Wraps a date and time built from separate parts, clamping each part into range instead of
 * throwing, so loose input from a graph still gives a valid value.
 */
namespace Analyze.Render
{
    using Autodesk.DesignScript.Runtime;

    public class DateTime
    {
        public static DateTime ByDateInformation(int month = 1, int day = 1, int year = 2014, int hour = 12, int minute = 0, int second = 0, int timezoneOffset = 0)
        {
            var fixedMonth = LimitToRange(month,1,12);
            // Day is clamped to the month's real length: day 31 in month 2 of 2014 becomes 28. A
            // year outside 1 to 9999 still throws.
            var fixedDay = LimitToRange(day, 1, System.DateTime.DaysInMonth(year, fixedMonth));
            // The offset is clamped to ±12 and added before the hour is clamped, so the result
            // never moves to another day. Hour 22 with offset 5 gives 27, clamped to 23.
            var fixedHour = LimitToRange(hour + LimitToRange(timezoneOffset,-12,12),0,23);
            var fixedMinute = LimitToRange(minute, 0, 59);
            var fixedSecond = LimitToRange(second, 0, 59);
            return new DateTime(new System.DateTime(year, fixedMonth, fixedDay, fixedHour, fixedMinute, fixedSecond));
        }

        [IsVisibleInDynamoLibrary(false)]
        public System.DateTime InternalDateTime { get; private set; }

        internal DateTime(System.DateTime dateTime)
        {
            this.InternalDateTime = dateTime;
        }

        internal static int LimitToRange(int value, int inclusiveMinimum, int inclusiveMaximum)
        {
            if (value < inclusiveMinimum) { return inclusiveMinimum; }
            if (value > inclusiveMaximum) { return inclusiveMaximum; }
            return value;
        }

        public override string ToString()
        {
            return InternalDateTime.ToString();
        }
    }
}
