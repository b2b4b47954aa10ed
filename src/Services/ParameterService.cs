/*
 * Reads, saves and deletes channel and content parameters through the AVAIL web client. Each
 * method builds a new client from the authentication service and the local claims identity. Each
 * catches only AvailWebException and logs it; reads then return an empty list and writes just
 * return, so callers see no failure. Exceptions of other types are not caught and still propagate.
 */
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Interface;
using Hydrogen.Net.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Hydrogen.Net.Services
{
	public class ParameterService : AServiceBase, IParameterService
	{
		public ParameterService(ILoginService loginService) : base(loginService) { }

		public async Task SaveAsync( IChannel channel, IParameter parameter, IParameter originalParameter, CancellationToken ct = default( CancellationToken ) )
		{
			try
			{
				var api = new AvailClient( AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity );
				await api.Content.UpdateParametersAsync( channel, new UpdateParameterDTO( originalParameter, parameter ), ct );
			}
			catch( AvailWebException ex )
			{
				LogAvailWebException( ex );
			}
		}

		public async Task DeleteAsync( IChannel channel, IParameter parameter, CancellationToken ct = default( CancellationToken ) )
		{
			try
			{
				var api = new AvailClient( AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity );
				await api.Channels.DeleteParameterForAllContentInChannelAsync( channel, parameter, ct );
			}
			catch( AvailWebException exception )
			{
				LogAvailWebException( exception );
			}
		}

		public async Task<IList<IChannelParameter>> GetParametersAsync( IChannel channel, CancellationToken ct = default( CancellationToken ) )
		{
			var ret = new List<IChannelParameter>();

			try
			{
				var api = new AvailClient( AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity );
				var parametersList = await api.Channels.GetParametersAsync( channel, false, ct );
				// The result is copied into a new list, and Cast throws if an element does not
				// implement IChannelParameter; that exception is not caught here.
				ret = new List<IChannelParameter>( parametersList.Cast<IChannelParameter>() );
			}
			catch( AvailWebException exception )
			{
				// A NoContent status is treated as an empty result rather than an error, so it is
				// not logged; every other status is logged.
				if( exception.StatusCode != HttpStatusCode.NoContent )
				{
					LogAvailWebException( exception );
				}

				// Resetting here means the caller gets an empty list, never null, whenever an
				// AvailWebException is caught.
				ret = new List<IChannelParameter>();
			}

			return ret;
		}

		public async Task<IList<IParameter>> GetParametersAsync( IChannel channel, Guid contentId, CancellationToken ct = default( CancellationToken ) )
		{
			IList<IParameter> ret = new List<IParameter>();

			try
			{
				var api = new AvailClient( AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity );
				var parameterList = await api.Channels.GetParametersAsync( channel, contentId, ct );
				ret = new List<IParameter>( parameterList.Cast<IParameter>() );
				foreach( var p in ret )
				{
					// Only a parameter whose key is exactly "Location" (case-sensitive) and whose
					// value is non-null is rewritten in place. Environment references in it are
					// expanded, so "%TEMP%\cache" becomes the current temp path followed by
					// "\cache".
					if( p.Key == "Location" && p.Value != null )
					{
						p.Value = Environment.ExpandEnvironmentVariables( p.Value );
					}
				}
			}
			catch( AvailWebException exception )
			{
				LogAvailWebException( exception );
			}

			return ret;
		}



		public async Task<IList<IChannelParameter>> GetParametersWithKeyRestrictionAsync( IChannel channel, CancellationToken ct = default( CancellationToken ) )
		{
			IList<IChannelParameter> ret = new List<IChannelParameter>();

			try
			{
				var api = new AvailClient( AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity );
				// This is the same call as the channel-only overload except that true is passed.
				// Here a NoContent status is logged like any other error.
				var parameterList = await api.Channels.GetParametersAsync( channel, true, ct);
				ret = new List<IChannelParameter>( parameterList.Cast<IChannelParameter>() );
			}
			catch( AvailWebException exception )
			{
				LogAvailWebException( exception );
			}

			return ret;
		}
	}
}
