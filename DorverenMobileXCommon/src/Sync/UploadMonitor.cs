/*
 * Receives upload progress and forwards it to UploadedChanged, throttled so that reports are at
 * least 300 ms apart.
 */
using Dorveren.LN.WebClient;
using System;

namespace Dorveren.MobileX.Common.Sync
{
    public class UploadMonitor : IUploadMonitor
    {
        /// <summary>
        /// Must be assigned before Uploaded is first set, since it is invoked without a null check.
        /// </summary>
        public Action<long,long> UploadedChanged;
        /// <summary>
        /// Starts at MinValue so the first update is always sent.
        /// </summary>
        private DateTime _uploadedChangedSend = DateTime.MinValue;
        private long _uploaded = 0;

        public long Maximum
        {
            get;
            set;
        }

        public long Uploaded
        {
            get { return _uploaded; }
            set
            {
                _uploaded = value;
                // Updates within 300 ms of the last report are stored but not forwarded. For
                // example, sets at 0, 100 and 350 ms report the first and the third.
                if ((DateTime.UtcNow - _uploadedChangedSend).TotalMilliseconds > 300)
                {
                    UploadedChanged(_uploaded, Maximum);
                    _uploadedChangedSend = DateTime.UtcNow;
                }
            }
        }
    }
}
