/*
 * Serializes any value to indented JSON with Newtonsoft, writing enums by their names and
 * IPAddress values as strings through the converter below. That converter also turns a JSON string
 * back into an IPAddress when it is registered for reading.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Extensions
{
    internal static class ObjectExtension
    {
        public static string ToJson<T>(this T toSerialize)
        {
            // A new settings object is built on every call, so converters never pile up across
            // calls.
            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.Converters.Add(new IPAddressConverter());
            jsonSerializerSettings.Converters.Add(new StringEnumConverter());
            jsonSerializerSettings.Formatting = Formatting.Indented;
            return JsonConvert.SerializeObject(toSerialize, jsonSerializerSettings);
        }
    }

    class IPAddressConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact IPAddress type, not types derived from it.
            return (objectType == typeof(IPAddress));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Expects a JSON string token; a null or non-address value makes the cast or
            // IPAddress.Parse throw.
            return IPAddress.Parse((string) reader.Value);
        }
    }
}
