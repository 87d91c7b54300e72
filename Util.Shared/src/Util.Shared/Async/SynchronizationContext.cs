/*
 * Runs work on a SynchronizationContext and hands its outcome back to the caller, either as a
 * Waiter that blocks until the work ends or as a Task. Every blocking overload funnels into the
 * Func<Task> version, which posts the work, records any exception, and signals completion through
 * a lock and a Monitor pulse. The callback-style version adapts completion callbacks to a task so
 * the other overloads can reuse it. Results travel through captured variables that are read after
 * the wait.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Util.Shared.Async
{
    public static class SynchronizationContextExtensions
    {
        public static void Dispatch(this SynchronizationContext @this, Action action)
        {
            Misc.NotNullArg(action, "action");

            // The state argument is left null; the action reaches the callback through the
            // lambda's capture.
            @this.Post(x => action(), null);
        }

        /// <summary>
        /// The action receives a completion callback, and only its first call counts. A synchronous
        /// throw before that callback faults the work, but a throw after it is ignored because done
        /// is already set.
        /// </summary>
        public static Waiter DispatchBlocking(this SynchronizationContext @this, Action<Action<Exception>> action)
        {
            Misc.NotNullArg(action, "action");

            return @this.DispatchBlocking(async () =>
            {
                var done = false;
                var taskSource = new TaskCompletionSource<object>();
                try
                {
                    action(exception =>
                    {
                        if (done)
                        {
                            return;
                        }

                        done = true;

                        if (exception != null)
                        {
                            taskSource.SetException(exception);
                        }
                        else
                        { 
                            taskSource.SetResult(null);
                        }
                    });
                }
                catch (Exception e)
                {
                    if (!done)
                    {
                        done = true;
                        taskSource.SetException(e);
                    }
                }
                // Awaiting here lets the Func<Task> overload catch the exception set on taskSource
                // and report it from WaitBlocking.
                await taskSource.Task;
            });
        }

        public static Waiter DispatchBlocking(this SynchronizationContext @this, Func<Task> action)
        {
            Misc.NotNullArg(action, "action");

            Exception exception = null;
            var resultFinished = false;
            var Lock = new object();
            // The posted callback is an async lambda, so Post returns at once; the catch keeps
            // exceptions from escaping onto the context.
            @this.Post(async (object x) =>
            {
                try
                {
                    await action();
                }
                catch (Exception e)
                {
                    exception = e;
                }

                // Setting the flag under the lock and pulsing wakes any thread waiting in
                // Wait.ForPulse; a waiter that arrives later sees the flag and does not wait.
                lock (Lock)
                {
                    resultFinished = true;
                    Monitor.PulseAll(Lock);
                }
            }, null);

            // Nothing blocks until WaitBlocking is called. Calling it on a thread the context
            // needs to run the posted work would wait forever, because the flag could then never
            // be set.
            return new Waiter(() =>
            {
                Wait.ForPulse(Lock, () => resultFinished);

                if (exception != null)
                {
                    // Rethrows the captured exception with its original stack trace instead of
                    // wrapping it.
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
            });
        }

        public static Waiter DispatchBlocking(this SynchronizationContext @this, Action action)
        {
            Misc.NotNullArg(action, "action");

            return @this.DispatchBlocking(onDone =>
            {
                action();
                // If action throws, onDone is skipped and the callback overload reports the
                // exception instead.
                onDone(null);
            });
        }

        public static Waiter<T> DispatchBlocking<T>(this SynchronizationContext @this, Action<Action<T, Exception>> func)
        {
            Misc.NotNullArg(func, "func");

            var result = default(T);

            var waiter = @this.DispatchBlocking(onDone =>
            {
                // The value is stored before onDone runs, so it is in place when the waiting
                // thread resumes.
                func((T value, Exception exception) =>
                {
                    result = value;
                    onDone(exception);
                });
            });

            return new Waiter<T>(() =>
            {
                // WaitBlocking throws when the work failed, so result is returned only after a
                // successful run.
                waiter.WaitBlocking();
                return result;
            });
        }

        public static Waiter<T> DispatchBlocking<T>(this SynchronizationContext @this, Func<Task<T>> func)
        {
            Misc.NotNullArg(func, "func");

            var result = default(T);

            var waiter = @this.DispatchBlocking(async () =>
            {
                result = await func();
            });

            return new Waiter<T>(() =>
            {
                waiter.WaitBlocking();
                return result;
            });
        }

        public static Waiter<T> DispatchBlocking<T>(this SynchronizationContext @this, Func<T> func)
        {
            Misc.NotNullArg(func, "func");

            var result = default(T);

            var waiter = @this.DispatchBlocking(() =>
            {
                result = func();
            });

            return new Waiter<T>(() =>
            {
                waiter.WaitBlocking();
                return result;
            });
        }

        public static Task<T> DispatchAsync<T>(this SynchronizationContext @this, Func<Task<T>> func)
        {
            Misc.NotNullArg(func, "func");

            var taskSource = new TaskCompletionSource<T>();

            // Returns without blocking; the posted callback completes the task with TrySetResult
            // or TrySetException once the work finishes or throws.
            @this.Dispatch(async () =>
            {
                try
                {
                    taskSource.TrySetResult(await func());
                }
                catch (Exception e)
                {
                    taskSource.TrySetException(e);
                }
            });
            
            return taskSource.Task;
        }

        public static Task DispatchAsync(this SynchronizationContext @this, Func<Task> func)
        {
            Misc.NotNullArg(func, "func");

            var taskSource = new TaskCompletionSource<object>();

            @this.Dispatch(async () =>
            {
                try
                {
                    await func();
                    taskSource.TrySetResult(null);
                }
                catch (Exception e)
                {
                    taskSource.TrySetException(e);
                }
            });

            return taskSource.Task;
        }

        public static Task<T> DispatchAsync<T>(this SynchronizationContext @this, Func<T> func)
        {
            Misc.NotNullArg(func, "func");

            var taskSource = new TaskCompletionSource<T>();

            @this.Dispatch(() =>
            {
                try
                {
                    taskSource.TrySetResult(func());
                }
                catch (Exception e)
                {
                    taskSource.TrySetException(e);
                }
            });

            return taskSource.Task;
        }

        public static Task DispatchAsync(this SynchronizationContext @this, Action func)
        {
            Misc.NotNullArg(func, "func");

            var taskSource = new TaskCompletionSource<object>();

            @this.Dispatch(() =>
            {
                try
                {
                    func();
                    taskSource.TrySetResult(null);
                }
                catch (Exception e)
                {
                    taskSource.TrySetException(e);
                }
            });

            return taskSource.Task;
        }
    }
}
