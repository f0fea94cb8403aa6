/*
 * Turns per-segment upload progress into running totals for a whole transfer. ProgressData adds
 * the stored base to the segment's bytes and time, then raises UploadProgress with the fixed
 * total. AccumulateData, called between segments, makes the latest figures the new base.
 */
using System;
using StockSubmitter.Net;

namespace StockSubmitterEngine.Net
{
    internal class UploadProgressReporter
    {
        private readonly long total;
        private long done = 0;
        TimeSpan elapsed = TimeSpan.Zero;
        private long accdone = 0;
        TimeSpan accelapsed = TimeSpan.Zero;

        public event HTTPUploadProgressDelegate? UploadProgress;

        public UploadProgressReporter(long total, HTTPUploadProgressDelegate? handler = null)
        {
            this.total = total;
            if (handler != null)
                UploadProgress += handler;
        }

        /// <summary>
        /// The second argument is ignored, so every event reports the total given to the
        /// constructor.
        /// </summary>
        public void ProgressData(long done, long a, TimeSpan elapsed)
        {
            this.done = accdone + done;
            this.elapsed = accelapsed + elapsed;
            this.UploadProgress?.Invoke(this.done, this.total, this.elapsed);
        }

        public void AccumulateData()
        {
            // Folds the current figures, which already include the base, into the base. After 300
            // bytes, a later ProgressData(50, ...) reports 350.
            accdone = done;
            accelapsed = elapsed;
        }
    }
}
