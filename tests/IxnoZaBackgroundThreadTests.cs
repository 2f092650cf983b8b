/*
 * Tests that Abort ends a running job and reports it as cancelled, and that Abort after the job
 * has returned does not disturb the thread that ran it.
 */
using System.ComponentModel;
using System.Threading;
using iFileplay2;
using Xunit;

namespace Tests
{
    public class IxnoZaBackgroundThreadTests
    {
        [Fact]
        public void Abort_EndsTheRunningJobAndCompletesCancelled()
        {
            IxnoZaBackgroundThread worker = new IxnoZaBackgroundThread();
            ManualResetEventSlim started = new ManualResetEventSlim();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            bool bJobEnded = false;
            RunWorkerCompletedEventArgs result = null;
            worker.DoWork += (sender, e) =>
            {
                started.Set();
                // The sleep is far longer than the 5 s wait below, so completion can only come
                // from the Abort cutting the job short.
                Thread.Sleep(20000);
                bJobEnded = true;
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                result = e;
                completed.Set();
            };
            worker.RunWorkerAsync();
            started.Wait();

            worker.Abort();

            Assert.True(completed.Wait(5000));
            Assert.True(result.Cancelled);
            // The line after the sleep never ran, so the job did not simply finish.
            Assert.False(bJobEnded);
        }

        /// <summary>
        /// Runs the job on the caller's thread, so that the test knows what that thread does next.
        /// </summary>
        private class DirectWorker : IxnoZaBackgroundThread
        {
            public void RunHere()
            {
                // Raising DoWork directly keeps the job on the calling thread, with no pool thread
                // in between.
                OnDoWork(new DoWorkEventArgs(null));
            }
        }

        [Fact]
        public void Abort_AfterTheJobEnded_LeavesItsThreadAlone()
        {
            DirectWorker worker = new DirectWorker();
            ManualResetEventSlim jobEnded = new ManualResetEventSlim();
            ManualResetEventSlim release = new ManualResetEventSlim();
            bool bLaterWorkEnded = false;
            Thread thread = new Thread(() =>
            {
                worker.RunHere();
                jobEnded.Set();
                // The thread is now past the job, waiting here while Abort is called. Being
                // interrupted would leave bLaterWorkEnded false.
                release.Wait();
                bLaterWorkEnded = true;
            });
            thread.Start();
            jobEnded.Wait();

            worker.Abort();
            release.Set();

            Assert.True(thread.Join(5000));
            Assert.True(bLaterWorkEnded);
        }
    }
}
