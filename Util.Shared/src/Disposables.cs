/*
 * Collects cleanup work into IDisposable objects: a list that disposes its entries in order, a
 * holder that disposes its current object once, an adapter that turns a delegate into a
 * disposable, and two base classes that route Dispose to a single DisposeOnce call. Action
 * delegates are wrapped in ActionDisposable before they enter the list, so both kinds share one
 * ordering. The two base classes keep the same disposed-flag logic, and one of them also derives
 * from ObservableModel to raise property change notifications.
 */
using System;
using System.Collections.Generic;

namespace Util.Shared
{
    public sealed class Disposables : IDisposable
    {
        List<IDisposable> disposables = new List<IDisposable>();

        public void Add(IDisposable disposable)
        {
            disposables.Add(disposable);
        }

        /// <summary>
        /// Inserting at index 0 makes this entry run before everything already added, because
        /// Dispose walks the list from the front.
        /// </summary>
        public void AddToFront(IDisposable disposable)
        {
            disposables.Insert(0, disposable);
        }

        public bool Remove(IDisposable disposable)
        {
            return disposables.Remove(disposable);
        }

        public void Add(Action disposable)
        {
            disposables.Add(new ActionDisposable(disposable));
        }

        public void AddToFront(Action disposable)
        {
            disposables.Insert(0, new ActionDisposable(disposable));
        }

        /// <summary>
        /// Disposes entries from first to last, then empties the list, so a second Dispose call
        /// does nothing and the instance can be filled again.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable disposable in disposables)
            {
                disposable.Dispose();
            }

            disposables.Clear();
        }
    }

    public sealed class DisposableWrapper : IDisposable
    {
        public DisposableWrapper() { }

        public DisposableWrapper(IDisposable obj)
        {
            Object = obj;
        }

        public IDisposable Object { get; set; }

        /// <summary>
        /// Object is cleared before Dispose is called on it, so a re-entrant or repeated Dispose
        /// sees null and does not dispose the same object twice.
        /// </summary>
        public void Dispose()
        {
            if (Object != null)
            {
                var obj = Object;
                Object = null;
                obj.Dispose();
            }
        }
    }

    public sealed class ActionDisposable : IDisposable
    {
        Action action;

        public ActionDisposable(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            if (action != null)
            {
                // The delegate runs at most once, because it is nulled right after the call and
                // later Dispose calls then find nothing to run.
                action();
                action = null;
            }
        }
    }

    public abstract class Disposable : IDisposable
    {
        public virtual void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // The flag is set before DisposeOnce runs, so a nested Dispose call made from inside
            // DisposeOnce returns early.
            disposed = true;
            DisposeOnce();
        }

        protected abstract void DisposeOnce();
        protected bool disposed { get; private set; }

        protected virtual void ThrowIfDisposed()
        {
            if (disposed) throw new System.ObjectDisposedException(GetType().Name);
        }
    }

    public abstract class DisposableObservableModel : ObservableModel, IDisposable
    {
        public virtual void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            DisposeOnce();
        }

        protected abstract void DisposeOnce();
        protected bool disposed { get; private set; }

        protected virtual void ThrowIfDisposed()
        {
            if (disposed) throw new System.ObjectDisposedException(GetType().Name);
        }
    }
}
