/*
 * Provides blocking and polling waits on a condition, plus Waiter classes that defer a blocking
 * wait until WaitBlocking is called; each WaitBlocking call runs the stored delegate again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Util.Shared.Async;

namespace Util.Shared
{
    public static class Wait
    {
        public static void ForPulse(object Lock, Func<bool> checker)
        {
            lock (Lock)
            {
                ForPulse_NoLock(Lock, checker);
            }
        }

        /// <summary>
        /// The caller must already hold Lock because Monitor.Wait requires it. The loop re-checks
        /// after each wake, so a pulse for some other reason does not end the wait early.
        /// </summary>
        public static void ForPulse_NoLock(object Lock, Func<bool> checker)
        {
            while (!checker())
            {
                Monitor.Wait(Lock);
            }
        }

        public static async Task ForBusyAsync(Func<bool> checker, int millisToWait = 100)
        {
            while (!checker())
            {
                await Task.Delay(millisToWait);
            }
        }

        public static async Task ForBusyAsync(object Lock, Func<bool> checker, int millisToWait = 100)
        {
            while (true)
            {
                // The checker runs under the lock, but the lock is released before the delay
                // because await cannot occur inside a lock block.
                lock (Lock)
                {
                    if (checker())
                    {
                        break;
                    }
                }

                await Task.Delay(millisToWait);
            }
        }
    }

    public class Waiter
    {
        private readonly Action waiting;

        public Waiter(Action waiting)
        {
            this.waiting = waiting;
        }

        public void WaitBlocking()
        {
            waiting();
        }
    }

    public class Waiter<T>
    {
        private readonly Func<T> waiting;

        public Waiter(Func<T> waiting)
        {
            this.waiting = waiting;
        }

        public T WaitBlocking()
        {
            return waiting();
        }
    }
}
