/*
 * Runs queued actions one at a time on a single async loop, and schedules delayed or repeating
 * callbacks. In AsyncDispatcher, Run takes actions from the queue under Lock; when the queue is
 * empty it marks emptyNoted and awaits a semaphore that Dispatch and Dispose release. The
 * DispatchBlocking overloads funnel into the Func<Task> one, which queues a wrapper that records
 * any exception, sets a finished flag under Lock and pulses it, and returns a Waiter that blocks
 * until that flag is set or the dispatcher is disposed. Delayed drives Task.Delay loops and
 * returns an IDisposable that cancels them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;

namespace Util.Shared.Async
{
	public class AsyncDispatcher : IDisposable
	{
		private readonly Action<Exception> UnhandledExceptionHandler;

		private readonly object Lock = new object();
		private bool disposed = false;
		/// <summary>
		/// Set only when the loop found the queue empty and is about to wait. WakeUpDispatcher
		/// releases only then, which keeps the semaphore within its maximum count of 1.
		/// </summary>
		private bool emptyNoted = false;
		private readonly Queue<Action> toDispatch = new Queue<Action>();
		private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);

		public AsyncDispatcher(Action<Exception> unhandledExceptionHandler) {
			UnhandledExceptionHandler = unhandledExceptionHandler;
			// Run executes synchronously on this thread until its first await, so the loop is
			// already waiting when the constructor returns.
			Run();
		}

		private async void Run() {
			while(true) {
				Action nextAction = null;

				lock (Lock) {
					if (toDispatch.Count > 0) {
						nextAction = toDispatch.Dequeue();
					} else {
						emptyNoted = true;
					}
				}

				if (nextAction == null) {
					// disposed is checked only when the queue is empty, so pending actions are
					// still run before the loop exits.
					if (disposed) return;
					try {
						await semaphore.WaitAsync();
					} catch (ObjectDisposedException) {
						// Dispose ran after the check above; the loop handles what is left and returns
					}
				} else {
					try {
						// An action built from an async lambda returns at its first await, so only
						// its synchronous part holds up the next action.
						nextAction();
					} catch (Exception e) {
						try {
							UnhandledExceptionHandler(e);
						} catch (Exception e2) {
							Debug.WriteLine($"Unhandled exception handler failed: {e2}\nOriginal exception: {e}");
						}
					}
				}

				nextAction = null;
			}
		}

		public void Dispose() {
			Dispose(true);
		}
		public void Dispose(bool processPendingEvents) {
			lock (Lock) {
				if (disposed) return;
				disposed = true;
				WakeUpDispatcher();
				// Any Waiter blocked on Lock is woken by the PulseAll so it can see disposed and
				// throw.
				semaphore.Dispose();
				Monitor.PulseAll(Lock);
				if (!processPendingEvents) {
					// With false, queued actions are dropped; the loop then finds the queue empty
					// and returns.
					toDispatch.Clear();
				}
			}
		}

		private void ThrowIfDispatcherDisposed() {
			if (disposed) {
				throw new ObjectDisposedException("AsyncDispatcher");
			}
		}
		private void WakeUpDispatcher() {
			if (toDispatch.Count == 0 && emptyNoted) {
				semaphore.Release();
				emptyNoted = false;
			}
		}

		public void Dispatch(Action action) {
			Misc.NotNullArg(action, nameof(action));
			lock (Lock) {
				ThrowIfDispatcherDisposed();
				WakeUpDispatcher();
				toDispatch.Enqueue(action);
			}
		}

		public Waiter DispatchBlocking(Action<Action<Exception>> action) {
			Misc.NotNullArg(action, nameof(action));

			return DispatchBlocking(async () => {
				var done = false;
				var taskSource = new TaskCompletionSource<object>();

				try {
					action(exception => {
						// Only the first report counts, whether it comes from the callback or from
						// a synchronous throw; later calls are ignored.
						if (!done) {
							done = true;
							if (exception != null) {
								taskSource.SetException(exception);
							} else {
								taskSource.SetResult(null);
							}
						}
					});
				} catch (Exception e) {
					if (!done) {
						done = true;
						taskSource.SetException(e);
					}
				}

				// Awaiting here makes the wrapped task finish only when onDone is called, not when
				// action returns.
				await taskSource.Task;
			});
		}

		public Waiter DispatchBlocking(Func<Task> action) {
			Misc.NotNullArg(action, nameof(action));

			Exception exception = null;
			var resultFinished = false;
			lock (Lock) {
				ThrowIfDispatcherDisposed();
				WakeUpDispatcher();
				toDispatch.Enqueue(async () => {
					try {
						await action();
					} catch (Exception e) {
						exception = e;
					}

					lock (Lock) {
						// Set under Lock and followed by PulseAll, which is what the Waiter below
						// waits for.
						resultFinished = true;
						Monitor.PulseAll(Lock);
					}
				});
			}

			return new Waiter(() => {
				lock (Lock) {
					// Returns once the action has finished or the dispatcher is disposed.
					Wait.ForPulse_NoLock(Lock, () => resultFinished || disposed);
					if (exception != null) {
						// Rethrows while keeping the original stack trace. A recorded exception
						// takes precedence over disposal.
						ExceptionDispatchInfo.Capture(exception).Throw();
					}
					if (disposed) {
						throw new Exception("Operation got interrupted by disposing the dispatcher");
					}
				}
			});
		}

		public Waiter DispatchBlocking(Action action) {
			Misc.NotNullArg(action, nameof(action));
			return DispatchBlocking(onDone => {
				action();
				// Reached only if action returns normally; a throw is caught and reported by the
				// overload this calls.
				onDone(null);
			});
		}

		public Waiter<T> DispatchBlocking<T>(Action<Action<T, Exception>> func) {
			Misc.NotNullArg(func, nameof(func));

			// Captured by the closures and read only after WaitBlocking returns; if the action
			// failed, WaitBlocking throws and the value is never returned.
			T result = default;

			var waiter = DispatchBlocking(onDone => func((value, exception) => {
				result = value;
				onDone(exception);
			}));
			return new Waiter<T>(() => {
				waiter.WaitBlocking();
				return result;
			});
		}

		public Waiter<T> DispatchBlocking<T>(Func<Task<T>> func) {
			Misc.NotNullArg(func, nameof(func));

			T result = default;

			var waiter = DispatchBlocking(async () => {
				result = await func();
			});
			return new Waiter<T>(() => {
				waiter.WaitBlocking();
				return result;
			});
		}

		public Waiter<T> DispatchBlocking<T>(Func<T> func) {
			Misc.NotNullArg(func, nameof(func));

			T result = default;

			var waiter = DispatchBlocking(() => {
				result = func();
			});
			return new Waiter<T>(() => {
				waiter.WaitBlocking();
				return result;
			});
		}
	}

	public static class Delayed
	{
		public static IDisposable Execute(Action action, TimeSpan timeSpan) {
			var cts = new CancellationTokenSource();

			Execute(action, timeSpan, cts);

			return new ActionDisposable(() => {
				if (!cts.IsCancellationRequested) cts.Cancel();
			});
		}
		private static async void Execute(Action action, TimeSpan timeout, CancellationTokenSource cancellationTokenSource) {
			try {
				await Task.Delay(timeout, cancellationTokenSource.Token);
				// Guards against a cancellation that lands just as the delay completes.
				if (!cancellationTokenSource.IsCancellationRequested) action();
			} catch (TaskCanceledException) {
			} finally {
				// The source is cancelled before being disposed, so the returned disposable's
				// IsCancellationRequested check sees true and skips calling Cancel on a disposed
				// source.
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();
			}
		}

		public static IDisposable Repeat(Action action, TimeSpan interval, bool skipFirstCall = false) {
			return Repeat(() => {
				// This mutates the captured parameter so only the first tick is skipped. For
				// example, with a 5 s interval and skipFirstCall true, action first runs at about
				// 5 s instead of immediately.
				if (skipFirstCall) {
					skipFirstCall = false;
					return interval;
				}

				action();
				return interval;
			});
		}
		public static IDisposable Repeat(Func<TimeSpan> actionAndGetNextInterval) {
			var cts = new CancellationTokenSource();

			Repeat(actionAndGetNextInterval, cts);

			return new ActionDisposable(() => {
				if (!cts.IsCancellationRequested) cts.Cancel();
			});
		}
		private static async void Repeat(Func<TimeSpan> actionAndGetNextInterval, CancellationTokenSource cancellationTokenSource) {
			try {
				while (!cancellationTokenSource.IsCancellationRequested) {
					// The callback runs before the first delay, and its return value sets the
					// length of the wait that follows.
					var delay = actionAndGetNextInterval();
					await Task.Delay(delay, cancellationTokenSource.Token);
				}
			} catch (TaskCanceledException) {
			} finally {
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();
			}
		}
	}
}
