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
			Assert.Throws<InvalidOperationException>(() => command.Execute());

			allowed = true;
			command.Execute();
			Assert.True(command.CanExecute(null));
			Assert.Equal(1, runs);
		}

		[Fact]
		public void ObservableCommandFollowsObservable()
		{
			var value = new ObservableValue<bool>(false);
			var runs = 0;
			var command = new ObservableCommand(() => runs++, value.Public);
			var reversed = new ObservableCommand(() => runs++, value.Public, reversed: true);

			Assert.False(command.CanExecute(null));
			Assert.True(reversed.CanExecute(null));
			Assert.Throws<InvalidOperationException>(() => command.Execute());

			value.Value = true;
			command.Execute();
			Assert.Equal(1, runs);
			Assert.Throws<InvalidOperationException>(() => reversed.Execute());
		}
	}
}
