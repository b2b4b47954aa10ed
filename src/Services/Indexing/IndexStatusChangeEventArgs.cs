using System;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Indexing
{
	internal  class IndexStatusChangeEventArgs : EventArgs
	{
		public IndexStatusChangeEventArgs()
		{
			Message = "Pending...";
			// 0.1 is the started marker checked by StatusChanged and NotifyStatusChanged, so a new
			// event reports Started.
			PercentComplete = 0.1m;
			IsComplete = false;
			IsLongRunning = false;

		}
		public IndexStatusChangeEventArgs(IIndexJob job) : this()
		{
			// The job must have a DestinationChannel, or this constructor throws.
			JobID = job.ID;
			DateCreated = job.DateCreated;
			ChannelId = job.DestinationChannel.Id;
			ChannelName = job.DestinationChannel.Name;
		}
		/// <summary>
		/// Gets or sets the job ID.
		/// </summary>
		/// <value>The job ID.</value>
		public Guid JobID { get; set; }
		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message { get; set; }
		/// <summary>
		/// Gets or sets the percent complete.
		/// </summary>
		/// <value>The percent complete.</value>
		public decimal PercentComplete { get; set; }
		/// <summary>
		/// Gets or sets the is long running flag.
		/// </summary>
		/// <value>The is long running.</value>
		public bool IsLongRunning { get; set; }
		/// <summary>
		/// Gets or sets the is complete flag.
		/// </summary>
		/// <value>The is complete.</value>
		public bool IsComplete { get; set; }
		public Guid ChannelId { get; set; }
		public string ChannelName { get; set; }
		public DateTime DateCreated { get; set; }
	}
}
