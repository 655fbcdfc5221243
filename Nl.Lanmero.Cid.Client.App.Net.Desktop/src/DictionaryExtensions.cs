using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop
{
    /// <summary>
    /// GetValueOrDefault as .NET (Core) has it for dictionaries; .NET Framework 4.8 lacks it.
    /// </summary>
    internal static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default;
        }
    }
}
