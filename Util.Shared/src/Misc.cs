/*
 * Static helpers used across the library: local and remote IP address lookup, argument null
 * checks, array shuffling, keeping lists sorted on insert, property change binding, and string,
 * time and exception formatting, plus distinct-by-key comparison. Most methods stand alone.
 * GetHeading and GetFullHeading build exception text that the local address lookup writes to debug
 * output, and Bind returns an ActionDisposable to undo its subscription.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Util.Shared
{
    public static class Misc
    {
        static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static UTF8Encoding UTF8NoBOM = new UTF8Encoding(false);

        /// <summary>
        /// Looks up the addresses for the local host name and returns the first IPv4 one. When none
        /// exists or the lookup throws, it returns the loopback address, so the result is never
        /// null.
        /// </summary>
        public static async Task<IPAddress> GetNetworkIPAddressAsync()
        {
            try
            {
                var host = Dns.GetHostName();
                var addresses = await Dns.GetHostAddressesAsync(host);
                foreach (var ip in addresses)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(string.Format("{0}() threw {1}", nameof(GetNetworkIPAddressAsync), e.GetHeading()));
            }

            return IPAddress.Loopback;
        }

        public static async Task<IPAddress> TryResolveIPOrHostnameAsync(string input, bool? preferIPv4 = null)
        {
            // This check sits outside the try block, and the method is async, so a null input
            // faults the returned task with ArgumentNullException instead of producing null.
            NotNull(input);

            try
            {
                IPAddress result;
                if (IPAddress.TryParse(input, out result))
                {
                    return result;
                }

                // A literal address has already returned above, so only host names reach the DNS
                // query; any failure there is caught below and yields null.
                var addresses = await Dns.GetHostAddressesAsync(input).ConfigureAwait(false);

                var anyAddress = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork
                                                            || x.AddressFamily == AddressFamily.InterNetworkV6);

                // With no preference, the first IPv4 or IPv6 entry is returned; it is null when
                // DNS returned neither family.
                if (!preferIPv4.HasValue || anyAddress == null)
                {
                    return anyAddress;
                }

                var targetFamily = preferIPv4.Value ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;

                var desiredAddress = addresses.FirstOrDefault(x => x.AddressFamily == targetFamily);

                // If the preferred family is absent, the first address of the other family is
                // still returned instead of null; for example, preferIPv4 true with only an IPv6
                // record gives that IPv6 address.
                return desiredAddress ?? anyAddress;
            }
            catch
            {
                return null;
            }
        }

        public static T NotNullArg<T>(T obj, string paramName) where T : class
        {
            if (obj == null)
            {
                throw new ArgumentNullException(paramName, (paramName ?? "?") + " is null");
            }

            return obj;
        }

        public static T NotNull<T>(this T obj) where T : class
        {
            return NotNullArg(obj, "argument");
        }

        public static void NotNull(params object[] objs)
        {
            // Checks the params array itself first and then each element, so a null array and a
            // null entry both throw ArgumentNullException.
            NotNull<object>(objs);

            foreach (var obj in objs)
            {
                NotNull<object>(obj);
            }
        }

        public static S NotNullAll<T, S>(S objs) where T : class where S : class, IEnumerable<T>
        {
            return NotNullAll<T, S>(objs, "argument");
        }

        public static S NotNullAll<T, S>(S objs, string paramName) where T : class where S : class, IEnumerable<T>
        {
            NotNullArg(objs, paramName);

            foreach (var obj in objs)
            {
                NotNullArg(obj, paramName);
            }

            return objs;
        }

        public static S NotNullAllUntyped<S>(S objs) where S : class, IEnumerable
        {
            return NotNullAllUntyped<S>(objs, "argument");
        }

        public static S NotNullAllUntyped<S>(S objs, string paramName) where S : class, IEnumerable
        {
            NotNullArg(objs, paramName);

            foreach (var obj in objs)
            {
                NotNullArg(obj, paramName);
            }

            return objs;
        }

        public static T NotNullRef<T>(this T obj) where T : class
        {
            if (obj == null)
            {
                throw new NullReferenceException();
            }

            return obj;
        }

        /// <summary>
        /// Shuffles in place by swapping each position, from the end backwards, with a random
        /// position at or before it. For length 3, k is drawn from 0..2 and swapped with index 2,
        /// then drawn from 0..1 and swapped with index 1. Arrays of length 0 or 1 are left
        /// unchanged.
        /// </summary>
        public static void Shuffle<T>(this Random rng, T[] array)
        {
            int n = array.Length;

            while (n > 1)
            {
                int k = rng.Next(n--); // Decrements n after use.
                T temp = array[n];
                array[n] = array[k];
                array[k] = temp;
            }
        }

        /// <summary>
        /// Reorders by clearing the collection and re-adding the sorted copy, so observers receive
        /// a reset followed by one add per item rather than move notifications.
        /// </summary>
        public static void Sort<T, K>(this ObservableCollection<T> list, Func<T, IComparable<K>> keyExtractor)
        {
            var sorted = list.OrderBy(keyExtractor).ToList();
            list.Clear();
            foreach (var item in sorted)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Runs the binding once right away, then again whenever the event reports exactly this
        /// property name; the returned disposable removes the handler.
        /// </summary>
        public static IDisposable Bind<M>(M model, string propertyName, Action<M> binding) where M : INotifyPropertyChanged
        {
            binding(model);
            PropertyChangedEventHandler callback = (sender, evt) =>
            {
                if (evt.PropertyName == propertyName)
                {
                    binding(model);
                }
            };

            model.PropertyChanged += callback;
            return new ActionDisposable(() => model.PropertyChanged -= callback);
        }

        public static int TryParse(string str, int defaultValue = 0)
        {
            int value;
            if (int.TryParse(str, out value))
            {
                return value;
            }

            return defaultValue;
        }

        public static bool ParseBool(string str)
        {
            // Only the text "1" after trimming counts as true; "true", "yes" or any other value
            // gives false, and a null string throws on Trim.
            return str.Trim().Equals("1");
        }

        public static DateTime UnixEpoch
        {
            get { return unixEpoch; }
        }

        /// <summary>
        /// Converts to UTC first, then truncates the fractional milliseconds through the cast; a
        /// time 1.5 seconds after the epoch gives 1500. ToUniversalTime treats a value of
        /// unspecified kind as local time.
        /// </summary>
        public static long GetUnixTimestampMillis(this DateTime time)
        {
            var universalTime = time.ToUniversalTime();

            return (long) (universalTime - UnixEpoch).TotalMilliseconds;
        }

        public static string GetHeading(this Exception exception)
        {
            NotNullRef(exception);
            return string.Format("{0}: {1}", exception.GetType().FullName, exception.Message ?? "null");
        }

        /// <summary>
        /// Appends each inner exception's heading recursively, joined by " &lt;-- ". For example,
        /// an outer Exception wrapping an IOException yields "System.Exception: outer &lt;--
        /// System.IO.IOException: inner".
        /// </summary>
        public static string GetFullHeading(this Exception exception)
        {
            var heading = GetHeading(exception);

            if (exception.InnerException == null)
            {
                return heading;
            }

            return string.Format("{0} <-- {1}", heading, GetFullHeading(exception.InnerException));
        }

        /// <summary>
        /// Accepts null and swallows every exception that Dispose throws.
        /// </summary>
        public static void DisposeSilent(this IDisposable disposable)
        {
            if (disposable == null)
            {
                return;
            }

            try
            {
                disposable.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Truncates by character count; a string already within maxLength is returned as the same
        /// instance.
        /// </summary>
        public static string LimitLength(this string source, int maxLength)
        {
            if (source.Length <= maxLength)
            {
                return source;
            }

            return source.Substring(0, maxLength);
        }

        public static bool IsNullable(this Type type)
        {
            if (!type.GetTypeInfo().IsValueType) return true; // ref-type
            if (Nullable.GetUnderlyingType(type) != null) return true; // Nullable<T>
            return false; // value-type
        }

        public static SynchronizationContext GetCurrentSynchronizationContext()
        {
            var syncContext = SynchronizationContext.Current;
            if (syncContext == null)
            {
                throw new InvalidOperationException("No SynchronizationContext available");
            }

            return syncContext;
        }

        /// <summary>
        /// Requires the list to be sorted ascending already. An item not smaller than the last
        /// element is appended, and an item not larger than the first is prepended, so an equal
        /// item at the end goes after the existing ones. Otherwise BinarySearch returns the index
        /// of a match, or the bitwise complement of the insertion point: adding 4 to [1, 3, 5]
        /// returns ~2, which is turned back into 2, giving [1, 3, 4, 5].
        /// </summary>
        public static void AddSorted<T>(this List<T> @this, T item) where T : IComparable<T>
        {
            if (@this.Count == 0)
            {
                @this.Add(item);
            }
            else if (@this[@this.Count - 1].CompareTo(item) <= 0)
            {
                @this.Add(item);
            }
            else if (@this[0].CompareTo(item) >= 0)
            {
                @this.Insert(0, item);
            }
            else
            {
                int index = @this.BinarySearch(item);
                if (index < 0) index = ~index;
                @this.Insert(index, item);
            }
        }

        /// <summary>
        /// Same contract as the List overload, but IList has no BinarySearch, so after the end
        /// checks it scans linearly from index 1 for the first element not smaller than the item
        /// and inserts before it.
        /// </summary>
        public static void AddSorted<T>(this IList<T> @this, T item) where T : IComparable<T>
        {
            if (@this.Count == 0)
            {
                @this.Add(item);
                return;
            }
            
            if (@this[@this.Count - 1].CompareTo(item) <= 0)
            {
                @this.Add(item);
                return;
            }

            if (@this[0].CompareTo(item) >= 0)
            {
                @this.Insert(0, item);
                return;
            }

            int count = @this.Count;
            for (var i = 1; i < count; i++)
            {
                if (@this[i].CompareTo(item) >= 0)
                {
                    @this.Insert(i, item);
                    return;
                }
            }
            @this.Add(item);
        }

        /// <summary>
        /// Two items count as duplicates when their selected keys are equal by object.Equals, and
        /// Distinct keeps the first item of each key.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TIdentity>(this IEnumerable<T> source, Func<T, TIdentity> identitySelector)
        {
            return source.Distinct(CompareBy(identitySelector));
        }

        public static IEqualityComparer<TSource> CompareBy<TSource, TIdentity>(Func<TSource, TIdentity> identitySelector)
        {
            return new DelegateComparer<TSource, TIdentity>(identitySelector);
        }

        private class DelegateComparer<T, TIdentity> : IEqualityComparer<T>
        {
            private readonly Func<T, TIdentity> identitySelector;

            public DelegateComparer(Func<T, TIdentity> identitySelector)
            {
                this.identitySelector = identitySelector;
            }

            public bool Equals(T x, T y)
            {
                return object.Equals(identitySelector(x), identitySelector(y));
            }

            public int GetHashCode(T obj)
            {
                // A null key hashes to 0, which agrees with object.Equals treating two null keys
                // as equal.
                return identitySelector(obj)?.GetHashCode() ?? 0;
            }
        }
    }
}
