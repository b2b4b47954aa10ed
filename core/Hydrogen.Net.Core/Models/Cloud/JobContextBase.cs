using System;
using System.Collections.Generic;
using System.Globalization;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json.Linq;

namespace Hydrogen.Net.Core.Models.Cloud
{
    /// <summary>
    /// Where a cloud job uploads to: the kind of cloud and its named settings.
    /// </summary>
    public class JobContextBase : IJobContext
    {
        public JobContextBase()
        {
        }

        public JobContextBase(JobContexts jobContextType)
        {
            JobContextType = jobContextType;
        }

        public JobContexts JobContextType { get; set; }

        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The setting <paramref name="key"/> as <typeparamref name="T"/>; default(T) when it is not set.
        /// </summary>
        public T GetValue<T>(string key)
        {
            if (!Values.TryGetValue(key, out var value) || value == null)
            {
                return default(T);
            }

            if (value is T typed)
            {
                return typed;
            }

            if (value is JToken token)
            {
                return token.ToObject<T>();
            }

            var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }

        public void SetValue(string key, object value)
        {
            Values[key] = value;
        }
    }

    /// <summary>
    /// Uploads to Amazon S3; "CloudEndpoint" is the bucket URL, e.g. https://BUCKET.s3.amazonaws.com.
    /// </summary>
    public class AWSJobContext : JobContextBase
    {
        public const string CLOUD_ENDPOINT = "CloudEndpoint";

        public AWSJobContext() : base(JobContexts.AWS)
        {
        }

        public AWSJobContext(string cloudEndpoint) : this()
        {
            SetValue(CLOUD_ENDPOINT, cloudEndpoint);
        }
    }
}
