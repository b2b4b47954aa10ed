/*
 * Shared base for strategies: it holds the service passed in, exposes that service and its login
 * service to subclasses, and logs web API exceptions through one shared named logger.
 */
using System.Net;

using Avail.WebAPI.SDK.Exceptions;

using AVAIL.Infrastructure.Interfaces;

using Common.Logging;

using Hydrogen.Net.Services;

namespace Hydrogen.Net.Strategies
{
    public abstract class StrategyBase
    {
        protected AServiceBase mService;
        protected readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        public StrategyBase(AServiceBase serviceBase)
        {
            this.mService = serviceBase;
        }

        protected AServiceBase Service
        {
            get { return mService; }
        }

        protected ILoginService AuthenticationService
        {
            // Read through mService on each access, so it reflects the service's current login
            // service rather than a value captured at construction.
            get { return mService.AuthenticationService; }
        }

        protected void LogAvailWebException(AvailWebException ex)
        { 
            // an http 204 carries no content, so there is nothing to log
            if(ex.StatusCode != HttpStatusCode.NoContent)
            {
                // Blank or whitespace-only text is replaced with "[empty]", so the log line always
                // shows a visible value in each field rather than empty quotes.
                string sDesc = !string.IsNullOrWhiteSpace(ex.StatusDescription)
                                ? ex.StatusDescription
                                : "[empty]";
                string message = !string.IsNullOrWhiteSpace(ex.Message)
                                ? ex.Message
                                : "[empty]";
                LOG.Error(string.Format("AWE caught: Message = '{0}' StatusCode = '{1}' StatusDescription = '{2}' ResponseStatus = '{3}'",
                                   message,
                                   ex.StatusCode.ToString(),
                                   sDesc,
                                   ex.ResponseStatus.ToString()),
                       ex);
            }
        }
    }
}
