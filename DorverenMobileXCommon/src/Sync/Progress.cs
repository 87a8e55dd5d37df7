/*
 * Counts steps toward a total and calls a supplied callback only at reporting points, so progress
 * reports are throttled. Setting TotalCount or ReportingInterval recomputes the threshold through
 * ValueConversions.CalculateEffectiveValue. Next reports when the count reaches the total or a
 * multiple of that threshold.
 */
using System;

namespace Dorveren.MobileX.Common.Sync
{
    public class Progress
    {
        /// <summary>
        /// Starts from the Reset defaults: total 100, count 0, interval 0.01.
        /// </summary>
        public Progress(int testDelay = 0)
        {
            Reset();

            _testDelay = testDelay;
        }

        public int Count
        {
            get
            {
                return _count;
            }
            set
            {
                _count = value;
            }
        }
        public int TotalCount
        {
            get { return _totalCount; }
            set { _totalCount = value; CalculateReportingTreshold(); }
        }

        public float ReportingInterval
        {
            get
            {
                return _reportingInterval;
            }
            set
            {
                _reportingInterval = value; CalculateReportingTreshold();
            }
        }

        /// <summary>
        /// Integer percentage that truncates: Count 37 of TotalCount 200 gives 3700 / 200 = 18. A
        /// total of zero reads as complete (100).
        /// </summary>
        public int Percentage => TotalCount == 0 ? 100 : 100 * Count / TotalCount;

        /// <summary>
        /// Count is set first, then TotalCount, then ReportingInterval. The last two each recompute
        /// the threshold, so it ends up based on the final total and interval.
        /// </summary>
        public void Reset(int totalCount = 100, int startCount = 0)
        {
            Count = startCount;
            TotalCount = totalCount;
            ReportingInterval = 0.01f;
        }

        public bool Next(Func<bool> progressMethod = null)
        {
            bool result = true;

            Count++;

            // Reports on the final step and on every threshold multiple, but never for a count of
            // zero or below.
            if (Count > 0 && (Count == TotalCount || Count % _reportingTreshold == 0))
            {
                progressMethod?.Invoke();
            }

            return result;
        }

        private int _count;
        private int _totalCount;
        private float _reportingInterval;

        private readonly int _testDelay;
        private int _reportingTreshold;

        private void CalculateReportingTreshold()
        {
            _reportingTreshold = ValueConversions.CalculateEffectiveValue(_reportingInterval, TotalCount);
        }
    }
}
