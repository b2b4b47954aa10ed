/*
 * Runs a dequeued upload job's own ProcessJob, or its ProcessJobError with the exception that
 * failed it, for the queue consumer.
 */
using System;
using AVAIL.Infrastructure.Interfaces;
using System.Threading.Tasks;

namespace Hydrogen.Net.Services.Cloud
{
    public class JobExecuteContext
    {
        public JobExecuteContext()
        {
        }

        public Task ExecuteAsync(IUploadItem job)
        {
            return job.ProcessJob();
        }

        public Task ExecuteErrorHandlingAsync(IUploadItem job, Exception ex)
        {
            return job.ProcessJobError(ex);
        }
    }
}
