using System.Collections.Generic;
using System.Net;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Exceptions;
using Common.Logging;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.DataAccess.Interfaces;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Base of the services: the sign-in service they call the server with, the shared application
    /// context, the local credentials database and the logger.
    /// </summary>
    public abstract class AServiceBase
    {
        protected static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        private IAvailClient mAvailClient;

        protected AServiceBase()
        {
        }

        protected AServiceBase(ILoginService loginService)
        {
            AuthenticationService = loginService;
        }

        public ILoginService AuthenticationService { get; }

        /// <summary>
        /// Reads and writes the static <see cref="Services.ApplicationContext"/>.
        /// </summary>
        protected ApplicationContextAccess ApplicationContext { get; } = new ApplicationContextAccess();

        /// <summary>
        /// The local database client (avail.db), created on first use and kept by this service.
        /// </summary>
        protected IAvailClient AvailClient
        {
            get { return mAvailClient ?? (mAvailClient = new DataAccess.Clients.AvailClient()); }
        }

        protected void LogAvailWebException(AvailWebException ex)
        {
            // an http 204 carries no content, so there is nothing to log
            if (ex.StatusCode != HttpStatusCode.NoContent)
            {
                LOG.Error(string.Format("AWE caught: Message = '{0}' StatusCode = '{1}' StatusDescription = '{2}' ResponseStatus = '{3}'",
                    ex.Message, ex.StatusCode, ex.StatusDescription, ex.ResponseStatus), ex);
            }
        }
    }

    /// <summary>
    /// Instance view of the static <see cref="Services.ApplicationContext"/>, so services can write
    /// this.ApplicationContext.
    /// </summary>
    public sealed class ApplicationContextAccess
    {
        public ILocalCredentials LocalCredentials
        {
            get { return Services.ApplicationContext.LocalCredentials; }
            set { Services.ApplicationContext.LocalCredentials = value; }
        }

        public string IdToken
        {
            get { return Services.ApplicationContext.IdToken; }
            set { Services.ApplicationContext.IdToken = value; }
        }

        public ApplicationConfiguration Configurations
        {
            get { return Services.ApplicationContext.Configurations; }
            set { Services.ApplicationContext.Configurations = value; }
        }

        public List<IFlagConfiguration> FlagConfigurations
        {
            get { return Services.ApplicationContext.FlagConfigurations; }
            set { Services.ApplicationContext.FlagConfigurations = value; }
        }
    }
}
