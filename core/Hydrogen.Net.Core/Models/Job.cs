using System;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// The message-queue envelope of an upload job: the job's type name and its JSON.
    /// </summary>
    public class Job
    {
        public Guid JobId { get; set; }

        /// <summary>
        /// Full name of the job's type (a type of this assembly).
        /// </summary>
        public string PayloadType { get; set; }

        public string Payload { get; set; }

        /// <summary>
        /// Rebuilds the job from <see cref="Payload"/>.
        /// </summary>
        public object GetObject()
        {
            var type = Type.GetType(PayloadType, true);
            return JsonConvert.DeserializeObject(Payload, type);
        }
    }
}
