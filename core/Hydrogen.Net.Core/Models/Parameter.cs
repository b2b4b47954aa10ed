using System;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A tag (key and value) on a content item.
    /// </summary>
    public class Parameter : IParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// The item the tag is added to (not serialized: the item carries its tags).
        /// </summary>
        [JsonIgnore]
        public IContent Content { get; set; }

        public bool IsGlobal { get; set; }

        [JsonConverter(typeof(ConcreteTypeConverter<ParameterNamespace>))]
        public IParameterNamespace Namespace { get; set; }
    }

    /// <summary>
    /// The namespace tags are created in.
    /// </summary>
    public class ParameterNamespace : IParameterNamespace
    {
        public Guid Id { get; set; }
    }

    /// <summary>
    /// A change of a tag: the tag as it was and as it is to be.
    /// </summary>
    public class UpdateParameterDTO
    {
        public UpdateParameterDTO()
        {
        }

        public UpdateParameterDTO(IParameter originalParameter, IParameter parameter)
        {
            OriginalParameter = originalParameter;
            Parameter = parameter;
        }

        [JsonConverter(typeof(ConcreteTypeConverter<Parameter>))]
        public IParameter OriginalParameter { get; set; }

        [JsonConverter(typeof(ConcreteTypeConverter<Parameter>))]
        public IParameter Parameter { get; set; }
    }
}
