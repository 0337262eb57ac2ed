using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using RENVARIA.Common.Extensions;

namespace CALLAREL.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Turns a PascalCase name into words for display: "ConfigurationPublish" gives
        /// "Configuration Publish", "ShipID" gives "Ship ID".
        /// </summary>
        public static string ExpandString(this string value)
        {
            return value.InsertBetweenCaps(" ");
        }
    }

    public static class ObjectExtensions
    {
        public static bool IsNumericType(this object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint ||
                   value is long || value is ulong || value is float || value is double || value is decimal;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The Name of the member's [Display] attribute, or the member name when it has none.
        /// </summary>
        public static string GetDisplayName(this Enum value)
        {
            var display = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DisplayAttribute>();
            return display?.GetName() ?? value.ToString();
        }

        /// <summary>
        /// The member's [Description] text; without one, the member name when nameIfMissing, else null.
        /// </summary>
        public static string GetDescription(this Enum value, bool nameIfMissing)
        {
            var description = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? (nameIfMissing ? value.ToString() : null);
        }
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds the value, or replaces the one already stored under the key. False only when another
        /// thread changed or removed the entry between the two steps.
        /// </summary>
        public static bool TryAddOrUpdate<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.TryAdd(key, value))
                return true;
            return dictionary.TryGetValue(key, out TValue current) && dictionary.TryUpdate(key, value, current);
        }
    }

    public static class EventExtensions
    {
        /// <summary>
        /// Invokes the handlers on a thread-pool thread, so the raiser does not wait for them.
        /// </summary>
        public static Task RaiseOnDifferentThread<T>(this EventHandler<T> handler, object sender, T args)
        {
            return Task.Run(() => handler(sender, args));
        }
    }

    public static class DateTimeExtensions
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The astronomical Julian date (days since noon UTC, 1 January 4713 BC), e.g. 2451545.0 at
        /// 2000-01-01 12:00 UTC.
        /// </summary>
        public static double ToJulianDate(this DateTime dateTime)
        {
            return dateTime.ToOADate() + 2415018.5;
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC; whole seconds when wholeSeconds, else with the fraction.
        /// </summary>
        public static double ToUnixDate(this DateTime dateTime, bool wholeSeconds)
        {
            var seconds = (dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
            return wholeSeconds ? Math.Floor(seconds) : seconds;
        }
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// Names CALLAREL and the running program's version as the user agent of the client's
        /// requests.
        /// </summary>
        public static void AddCALLARELHeaders(this HttpClient client)
        {
            var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CALLAREL", version.ToString()));
        }
    }
}
