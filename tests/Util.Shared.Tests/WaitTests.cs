/*
 * Tests the Wait helpers and PulsableWait. They cover a monitor pulse guarded by a predicate, busy
 * polling until a flag is set, and one Pulse completing every pending WaitAsync. They also check
 * that a timed wait returns false and that Dispose completes pending waits and then makes
 * WaitAsync throw ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Util.Shared.Async;
using Xunit;

namespace Util.Shared.Tests
{
    public class WaitTests
    {
        [Fact]
        public async Task WaitsForPulseAndForBusyChecks()
        {
            var Lock = new object();
            var done = false;
            var pulser = Task.Run(() =>
            {
                lock (Lock)
                {
                    done = true;
                    Monitor.PulseAll(Lock);
                }
            });
            // The pulser task may set done and pulse before this call starts waiting, so the done
            // predicate is what covers that ordering.
            Wait.ForPulse(Lock, () => done);
            await pulser;

            var flag = 0;
            // Interlocked.Exchange sets flag from another thread while the lambdas below poll it.
            var setter = Task.Run(() => Interlocked.Exchange(ref flag, 1));
            await Wait.ForBusyAsync(() => flag == 1, 1);
            await Wait.ForBusyAsync(Lock, () => flag == 1, 1);
            await setter;
        }

        [Fact]
        public async Task PulseWakesAllWaiters()
        {
            using (var wait = new PulsableWait())
            {
                var first = wait.WaitAsync();
                var second = wait.WaitAsync(TimeSpan.FromSeconds(30));
                // Checked before Pulse, so the Pulse call is what completes first.
                Assert.False(first.IsCompleted);

                wait.Pulse();

                await first;
                // True here means the second waiter was woken by the pulse, not ended by its
                // 30-second timeout.
                Assert.True(await second);
            }
        }

        [Fact]
        public async Task TimedOutWaitIsNotWokenByALaterPulse()
        {
            var wait = new PulsableWait();

            Assert.False(await wait.WaitAsync(TimeSpan.FromMilliseconds(10)));
            // No wait is pending at this point, so the next timed wait still returns false.
            wait.Pulse();
            Assert.False(await wait.WaitAsync(TimeSpan.FromMilliseconds(10)));
        }

        [Fact]
        public async Task DisposeWakesWaitersThenRefuses()
        {
            var wait = new PulsableWait();
            var waiting = wait.WaitAsync();

            wait.Dispose();

            await waiting;
            await Assert.ThrowsAsync<ObjectDisposedException>(() => wait.WaitAsync());
        }
    }
}
