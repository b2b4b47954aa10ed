/*
 * Ties the URL authentication utility's lifetime to the application. The constructor starts it
 * with this service and subscribes to the application exiting event, whose handler stops it.
 */
using System;
using System.Drawing.Imaging;
using System.Security.Principal;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.ExtensionMethods;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Interface;
using Hydrogen.Net.Utilities;

namespace Hydrogen.Net.Services
{
	public class ThumbnailService : AServiceBase
	{
		public ThumbnailService( ILoginService loginService ) : base( loginService )
		{
			EventAggregator.GetEvent<ApplicationExitingEvent>().Subscribe( OnShutdown );
			UrlAuthenticationUtility.Start( this );
		}

		/// <summary>
		/// This runs when ApplicationExitingEvent is published, and the argument is not used.
		/// </summary>
		public void OnShutdown( ApplicationExitingEventArgs args )
		{
			UrlAuthenticationUtility.Stop();
		}
	}
}
