/*
 * Checks the disposal helpers: Disposables as an ordered list of cleanup steps, ActionDisposable
 * and DisposableWrapper as run-once wrappers, the Disposable and DisposableObservableModel bases
 * that route disposal through DisposeOnce, and the DisposeSilent extension.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Util.Shared.Tests
{
    public class DisposablesTests
    {
        [Fact]
        public void DisposesInOrderOnceAndClears()
        {
            var log = new List<string>();
            var disposables = new Disposables();
            var removed = new ActionDisposable(() => log.Add("removed"));

            disposables.Add(() => log.Add("b"));
            disposables.Add(new ActionDisposable(() => log.Add("c")));
            // AddToFront puts an entry before all present ones. The later "first" therefore ends
            // up ahead of "a", giving first, a, b, c.
            disposables.AddToFront(() => log.Add("a"));
            disposables.AddToFront(new ActionDisposable(() => log.Add("first")));
            disposables.Add(removed);
            // Remove reports whether the entry was found, so the second call returns false. The
            // removed action never logs.
            Assert.True(disposables.Remove(removed));
            Assert.False(disposables.Remove(removed));

            disposables.Dispose();
            // A second Dispose must run nothing, so each entry logs exactly once.
            disposables.Dispose();

            Assert.Equal(new[] { "first", "a", "b", "c" }, log);
        }

        [Fact]
        public void ActionDisposableAndWrapperRunOnce()
        {
            var count = 0;
            var action = new ActionDisposable(() => count++);
            var wrapper = new DisposableWrapper(action);

            wrapper.Dispose();
            wrapper.Dispose();
            // Disposing the inner object directly, after the wrapper already did, still counts
            // once, so ActionDisposable guards against repeats itself. The wrapper also drops its
            // reference.
            action.Dispose();

            Assert.Equal(1, count);
            Assert.Null(wrapper.Object);
        }

        class Counted : Disposable
        {
            public int Count;
            protected override void DisposeOnce() => Count++;
            public void Use() => ThrowIfDisposed();
        }

        class CountedModel : DisposableObservableModel
        {
            public int Count;
            protected override void DisposeOnce() => Count++;
            public void Use() => ThrowIfDisposed();
        }

        [Fact]
        public void DisposeOnceRunsOnceThenThrowIfDisposedThrows()
        {
            var counted = new Counted();
            var model = new CountedModel();
            counted.Use();
            model.Use();

            counted.Dispose();
            counted.Dispose();
            model.Dispose();
            model.Dispose();

            Assert.Equal(1, counted.Count);
            Assert.Equal(1, model.Count);
            // After disposal, ThrowIfDisposed raises ObjectDisposedException in both bases.
            Assert.Throws<ObjectDisposedException>(() => counted.Use());
            Assert.Throws<ObjectDisposedException>(() => model.Use());
        }

        [Fact]
        public void DisposeSilentSwallowsErrorsAndNull()
        {
            var disposed = false;
            // The action's exception is swallowed, yet the flag shows that the action really ran.
            new ActionDisposable(() => { disposed = true; throw new InvalidOperationException(); }).DisposeSilent();
            ((IDisposable)null).DisposeSilent();

            Assert.True(disposed);
        }
    }
}
