/*
 * Checks the observable model types: SetField and declared dependent properties on
 * ObservableModel, then ObservableValue, ObservableUpdatableValue and ObservableCallback with
 * their Public view, and finally Misc.Bind. Each test records the raised property names or pushed
 * values and compares that list with a traced sequence.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Util.Shared.Tests
{
    public class ObservableTests
    {
        class Model : ObservableModel
        {
            int width;

            public Model()
            {
                // Declares that a change of Width must also raise Area.
                DependencyProperties["Width"] = new[] { "Area" };
            }

            public int Width
            {
                get { return width; }
                set { SetField(ref width, value); }
            }

            public int Area => Width * Width;

            public bool SetWidth(int value) => SetField(ref width, value, nameof(Width));

            /// <summary>
            /// Raises PropertyChanged with a null name, which stands for all properties.
            /// </summary>
            public void RaiseAll() => OnPropertyChanged(null);
        }

        [Fact]
        public void SetFieldRaisesOnlyOnChangeThenDependencies()
        {
            var model = new Model();
            var names = new List<string>();
            model.PropertyChanged += (sender, args) => names.Add(args.PropertyName);

            model.Width = 3;
            Assert.False(model.SetWidth(3));
            Assert.True(model.SetWidth(4));
            model.RaiseAll();

            // Width = 3 raises Width, then Area. SetWidth(3) equals the field and raises nothing.
            // SetWidth(4) raises both again. RaiseAll adds one null and no dependents.
            Assert.Equal(new[] { "Width", "Area", "Width", "Area", null }, names);
        }

        [Fact]
        public void ObservableValueBindsAndStopsAfterDispose()
        {
            var value = new ObservableValue<int>(1);
            var seen = new List<int>();
            var properties = new List<string>();
            value.Public.PropertyChanged += (sender, args) => properties.Add(args.PropertyName);

            var binding = value.Public.Bind(seen.Add);
            value.Value = 2;
            value.Value = 2;
            value.SetValueForceUpdate(2);
            binding.Dispose();
            value.Value = 3;

            // Bind pushes the current 1 at once. The repeated 2 is skipped and the forced 2 is
            // pushed. The value 3 arrives after the binding is gone, yet PropertyChanged still
            // fires for it.
            Assert.Equal(new[] { 1, 2, 2 }, seen);
            Assert.Equal(new[] { "Value", "Value", "Value" }, properties);
            Assert.Equal(3, value.Public.Value);
        }

        [Fact]
        public void UpdatableValueFiresWhenGetterChangesOrForced()
        {
            var source = 1;
            var value = new ObservableUpdatableValue<int>(() => source);
            var seen = new List<int>();
            value.Public.OnChanged += seen.Add;

            value.Update();
            source = 2;
            value.Update();
            value.Update(true);

            // The first Update finds the same 1 and fires nothing. The second sees 2 and fires.
            // Update(true) fires again with the unchanged 2.
            Assert.Equal(new[] { 2, 2 }, seen);
            Assert.Equal(2, value.Public.Value);
        }

        [Fact]
        public void CallbackEvaluatesGetterOnRead()
        {
            var source = 1;
            var value = new ObservableCallback<int>(() => source);
            var seen = new List<int>();
            value.Public.OnChanged += seen.Add;

            Assert.Equal(1, value.Value);
            source = 2;
            Assert.Equal(2, value.Public.Value);
            value.Update();
            value.Update(true);

            // Each read calls the getter. The first read fires 1 and the read after the change
            // fires 2. A plain Update then fires nothing, while Update(true) fires 2.
            Assert.Equal(new[] { 1, 2, 2 }, seen);
        }

        [Fact]
        public void MiscBindFollowsOneProperty()
        {
            var model = new Model();
            var seen = new List<int>();

            var binding = Misc.Bind(model, "Area", m => seen.Add(m.Area));
            model.Width = 2;
            binding.Dispose();
            model.Width = 3;

            // Bind calls back at once with Area 0, then with 4 when Width becomes 2 through the
            // dependency. After disposal, Width 3 is not seen.
            Assert.Equal(new[] { 0, 4 }, seen);
        }
    }
}
