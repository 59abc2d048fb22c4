/*
 * Checks that WaitForResult returns a result set from another thread, and that a wait with no
 * result throws TimeoutException and raises WaitFailed.
 */
using System;
using System.Threading.Tasks;
using JallaBex.Support;
using Xunit;

namespace JallaBex.Tests
{
    public class ResultWaitHandleTest
    {
        [Fact]
        public void WaitForResultReturnsTheSetResultAndThrowsOnTimeout()
        {
            var handle = new ResultWaitHandle<string>();
            // Set is called through the non-generic base with an object argument.
            Task.Run(() => ((ResultWaitHandle)handle).Set((object)"done"));
            Assert.Equal("done", handle.WaitForResult(5000));

            var failed = false;
            var empty = new ResultWaitHandle<string>();
            empty.WaitFailed += () => failed = true;
            Assert.Throws<TimeoutException>(() => empty.WaitForResult(50));
            Assert.True(failed);
        }
    }
}
