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
        /// Guards workerThread, so that Abort and the end of a job do not interleave.
        /// </summary>
        private readonly object workerThreadLock = new object();

        /// <summary>
        /// Raises the <see cref="E:System.ComponentModel.BackgroundWorker.DoWork" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.ComponentModel.DoWorkEventArgs" /> that contains the event data.</param>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Records the pool thread running this job so Abort can target it; it is cleared when
            // the job ends, or by Abort.
            lock (workerThreadLock)
            {
                workerThread = System.Threading.Thread.CurrentThread;
            }
            
            try
            {
                base.OnDoWork(e);
                // Cleared inside the try, so that an Abort that comes just before is still caught
                // below, and none can reach the pool thread's later work.
                lock (workerThreadLock)
                {
                    workerThread = null;
                }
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
            lock (workerThreadLock)
            {
                if (workerThread != null)
                {
                    // Only a thread that is running OnDoWork can be aborted; before a run or after
                    // it has ended this does nothing.
                    workerThread.Abort();
                    workerThread = null;
                }
            }

        }

    }
}
