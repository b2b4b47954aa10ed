/*
 * Makes Json.NET create TConcrete when it reads a member whose declared type is an interface or
 * base of it. Values are written unchanged.
 */
using System;
using Newtonsoft.Json;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Reads a member declared with an interface type as <typeparamref name="TConcrete"/>.
    /// </summary>
    public class ConcreteTypeConverter<TConcrete> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches any type that TConcrete can be assigned to, such as an interface TConcrete
            // implements, or object itself.
            return objectType.IsAssignableFrom(typeof(TConcrete));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<TConcrete>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
