/*
 * Carries the partly sent job and the queued jobs, with Json.NET attributes, so the service can
 * save them at shutdown and queue them again at startup.
 */
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;
using Newtonsoft.Json;
using System.Collections.Generic;




namespace Hydrogen.Net.Services.Indexing
{
	public class IndexJobState
	{
		public IndexJobState()
		{

		}

		[JsonConverter(typeof(ConcreteTypeConverter<IndexJob>) )]
		
		public IIndexJob RemainingIndexJob { get; set; }

		/// <summary>
		/// Starts as an empty list, so a state written with no queued jobs still gives a list to
		/// check with Any().
		/// </summary>
		[JsonConverter(typeof(ConcreteListTypeConverter<IIndexJob,IndexJob>))]
		public List<IIndexJob> PendingIndexJobs { get; set; } = new List<IIndexJob>();


	}
}
