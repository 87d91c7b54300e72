/*
 * Two ICommand implementations that cache an executable flag and raise CanExecuteChanged only when
 * that flag actually flips. ObservableCommand takes the flag from an Observable<bool>, optionally
 * inverted, both through its binding callback and by re-reading the value on every CanExecute
 * call. Dispose releases that binding. RelayCommand takes the flag from an optional predicate, but
 * only re-evaluates it in the constructors, in CheckExecutable and at the start of Execute, so
 * callers must call CheckExecutable when the predicate's inputs change. Both Execute methods throw
 * InvalidOperationException instead of running the action when the flag is false.
 */
using System;
using System.Windows.Input;

namespace Util.Shared.WPF
{
	/// <summary>
	/// Command, Impl ICommand, Bind to an Observable&lt;bool&gt;
	/// </summary>
	public class ObservableCommand : ICommand, IDisposable
	{
		private readonly Action action;
		private bool canExecute;
		private readonly Observable<bool> observable;
		private readonly IDisposable unregisterBinding;
		private readonly bool reversed;

		public event EventHandler CanExecuteChanged;

		public ObservableCommand (Action action, Observable<bool> observable, bool reversed = false)
		{
			this.reversed = reversed;
			this.action = Misc.NotNullArg (action, nameof (action));
			this.observable = Misc.NotNullArg (observable, nameof (observable));
			// XOR with reversed inverts the value: with reversed true, an observable value of true
			// makes the command not executable. The returned handle is kept so Dispose can remove
			// the binding.
			this.unregisterBinding = observable.Bind(x => SetExecutable(x^reversed));
		}

		public bool CanExecute (object parameter)
		{
			// The value is re-read here rather than trusting the cached field, so this call may
			// itself raise CanExecuteChanged when the cache lags behind.
			bool executable = observable.Value ^ reversed;
			SetExecutable (executable);
			return executable;
		}
		private void SetExecutable(bool value)
		{
			if (canExecute != value) {
				canExecute = value;
				CanExecuteChanged?.Invoke (this, EventArgs.Empty);
			}
		}

		public void Execute (object parameter = null)
		{
			if (!CanExecute (parameter))
				throw new InvalidOperationException ("not executable");
			action.Invoke ();
		}

		public void Dispose ()
		{
			unregisterBinding.Dispose ();
		}
	}

	/// <summary>
	/// RelayCommand, a default impl of ICommand.
	/// </summary>
	public class RelayCommand : ICommand
	{
		private readonly Action _execute;
		private readonly Func<bool> _canExecute;
		private bool canExecute;
		public event EventHandler CanExecuteChanged;

		public RelayCommand (Action execute)
		{
			_execute = Misc.NotNullArg (execute, nameof (execute));
			CheckExecutable ();
		}
		public RelayCommand (Action execute, Func<bool> canExecute)
		{
			_execute = Misc.NotNullArg (execute, nameof (execute));
			_canExecute = Misc.NotNullArg (canExecute, nameof (canExecute));
			CheckExecutable ();
		}

		public bool CanExecute (object parameter) => canExecute;
		public bool Executable {
			get => canExecute;
			private set {
				if (canExecute != value) {
					canExecute = value;
					CanExecuteChanged?.Invoke (this, EventArgs.Empty);
				}
			}
		}
		public void Execute (object parameter = null)
		{
			// Refreshing first makes Execute test the current predicate result rather than the one
			// from the last CheckExecutable call.
			CheckExecutable();
			if (!CanExecute (parameter))
				throw new InvalidOperationException ("not executable");
			_execute.Invoke ();
		}

		public void CheckExecutable ()
		{
			// Without a predicate the command is always executable.
			Executable = _canExecute is null || _canExecute ();
		}
	}
}
