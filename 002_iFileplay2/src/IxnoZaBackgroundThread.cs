namespace iFileplay2
{
    using System.ComponentModel;

    /// <summary>
    /// Class IxnoZaBackgroundThread.
    /// </summary>
    /// <seealso cref="System.ComponentModel.BackgroundWorker" />
    public class IxnoZaBackgroundThread : BackgroundWorker
    {
        /// <summary>
        /// The worker thread
        /// </summary>
        private System.Threading.Thread workerThread;

        /// <summary>
        /// Raises the <see cref="E:System.ComponentModel.BackgroundWorker.DoWork" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.ComponentModel.DoWorkEventArgs" /> that contains the event data.</param>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Records the pool thread running this job so Abort can target it; it stays set after
            // the job ends until Abort clears it.
            workerThread = System.Threading.Thread.CurrentThread;
            
            try
            {
                base.OnDoWork(e);
            }catch(System.Threading.ThreadAbortException)
            {
                // A thread abort is rethrown at the end of a catch unless reset, so the job is
                // marked cancelled and the abort is reset here to let the worker finish normally.
                e.Cancel = true;
                System.Threading.Thread.ResetAbort();
            }
        }

        /// <summary>
        /// Aborts this instance.
        /// </summary>
        public void Abort()
        {
            
            if (workerThread != null)
            {
                // Only a thread that has run OnDoWork can be aborted; before the first run this
                // does nothing.
                workerThread.Abort();
                workerThread = null;
            }

        }

    }
}
