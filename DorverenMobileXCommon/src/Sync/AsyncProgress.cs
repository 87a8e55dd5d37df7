namespace Dorveren.MobileX.Common.Sync
{
    using Dorveren.MobileX.Common.Lib;
    using System;
    using System.Threading;

    /// <summary>
    /// Class for reporting the progress of a background operation.
    /// The largest part of this class is very reporting-specific.
    /// The smaller portion is the congregation of the input parameters required to correctly report progress.
    /// </summary>
    public class AsyncProgress
    {
        #region Private fields
        /// <summary>
        /// Variable for the number of elements of a job that already have been processed.
        /// </summary>
        private int _count;

        /// <summary>
        /// Variable for the number of elements of a total job.
        /// </summary>
        private int _totalCount;

        /// <summary>
        /// Variable for the frequency of reporting progress.
        /// </summary>
        private float _reportingInterval;

        /// <summary>
        /// Variable for an artificial background delay to test UI responsiveness.
        /// </summary>
        private readonly int _testDelay;

        /// <summary>
        /// Variable for the identification of the concerned job in a background operation.
        /// </summary>
        private string _objectName;

        /// <summary>
        /// Variable for the reporting interval that is effectively used.
        /// The effective interval will be either the value specified by '_reportingInterval', or an imposed boundary if '_reportingInterval' is out of range.
        /// </summary>
        private int _effectiveReportingInterval;

        /// <summary>
        /// Variable for the progress handler of the background operation.
        /// </summary>
        private readonly IProgress<AsyncProgress> _progressHandler;

        /// <summary>
        /// Variable for the cancellation token of the background operation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        #endregion

        #region Constructor methods
        /// <summary>
        /// A constructor.
        /// </summary>
        /// <param name="progressHandler">The progress handler of the background operation.</param>
        /// <param name="cancellationToken">The cancellation token of the background operation.</param>
        /// <param name="testDelay">The artificial background delay to test UI responsiveness.</param>
        public AsyncProgress(IProgress<AsyncProgress> progressHandler, CancellationToken cancellationToken, int testDelay = 0)
        {
            // Reset runs before the handler and token are assigned, so it must only touch counters
            // and settings.
            this.Reset();
            _progressHandler = progressHandler;
            _cancellationToken = cancellationToken;
            _testDelay = testDelay;
        }
        #endregion

        #region Properties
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
            get
            {
                return _totalCount;
            }

            set
            {
                _totalCount = value;
                // The effective interval depends on both the total and the configured interval, so
                // it is recalculated whenever either changes.
                _effectiveReportingInterval = ValueConversions.CalculateEffectiveValue(_reportingInterval, this.TotalCount);
            }
        }

        public float ReportingInterval
        {
            get
            {
                return _reportingInterval;
            }

            set
            {
                _reportingInterval = value;
                // Reset sets TotalCount before ReportingInterval, so the effective interval is
                // complete only after the second assignment.
                _effectiveReportingInterval = ValueConversions.CalculateEffectiveValue(_reportingInterval, this.TotalCount);
            }
        }

        /// <summary>
        /// An empty job counts as finished, which also avoids dividing by zero. Integer division
        /// truncates: 1 of 3 gives 33.
        /// </summary>
        public int Percentage => this.TotalCount == 0 ? 100 : (100 * this.Count) / this.TotalCount;

        public string ObjectName => _objectName;
        #endregion

        #region Methods
        #region Entry method
        /// <summary>
        /// Method to reset the progress-reporting counter.
        /// </summary>
        /// <param name="totalCount">The total count of the concerned job in a background operation.</param>
        /// <param name="objectName">The identification of the concerned job in a background operation.</param>
        public void Reset(int totalCount = 100, string objectName = "")
        {
            this.Count = 0;
            this.TotalCount = totalCount;
            // With no configured interval the default fraction is 0.01, one report per percent
            // when the effective value is derived from the total.
            this.ReportingInterval = CommonAppCore.CommonProfileEnvironmentSettings.ReportingIntervalAsyncProcess == null
                ? 0.01F
                : (float)CommonAppCore.CommonProfileEnvironmentSettings.ReportingIntervalAsyncProcess;
            _objectName = objectName;
        }

        /// <summary>
        /// This method will increase the progress-reporting counter by 1, and will call the progress handler to update the UI (when desired).
        /// </summary>
        /// <param name="progressMethod">The optional delegate method to determine whether progress must be reported.</param>
        public void Next(Func<bool> progressMethod = null)
        {
            this.Count++;

            // The last item always reports, even when the total is not a multiple of the interval.
            // With a total of 250 and an interval of 10, reports come at 10, 20 … 250.
            if (this.Count == this.TotalCount || this.Count % _effectiveReportingInterval == 0)
            {
                // The delegate's return value is ignored; reporting happens regardless of what it
                // returns.
                progressMethod?.Invoke();

                // The progress object itself is passed, so the receiver reads the current Count
                // and Percentage rather than a copy.
                _progressHandler?.Report(this);
            }
        }
        #endregion
        #endregion
    }
}
