using System.Globalization;

namespace PelmeRia.Controllers
{
    /// <summary>
    /// Settings and data as name/value text pairs.
    /// </summary>
    public class FentevoData : Dictionary<string, string>
    {
        /// <summary>
        /// The value of <paramref name="key"/>; throws <see cref="KeyNotFoundException"/> when absent.
        /// </summary>
        public string Get(string key)
        {
            return Get(key, false);
        }

        /// <summary>
        /// The value of <paramref name="key"/>; when absent, null if <paramref name="optional"/>,
        /// else a <see cref="KeyNotFoundException"/>.
        /// </summary>
        public string? Get(string key, bool optional)
        {
            if (TryGetValue(key, out string? value)) return value;
            if (optional) return null;
            throw new KeyNotFoundException("Missing value: " + key);
        }

        /// <summary>
        /// The value converted to <typeparamref name="T"/>, or <paramref name="dflt"/> when absent
        /// or empty. Enums take a name or a number, byte[] takes hex text ("0A1B" or "0A-1B"),
        /// other types go through Convert.ChangeType with the invariant culture.
        /// </summary>
        public T Get<T>(string key, T dflt)
        {
            if (!TryGetValue(key, out string? text) || string.IsNullOrEmpty(text)) return dflt;
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum) return (T)Enum.Parse(type, text, true);
            if (type == typeof(byte[])) return (T)(object)Convert.FromHexString(text.Replace("-", ""));
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds or replaces the value; null is stored as an empty text.
        /// </summary>
        public void Set(string key, string? value)
        {
            this[key] = value ?? "";
        }

        /// <summary>
        /// Copies every value of <paramref name="other"/> in, replacing values of the same name.
        /// </summary>
        public void Merge(FentevoData other)
        {
            foreach (var item in other) this[item.Key] = item.Value;
        }
    }
}
