/*
 * Provides read-only observable values: Observable<T> reads its current value through a getter and
 * raises OnChanged and PropertyChanged when its owner fires. ObservableValueBase<T> creates that
 * public view, wires it to the subclass's Get, and passes its Fire calls through. The three
 * subclasses differ in where the value comes from: a stored field, a getter polled by Update, or a
 * getter re-evaluated on each read. Each one fires only when the new value differs by
 * EqualityComparer<T>.Default, unless forced.
 */
using System;
using System.Collections.Generic;

namespace Util.Shared
{
    public sealed class Observable<T> : System.ComponentModel.INotifyPropertyChanged
    {
        readonly Func<T> getter;

        public T Value
        {
            get { return getter(); }
        }

        public event Action<T> OnChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        internal Observable(Func<T> getter)
        {
            this.getter = getter;
        }

        /// <summary>
        /// The listener is called at once with the current value, so it need not read the initial
        /// state separately; disposing the result unsubscribes it.
        /// </summary>
        public IDisposable Bind(Action<T> listener)
        {
            OnChanged += listener;
            listener(Value);

            return new ActionDisposable(() => { OnChanged -= listener; });
        }

        internal void Fire(T value)
        {
            if (OnChanged != null)
            {
                OnChanged(value);
            }
            if (PropertyChanged != null)
            {
                // The name "Value" matches the Value property, so a binding that listens for it
                // re-reads that property.
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));
            }
        }
    }

    public abstract class ObservableValueBase<T>
    {
        public ObservableValueBase()
        {
            Public = new Observable<T>(Get);
        }

        public Observable<T> Public { get; private set; }

        protected abstract T Get();

        protected void Fire(T value)
        {
            Public.Fire(value);
        }
    }

    public sealed class ObservableValue<T> : ObservableValueBase<T>
    {
        private T value;

        public ObservableValue(T defaultValue)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                this.Set(value, false);
            }
        }

        protected override T Get() => Value;
        
        private void Set(T newValue, bool forceUpdate)
        {
            if (forceUpdate || !EqualityComparer<T>.Default.Equals(value, newValue))
            {
                value = newValue;
                Fire(newValue);
            }
        }

        public void SetValueForceUpdate(T value)
        {
            this.Set(value, true);
        }
    }

    public sealed class ObservableUpdatableValue<T> : ObservableValueBase<T>
    {
        private readonly Func<T> getter;

        public T Value
        {
            get;
            private set;
        }

        public ObservableUpdatableValue(Func<T> getter)
        {
            this.getter = getter;
            // Runs after getter is assigned; forcing the first update stores and fires the initial
            // value even when it equals default(T).
            Update(true);
        }

        protected override T Get() => Value;

        public void Update(bool forceUpdate = false)
        {
            var newValue = getter();
            if (forceUpdate || !EqualityComparer<T>.Default.Equals(Value, newValue))
            {
                Value = newValue;
                Fire(newValue);
            }
        }
    }

    public sealed class ObservableCallback<T> : ObservableValueBase<T>
    {
        T cachedValue;
        readonly Func<T> getter;
        
        public T Value
        {
            get => Get();
        }

        bool changing = false;

        public ObservableCallback(Func<T> getter)
        {
            this.getter = getter;
        }

        /// <summary>
        /// Every read calls the getter again and fires listeners if the result changed, so reading
        /// Value both fetches and publishes.
        /// </summary>
        protected override T Get()
        {
            this.Evaluate(false);
            return cachedValue;
        }

        private void Evaluate(bool forceUpdate)
        {
            // Blocks re-entry: a listener that reads Value during Fire gets the cached value
            // instead of re-running the getter recursively, and that value was already updated
            // before Fire.
            if (changing)
            {
                return;
            }

            changing = true;

            try
            {
                var newValue = getter();
                if (forceUpdate || !EqualityComparer<T>.Default.Equals(cachedValue, newValue))
                {
                    cachedValue = newValue;
                    Fire(newValue);
                }
            }
            finally
            {
                // Reset in finally so an exception from the getter or a listener does not leave
                // every later read stuck on the cached value.
                changing = false;
            }
        }

        public void Update(bool force = false)
        {
            Evaluate(force);
        }
    }
}
