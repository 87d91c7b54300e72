/*
 * Checks the dispatch extensions on SynchronizationContext using ThreadContext, which queues
 * posted work for one dedicated thread. Each test dispatches a synchronous, callback-style or
 * async delegate. It then checks that the delegate runs on that thread, that results come back
 * through WaitBlocking or an awaited task, and that exceptions reach the caller with their
 * original type. The last test covers Misc.GetCurrentSynchronizationContext. Dispose completes the
 * queue so the thread ends after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Util.Shared.Async;
using Xunit;

namespace Util.Shared.Tests
{
    public sealed class SynchronizationContextTests : IDisposable
    {
        // Runs posted callbacks, one after another, on a thread of its own.
        sealed class ThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Post fills this from any thread, and the worker thread drains it in order.
            /// </summary>
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            public readonly Thread Thread;

            public ThreadContext()
            {
                Thread = new Thread(() =>
                {
                    // Installing itself as the thread's current context makes awaits inside
                    // dispatched async delegates, such as Task.Yield, resume through Post on this
                    // same thread.
                    SetSynchronizationContext(this);
                    foreach (var action in Queue.GetConsumingEnumerable())
                    {
                        action();
                    }
                });
                Thread.Start();
            }

            /// <summary>
            /// Wraps the callback together with its state so the worker can run it as a plain
            /// Action.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => Queue.Add(() => callback(state));
        }

        readonly ThreadContext context = new ThreadContext();

        public void Dispose()
        {
            // CompleteAdding ends GetConsumingEnumerable once the queue is empty, so the worker
            // thread leaves its loop and exits.
            context.Queue.CompleteAdding();
        }

        [Fact]
        public async Task DispatchRunsOnTheContext()
        {
            var ran = new TaskCompletionSource<Thread>();

            context.Dispatch(() => ran.SetResult(Thread.CurrentThread));

            Assert.Same(context.Thread, await ran.Task);
        }

        [Fact]
        public void DispatchBlockingWaitsForEveryForm()
        {
            var thread = (Thread)null;
            context.DispatchBlocking(() => { thread = Thread.CurrentThread; }).WaitBlocking();
            Assert.Same(context.Thread, thread);

            // The callback form finishes only when onDone is called, here from a pool thread; null
            // means success.
            context.DispatchBlocking(onDone => Task.Run(() => onDone(null))).WaitBlocking();
            context.DispatchBlocking(async () => await Task.Yield()).WaitBlocking();
            Assert.Equal(1, context.DispatchBlocking(() => 1).WaitBlocking());
            Assert.Equal(2, context.DispatchBlocking(async () => { await Task.Yield(); return 2; }).WaitBlocking());
            // The typed callback form passes a result and an exception, where a null exception
            // marks success.
            Assert.Equal(3, context.DispatchBlocking<int>(onDone => Task.Run(() => onDone(3, null))).WaitBlocking());
        }

        [Fact]
        public void WaitBlockingRethrowsExceptions()
        {
            Assert.Throws<InvalidOperationException>(() => context.DispatchBlocking(() => throw new InvalidOperationException()).WaitBlocking());
            // An exception handed to onDone, rather than thrown, is still rethrown by
            // WaitBlocking.
            Assert.Throws<TimeoutException>(() => context.DispatchBlocking(onDone => onDone(new TimeoutException())).WaitBlocking());
            Assert.Throws<ArgumentException>(() => context.DispatchBlocking<int>(onDone => onDone(0, new ArgumentException())).WaitBlocking());
            Assert.Throws<FormatException>(() => context.DispatchBlocking<int>(async () =>
            {
                await Task.Yield();
                throw new FormatException();
            }).WaitBlocking());
        }

        [Fact]
        public async Task DispatchAsyncCompletesTasksForEveryForm()
        {
            var thread = (Thread)null;
            await context.DispatchAsync(() => { thread = Thread.CurrentThread; });
            Assert.Same(context.Thread, thread);

            await context.DispatchAsync(async () => await Task.Yield());
            Assert.Equal(1, await context.DispatchAsync(() => 1));
            Assert.Equal(2, await context.DispatchAsync(async () => { await Task.Yield(); return 2; }));

            await Assert.ThrowsAsync<InvalidOperationException>(() => context.DispatchAsync(() => throw new InvalidOperationException()));
            // int.Parse returns a value, so this selects the result-returning form, and its
            // FormatException must fault the task.
            await Assert.ThrowsAsync<FormatException>(() => context.DispatchAsync(() => int.Parse("x")));
            await Assert.ThrowsAsync<TimeoutException>(() => context.DispatchAsync(async () =>
            {
                await Task.Yield();
                throw new TimeoutException();
            }));
        }

        [Fact]
        public void CurrentContextIsRequired()
        {
            var previous = SynchronizationContext.Current;
            try
            {
                // With no current context, the helper throws InvalidOperationException instead of
                // returning null.
                SynchronizationContext.SetSynchronizationContext(null);
                Assert.Throws<InvalidOperationException>(() => Misc.GetCurrentSynchronizationContext());
                SynchronizationContext.SetSynchronizationContext(context);
                Assert.Same(context, Misc.GetCurrentSynchronizationContext());
            }
            finally
            {
                // Restoring the earlier context keeps this thread's setting from leaking into
                // other tests.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
