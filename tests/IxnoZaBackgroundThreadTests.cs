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
            Assert.False(bJobEnded);
        }
    }
}
