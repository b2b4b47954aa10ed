/*
 * Lets Json.NET read a JSON array into a list typed by an interface. The array is first read as a
 * List of the concrete type, and each element is then cast to the interface. Writing uses the
 * serializer's normal handling of the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Reads a list of <typeparamref name="TInterface"/> whose elements are stored as
    /// <typeparamref name="TImplementation"/>.
    /// </summary>
    public class ConcreteListTypeConverter<TInterface, TImplementation> : JsonConverter where TImplementation : TInterface
    {
        public override bool CanConvert(Type objectType)
        {
            // Returns true for every type, so the converter has to be attached only where the
            // member really is such a list.
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var items = serializer.Deserialize<List<TImplementation>>(reader);
            // A JSON null gives back a null list, not an empty one.
            return items?.Cast<TInterface>().ToList();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
