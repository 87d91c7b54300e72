/*
 * Lets any number of async callers wait until Pulse releases all of them at once, or until an
 * optional timeout. The waiting field counts callers not yet released. Pulse releases the
 * semaphore once per waiter, so a Pulse with nobody waiting is not remembered for later callers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Util.Shared.Async
{
	public sealed class PulsableWait : IDisposable
	{
		private bool disposed;

		public void Dispose() {
			if (!disposed) {
				disposed = true;
				Pulse();
				semaphoreSlim.Dispose();
			}
		}

		public void Pulse() {
			while (waiting > 0) {
				waiting--;
				semaphoreSlim.Release();
			}
		}

		private int waiting = 0;
		private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(0);

		private void StartWait() {
			if (disposed) throw new ObjectDisposedException("PulsableWait");
			waiting++;
		}

		public async Task WaitAsync() {
			StartWait();
			await semaphoreSlim.WaitAsync();
		}

		public async Task<bool> WaitAsync(TimeSpan waitForMax) {
			StartWait();
			bool success = await semaphoreSlim.WaitAsync(waitForMax);
			if (!success) {
				// A timed-out caller removes itself from the count so a later Pulse does not
				// release a semaphore slot that no one will take.
				waiting--;
			}
			return success;
		}
	}
}
