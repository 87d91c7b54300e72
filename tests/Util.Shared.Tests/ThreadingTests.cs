/*
 * Checks AsyncDispatcher and the Delayed timers. AsyncDispatcher runs dispatched actions one at a
 * time, in order, and hands exceptions from plain Dispatch to the handler given at construction.
 * The dispatcher tests cover ordering, handler failures, results and exceptions from
 * DispatchBlocking, and both disposal modes. The Delayed tests cover one-shot execution,
 * cancelling by disposal, and repeating with or without an immediate first call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Util.Shared.Async;
using Xunit;

namespace Util.Shared.Tests
{
    public sealed class AsyncDispatcherTests : IDisposable
    {
        readonly ConcurrentQueue<Exception> unhandled = new ConcurrentQueue<Exception>();
        readonly AsyncDispatcher dispatcher;

        public AsyncDispatcherTests()
        {
            // Every unhandled exception from dispatched actions lands in this queue, so tests can
            // assert that it stays empty or holds exactly the expected error.
            dispatcher = new AsyncDispatcher(unhandled.Enqueue);
        }

        public void Dispose()
        {
            dispatcher.Dispose();
        }

        [Fact]
        public void RunsActionsInOrder()
        {
            var log = new List<int>();
            for (var i = 0; i < 5; i++)
            {
                var value = i;
                dispatcher.Dispatch(() => log.Add(value));
            }

            // Actions run in dispatch order, so waiting on this last action ensures the five
            // earlier ones have run.
            dispatcher.DispatchBlocking(() => log.Add(5)).WaitBlocking();

            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, log);
            Assert.Empty(unhandled);
        }

        [Fact]
        public void HandsExceptionsToTheHandlerAndGoesOn()
        {
            // This handler rethrows, so the test checks that the dispatcher survives a failing
            // handler.
            var failing = new AsyncDispatcher(e => throw e);
            var error = new InvalidOperationException();

            dispatcher.Dispatch(() => throw error);
            failing.Dispatch(() => throw error);

            Assert.Equal(1, dispatcher.DispatchBlocking(() => 1).WaitBlocking());
            // Both dispatchers still run work after the failures. Only the first one's handler
            // records the error, so the queue holds it once.
            Assert.Equal(2, failing.DispatchBlocking(() => 2).WaitBlocking());
            failing.Dispose();
            Assert.Equal(new[] { error }, unhandled);
        }

        [Fact]
        public void DispatchBlockingGivesResultsAndExceptions()
        {
            dispatcher.DispatchBlocking(onDone => Task.Run(() => onDone(null))).WaitBlocking();
            dispatcher.DispatchBlocking(async () => await Task.Yield()).WaitBlocking();
            Assert.Equal(2, dispatcher.DispatchBlocking(async () => { await Task.Yield(); return 2; }).WaitBlocking());
            Assert.Equal(3, dispatcher.DispatchBlocking<int>(onDone => Task.Run(() => onDone(3, null))).WaitBlocking());

            Assert.Throws<InvalidOperationException>(() => dispatcher.DispatchBlocking(() => throw new InvalidOperationException()).WaitBlocking());
            Assert.Throws<TimeoutException>(() => dispatcher.DispatchBlocking(onDone => onDone(new TimeoutException())).WaitBlocking());
            Assert.Throws<ArgumentException>(() => dispatcher.DispatchBlocking<int>(onDone => onDone(0, new ArgumentException())).WaitBlocking());
            // Exceptions from DispatchBlocking go back to the waiter and never to the handler.
            Assert.Throws<FormatException>(() => dispatcher.DispatchBlocking(() => int.Parse("x")).WaitBlocking());
            Assert.Empty(unhandled);
        }

        [Fact]
        public async Task DisposeKeepsPendingEvents()
        {
            var gate = new ManualResetEventSlim();
            var pending = new TaskCompletionSource<bool>();
            // Blocking the loop on the gate keeps the second action queued while Dispose is
            // called.
            dispatcher.Dispatch(gate.Wait);
            dispatcher.Dispatch(() => pending.SetResult(true));

            dispatcher.Dispose();
            gate.Set();

            // Dispose with no argument still runs the queued action before the loop stops. New
            // dispatches then throw ObjectDisposedException.
            Assert.True(await pending.Task);
            Assert.Throws<ObjectDisposedException>(() => dispatcher.Dispatch(() => { }));
        }

        [Fact]
        public async Task DisposeRightAfterTheLastActionEndsTheLoopQuietly()
        {
            await Task.Run(() =>
            {
                // Many rounds of dispatch, wait and immediate dispose aim at the moment the loop
                // has just finished its only action. The test passes only if every round completes
                // without an exception.
                for (var i = 0; i < 300000; i++)
                {
                    var ran = new ManualResetEventSlim();
                    var other = new AsyncDispatcher(unhandled.Enqueue);
                    other.Dispatch(ran.Set);
                    ran.Wait();
                    other.Dispose();
                }
            });
        }

        [Fact]
        public async Task DisposeWithoutPendingEventsDropsThemAndInterruptsWaiters()
        {
            var gate = new ManualResetEventSlim();
            var ran = false;
            dispatcher.Dispatch(gate.Wait);
            var waiter = dispatcher.DispatchBlocking(() => { ran = true; });
            var waiting = Task.Run(() => waiter.WaitBlocking());
            // The delay gives the waiter time to start blocking before disposal.
            await Task.Delay(50);

            // Dispose(false) drops queued work. The waiter gets an exception mentioning disposing,
            // and the dropped action never runs, even after the gate opens.
            dispatcher.Dispose(false);
            gate.Set();

            var exception = await Assert.ThrowsAsync<Exception>(() => waiting.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Contains("disposing", exception.Message);
            await Task.Delay(50);
            Assert.False(ran);
            Assert.Throws<ObjectDisposedException>(() => dispatcher.DispatchBlocking(() => { }));
        }
    }

    public class DelayedTests
    {
        [Fact]
        public async Task ExecuteRunsAfterTheDelayUnlessDisposed()
        {
            var cancelledRan = false;
            var ran = new TaskCompletionSource<bool>();

            // Disposing the handle before the 20 ms delay is up cancels that action.
            Delayed.Execute(() => cancelledRan = true, TimeSpan.FromMilliseconds(20)).Dispose();
            var handle = Delayed.Execute(() => ran.SetResult(true), TimeSpan.FromMilliseconds(60));
            Assert.False(ran.Task.IsCompleted);

            Assert.True(await ran.Task);
            handle.Dispose();
            Assert.False(cancelledRan);
        }

        [Fact]
        public async Task RepeatCallsUntilDisposed()
        {
            var count = 0;
            var third = new TaskCompletionSource<bool>();
            var handle = new DisposableWrapper();
            handle.Object = Delayed.Repeat(() =>
            {
                // The first call happens inside Repeat itself, which is why count is already 1
                // right after it. The third call disposes through the wrapper, which was assigned
                // after Repeat returned.
                if (++count == 3)
                {
                    handle.Dispose();
                    third.SetResult(true);
                }
            }, TimeSpan.FromMilliseconds(50));
            Assert.Equal(1, count);

            await third.Task;
            var later = new TaskCompletionSource<bool>();
            // Waiting three periods after the third call shows that no further call came.
            Delayed.Execute(() => later.SetResult(true), TimeSpan.FromMilliseconds(150));
            await later.Task;
            Assert.Equal(3, count);
        }

        [Fact]
        public async Task RepeatCanSkipTheFirstCall()
        {
            var called = new TaskCompletionSource<bool>();

            // With skipFirstCall, the first call waits for the period, so nothing has run when
            // Repeat returns.
            using (Delayed.Repeat(() => called.TrySetResult(true), TimeSpan.FromMilliseconds(50), skipFirstCall: true))
            {
                Assert.False(called.Task.IsCompleted);
                Assert.True(await called.Task);
            }
        }
    }
}
