// Stand-in for the content server's client library (Avail.WebAPI.SDK): accounts' plans, flag
// configurations and the application configuration, from the server stand-in's store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;

namespace Avail.WebAPI.SDK.Clients
{
    public class PlansClient : ClientBase
    {
        internal PlansClient(AvailClient client) : base(client, "Plans")
        {
        }

        /// <summary>
        /// The flags users of the account may set (those of the account and those of every account).
        /// </summary>
        public Task<IEnumerable<FlagConfiguration>> GetFlagConfigurationsAsync(Guid accountId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                RequireOwnAccount(d, user, accountId);
                return (IEnumerable<FlagConfiguration>)d.FlagConfigurations
                    .Where(f => !f.AccountId.HasValue || f.AccountId.Value == accountId)
                    .Select(f => Map.Copy(f))
                    .ToList();
            }, ct);
        }

        public Task<IPlan> GetPlanAsync(Guid accountId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                RequireOwnAccount(d, user, accountId);
                return (IPlan)Map.Copy(PlanOf(d, accountId));
            }, ct);
        }

        /// <summary>
        /// Saves what a user may change of the plan of the user's account: its download location.
        /// </summary>
        public Task<IPlan> SavePlanAsync(IPlan plan, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (plan == null)
                {
                    throw ServerErrors.BadRequest("No plan given.");
                }

                var accountId = (plan as Plan)?.AccountId ?? user.AccountId ?? Guid.Empty;
                RequireOwnAccount(d, user, accountId);
                var stored = d.Plans.FirstOrDefault(p => p.AccountId == accountId);
                if (stored == null)
                {
                    stored = new Plan { AccountId = accountId };
                    d.Plans.Add(stored);
                }

                stored.DownloadLocation = plan.DownloadLocation;
                return (IPlan)Map.Copy(stored);
            }, ct);
        }

        /// <summary>
        /// The account's plan; an account whose plan the data does not give has the unpaid default.
        /// </summary>
        internal static Plan PlanOf(ServerData data, Guid accountId)
        {
            return data.Plans.FirstOrDefault(p => p.AccountId == accountId) ?? new Plan { AccountId = accountId };
        }

        private static void RequireOwnAccount(ServerData data, UserRecord user, Guid accountId)
        {
            if (!data.Accounts.Any(a => a.Id == accountId) && !data.Users.Any(u => u.AccountId == accountId))
            {
                throw ServerErrors.NotFound("Account " + accountId);
            }

            if (user.AccountId != accountId)
            {
                throw ServerErrors.Forbidden("The user does not belong to account " + accountId + ".");
            }
        }
    }

    public class ApplicationConfigurationClient : ClientBase
    {
        internal ApplicationConfigurationClient(AvailClient client) : base(client, "ApplicationConfiguration")
        {
        }

        public Task<ApplicationConfiguration> GetApplicationConfigurationAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => Map.Copy(d.ApplicationConfiguration) ?? new ApplicationConfiguration(), ct);
        }
    }
}
