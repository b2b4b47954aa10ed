/*
 * Builds the object sent to the CAD plug-in from a content item, plus either a channel or a
 * palette as its source. Both public builders first run the private content constructor, then fill
 * the source's id and name. The parameterless constructor is the one the JSON reader uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A content item as the CAD plug-in sees it: its ids, title, file, preview, tags and metadata,
    /// and the channel (or palette) it was sent from.
    /// </summary>
    public class PluginContentDTO
    {
        [JsonConstructor]
        public PluginContentDTO()
        {
        }

        /// <summary>
        /// A null channel leaves ChannelId at Guid.Empty and ChannelName null, while the content
        /// fields are still filled.
        /// </summary>
        public PluginContentDTO(IChannel channel, IContent content) : this(content)
        {
            if (channel != null)
            {
                ChannelId = channel.Id;
                ChannelName = channel.Name;
            }
        }

        public PluginContentDTO(Palette palette, IContent content) : this(content)
        {
            if (palette != null)
            {
                ChannelId = palette.Id;
                ChannelName = palette.Name;
            }
        }

        /// <summary>
        /// A null content gives an object with no ids or title and an empty Parameters list, set by
        /// the property initializer.
        /// </summary>
        private PluginContentDTO(IContent content)
        {
            Content = content;
            if (content == null)
            {
                return;
            }

            ContentId = content.Id;
            Avaid = content.Avaid;
            // Only the first location is sent. Null or empty Locations give a null Filepath.
            Filepath = content.Locations?.FirstOrDefault()?.Value;
            var concreteContent = content as Content;
            // Title is read only when the item is the concrete Content type, so other IContent
            // implementations get a null title. DisplayTitle is used when Title is null.
            Title = concreteContent?.Title ?? concreteContent?.DisplayTitle;
            SetParameters(content.Parameters?.ToList());
        }

        /// <summary>
        /// The item itself (not sent to the plug-in).
        /// </summary>
        [JsonIgnore]
        public IContent Content { get; set; }

        public Guid ContentId { get; set; }

        public string Avaid { get; set; }

        public string Title { get; set; }

        public string Filepath { get; set; }

        public Guid ChannelId { get; set; }

        public string ChannelName { get; set; }

        public string VirtualThumbnail { get; set; }

        public bool IsHarvestContent { get; set; }

        public ICollection<OwnersMetadata> Metadata { get; set; }

        /// <summary>
        /// The converter lets the JSON reader make Parameter objects for an interface-typed list.
        /// </summary>
        [JsonConverter(typeof(ConcreteListTypeConverter<IParameter, Parameter>))]
        public IEnumerable<IParameter> Parameters { get; set; } = new List<IParameter>();

        public void SetParameters(IList<IParameter> parameters)
        {
            // The list is copied, so later changes to the caller's list do not reach this object.
            // A null input becomes an empty list.
            Parameters = parameters == null ? new List<IParameter>() : new List<IParameter>(parameters);
        }
    }
}
