/*
 * Checks the Misc helpers, one group per test: null guards that return their argument, address
 * resolution, shuffling and sorting, sorted insertion, DistinctBy and CompareBy, and parsing and
 * formatting helpers. Each test calls the helpers on small fixed input and compares the results
 * with values worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Util.Shared.Tests
{
    public class MiscTests
    {
        [Fact]
        public void NotNullChecksGiveTheValueBackOrThrow()
        {
            var text = "x";
            var list = new List<string> { "a", "b" };

            // Each guard returns the same instance it was given, so it can be used inline in an
            // expression.
            Assert.Same(text, Misc.NotNull(text));
            Assert.Same(text, text.NotNull());
            Assert.Same(text, text.NotNullRef());
            Assert.Same(list, Misc.NotNullAll<string, List<string>>(list));
            Assert.Same(list, Misc.NotNullAllUntyped(list));

            Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => Misc.NotNullArg<string>(null, "name")).ParamName);
            Assert.Throws<ArgumentNullException>(() => ((string)null).NotNull());
            // A null second argument throws even though the value itself is not null.
            Assert.Throws<ArgumentNullException>(() => Misc.NotNull("a", null));
            Assert.Throws<ArgumentNullException>(() => Misc.NotNullAll<string, List<string>>(new List<string> { "a", null }, "items"));
            Assert.Throws<ArgumentNullException>(() => Misc.NotNullAllUntyped(new object[] { null }));
            // NotNullRef raises NullReferenceException, whereas the other guards raise
            // ArgumentNullException.
            Assert.Throws<NullReferenceException>(() => ((string)null).NotNullRef());
        }

        [Fact]
        public async Task ResolvesAddressesAndHostNames()
        {
            // A literal address comes back as it is, even an IPv6 one when IPv4 is preferred.
            Assert.Equal(IPAddress.Parse("::1"), await Misc.TryResolveIPOrHostnameAsync("::1", preferIPv4: true));

            var v4 = await Misc.TryResolveIPOrHostnameAsync("localhost", preferIPv4: true);
            Assert.Equal(AddressFamily.InterNetwork, v4.AddressFamily);
            Assert.True(IPAddress.IsLoopback(v4));
            Assert.True(IPAddress.IsLoopback(await Misc.TryResolveIPOrHostnameAsync("localhost", preferIPv4: false)));

            // Names under .invalid never resolve, and a failed lookup gives null rather than an
            // exception.
            Assert.Null(await Misc.TryResolveIPOrHostnameAsync("no-such-host.invalid"));
            Assert.Equal(AddressFamily.InterNetwork, (await Misc.GetNetworkIPAddressAsync()).AddressFamily);
        }

        [Fact]
        public void ShuffleAndSortReorder()
        {
            var array = Enumerable.Range(0, 20).ToArray();
            // Seed 1 makes the shuffle repeatable. The array must differ from 0..19 in order but
            // still hold the same values.
            new Random(1).Shuffle(array);
            Assert.NotEqual(Enumerable.Range(0, 20), array);
            Assert.Equal(Enumerable.Range(0, 20), array.OrderBy(x => x));

            var collection = new ObservableCollection<string>(new[] { "ccc", "a", "bb" });
            collection.Sort<string, int>(x => x.Length);
            Assert.Equal(new[] { "a", "bb", "ccc" }, collection);
        }

        [Fact]
        public void AddSortedKeepsListsSorted()
        {
            var list = new List<int> { 2, 4, 6 };
            IList<int> ilist = new Collection<int> { 2, 4, 6 };

            // Inserting 7, 1, 5 and 3 into 2, 4, 6 hits the end, the front and two middle spots.
            // This is done on both a List and a plain IList.
            foreach (var item in new[] { 7, 1, 5, 3 })
            {
                list.AddSorted(item);
                ilist.AddSorted(item);
            }
            var empty = new List<int>();
            empty.AddSorted(1);

            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, list);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, ilist);
            Assert.Equal(new[] { 1 }, empty);
        }

        [Fact]
        public void DistinctByKeepsTheFirstOfEachIdentity()
        {
            var words = new[] { "ab", "cd", "e", "fgh", "i" };

            // The lengths are 2, 2, 1, 3 and 1, so the first word of each length is kept: ab, e,
            // fgh.
            Assert.Equal(new[] { "ab", "e", "fgh" }, Misc.DistinctBy(words, x => x.Length));
            // The keys are ab, null, null. Null counts as a key, so c is kept and d is dropped.
            Assert.Equal(new[] { "ab", "c" }, Misc.DistinctBy(new[] { "ab", "c", "d" }, x => x.Length > 1 ? x : null));

            var comparer = Misc.CompareBy<string, int>(x => x.Length);
            Assert.True(comparer.Equals("ab", "cd"));
            Assert.False(comparer.Equals("ab", "c"));
            Assert.Equal(comparer.GetHashCode("ab"), comparer.GetHashCode("cd"));
        }

        [Fact]
        public void ParsesAndFormats()
        {
            Assert.Equal(12, Misc.TryParse("12"));
            Assert.Equal(5, Misc.TryParse("x", 5));
            // Surrounding spaces are ignored, but only "1" counts as true; the word true gives
            // false.
            Assert.True(Misc.ParseBool(" 1 "));
            Assert.False(Misc.ParseBool("true"));

            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), Misc.UnixEpoch);
            Assert.Equal(1234, Misc.UnixEpoch.AddMilliseconds(1234).GetUnixTimestampMillis());
            // A local time gives the same millisecond count, so the value is taken as UTC before
            // the epoch is subtracted.
            Assert.Equal(1234, Misc.UnixEpoch.AddMilliseconds(1234).ToLocalTime().GetUnixTimestampMillis());

            var exception = new InvalidOperationException("outer", new ArgumentException("inner"));
            Assert.Equal("System.InvalidOperationException: outer", exception.GetHeading());
            // GetFullHeading joins the heading of each exception in the inner chain with " <-- ".
            Assert.Equal("System.InvalidOperationException: outer <-- System.ArgumentException: inner", exception.GetFullHeading());

            Assert.Equal("abc", "abcdef".LimitLength(3));
            Assert.Equal("ab", "ab".LimitLength(3));

            Assert.True(typeof(string).IsNullable());
            Assert.True(typeof(int?).IsNullable());
            Assert.False(typeof(int).IsNullable());
            Assert.Empty(Misc.UTF8NoBOM.GetPreamble());
        }
    }
}
