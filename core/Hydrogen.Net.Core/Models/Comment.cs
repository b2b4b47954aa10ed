using System;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A comment on a content item; system comments record actions such as flagging.
    /// </summary>
    public class Comment : IComment
    {
        public Comment()
        {
        }

        /// <summary>
        /// Copies <paramref name="comment"/> when it is a <see cref="Comment"/>.
        /// </summary>
        public Comment(IComment comment)
        {
            var other = comment as Comment;
            if (other != null)
            {
                Id = other.Id;
                AvailUserId = other.AvailUserId;
                Content = other.Content;
                IsSystem = other.IsSystem;
                Text = other.Text;
                DateCreated = other.DateCreated;
            }
        }

        public Guid Id { get; set; }

        public Guid? AvailUserId { get; set; }

        [JsonConverter(typeof(ConcreteTypeConverter<Content>))]
        public IContent Content { get; set; }

        public bool IsSystem { get; set; }

        public string Text { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
