/*
 * Tests RelayCommand and ObservableCommand. CanExecute follows a predicate or an observable bool,
 * and Execute throws InvalidOperationException when the command is not executable. CheckExecutable
 * raises CanExecuteChanged only when the result actually changes, and Dispose stops the command
 * reacting to the observable.
 */
using System;
using Util.Shared.WPF;
using Xunit;

namespace Util.Shared.WPF.Tests
{
	public class CommandTests
	{
		[Fact]
		public void RelayCommandFollowsCanExecute()
		{
			var allowed = false;
			var runs = 0;
			var command = new RelayCommand(() => runs++, () => allowed);

			Assert.False(command.CanExecute(null));
			// Execute throws instead of silently skipping, and runs stays 0, so the later count of
			// 1 comes only from the allowed call.
			Assert.Throws<InvalidOperationException>(() => command.Execute());

			allowed = true;
			command.Execute();
			Assert.True(command.CanExecute(null));
			Assert.Equal(1, runs);
		}

		[Fact]
		public void RelayCommandWithoutCanExecuteAlwaysRuns()
		{
			var runs = 0;
			var command = new RelayCommand(() => runs++);

			Assert.True(command.CanExecute(null));
			command.Execute();
			Assert.Equal(1, runs);
		}

		[Fact]
		public void CheckExecutableRaisesOnlyOnChange()
		{
			var allowed = false;
			var changes = 0;
			var command = new RelayCommand(() => { }, () => allowed);
			command.CanExecuteChanged += (sender, args) => changes++;

			// Raises nothing while allowed is still false, so the stored state starts as not
			// executable. The switch to true raises once, and the repeated call raises nothing,
			// giving changes = 1.
			command.CheckExecutable();
			allowed = true;
			command.CheckExecutable();
			command.CheckExecutable();

			Assert.Equal(1, changes);
			Assert.True(command.Executable);
		}

		[Fact]
		public void ObservableCommandFollowsObservable()
		{
			var value = new ObservableValue<bool>(false);
			var runs = 0;
			var command = new ObservableCommand(() => runs++, value.Public);
			// With reversed: true, a false value makes the command executable, so the two commands
			// start out opposite.
			var reversed = new ObservableCommand(() => runs++, value.Public, reversed: true);

			Assert.False(command.CanExecute(null));
			Assert.True(reversed.CanExecute(null));
			Assert.Throws<InvalidOperationException>(() => command.Execute());

			// Flipping the shared value to true enables command and disables reversed at the same
			// time.
			value.Value = true;
			command.Execute();
			Assert.Equal(1, runs);
			Assert.Throws<InvalidOperationException>(() => reversed.Execute());
		}

		[Fact]
		public void ObservableCommandStopsFollowingAfterDispose()
		{
			var value = new ObservableValue<bool>(false);
			var changes = 0;
			var command = new ObservableCommand(() => { }, value.Public);
			command.CanExecuteChanged += (sender, args) => changes++;

			value.Value = true;
			command.Dispose();
			// Only the change made before Dispose is counted, so changes stays at 1.
			value.Value = false;

			Assert.Equal(1, changes);
		}
	}
}
