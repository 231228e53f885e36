using System;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class WindowPeekTests
    {
        [Fact]
        public void SeekWaitAsksAgainUntilTheAnswerIsAcceptedOrTimeRunsOut()
        {
            // A player window still rebuilding after restore: the first probe throws, the next
            // ones answer until one is accepted.
            int calls = 0;
            int found = WindowPeek.Wait(() => { calls++; if (calls == 1) throw new InvalidOperationException("not ready"); return calls; },
                n => n >= 3, 5000);
            Assert.Equal(3, found);
            Assert.Equal(3, calls);

            // Never accepted: the last answer comes back once the time is up.
            var started = DateTime.UtcNow;
            int last = WindowPeek.Wait(() => 7, n => false, 200);
            Assert.Equal(7, last);
            Assert.InRange((DateTime.UtcNow - started).TotalMilliseconds, 150, 3000);
        }
    }
}
