/*
 * Tests policies built with RetryPolicy.Builder: which exceptions are retried, the delay before
 * each attempt, when retrying ends, and StopRetry cutting a pending wait short.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JallaBex.Support;
using Xunit;

namespace JallaBex.Tests
{
    public class RetryPolicyTest
    {
        [Fact]
        public void RetriesHandledExceptionsWithTheGivenDelaysUntilSuccess()
        {
            var delays = new List<TimeSpan>();
            var handled = 0;
            var calls = 0;
            var policy = new RetryPolicy.Builder()
                .Handle<TimeoutException>(ex => handled++)
                .WaitAndRetryForever(attempt => TimeSpan.FromMilliseconds(attempt * 10), (ex, retry) => delays.Add(retry.Delay));

            // Calls 1 and 2 throw and call 3 returns, so the handler runs twice and the delays are
            // 1×10 and 2×10 ms.
            policy.Retry(() => { if (++calls < 3) throw new TimeoutException(); });

            Assert.Equal(3, calls);
            Assert.Equal(2, handled);
            Assert.Equal(new[] { TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(20) }, delays);
        }

        [Fact]
        public void StopsWhenCanRetryIsFalseOrCountIsReached()
        {
            var calls = 0;
            var stopping = new RetryPolicy.Builder()
                .Handle<Exception>()
                .WaitAndRetryForever(attempt => TimeSpan.Zero, (ex, retry) => retry.CanRetry = retry.Attempt < 2);
            Assert.Throws<InvalidOperationException>(() => stopping.Retry(() => { calls++; throw new InvalidOperationException(); }));
            Assert.Equal(2, calls);

            calls = 0;
            // One retry allows two calls in all before the exception escapes.
            var once = new RetryPolicy.Builder().Handle<Exception>().WaitAndRetry(1, attempt => TimeSpan.Zero);
            Assert.Throws<InvalidOperationException>(() => once.Retry(() => { calls++; throw new InvalidOperationException(); }));
            Assert.Equal(2, calls);
        }

        [Fact]
        public void UnhandledExceptionIsNotRetriedAndStopRetryEndsAWait()
        {
            var calls = 0;
            var policy = new RetryPolicy.Builder().Handle<TimeoutException>().WaitAndRetryForever(attempt => TimeSpan.FromMinutes(5));
            Assert.Throws<ArgumentException>(() => policy.Retry(() => { calls++; throw new ArgumentException(); }));
            Assert.Equal(1, calls);

            // The five-minute wait would keep the task pending. StopRetry ends it, and the task
            // faults with the last TimeoutException.
            var task = policy.RetryAsync(() => throw new TimeoutException());
            policy.StopRetry();
            Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(5000));
            Assert.IsType<TimeoutException>(task.Exception.InnerException);
        }
    }
}
