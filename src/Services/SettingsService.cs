/*
 * Keeps an in-memory set of bad file paths behind a reader-writer lock, and reads or updates the
 * account plan's download location through the Avail web API. The path methods can be called from
 * several threads: lookups share the read lock, while add and remove check under an upgradeable
 * read lock. They upgrade to the write lock only when the set must change. The plan methods log
 * failures and return an empty string or null instead of throwing.
 */
namespace Hydrogen.Net.Services
{
    using AVAIL.Infrastructure;
    using AVAIL.Infrastructure.Events;
    using AVAIL.Infrastructure.Interfaces;
    using Avail.Plugin;
    using Avail.WebAPI.SDK.Clients;
    using Avail.WebAPI.SDK.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Core.Utilities;
    using System.Threading.Tasks;

    #region Other Code

    internal class SettingsService : AServiceBase, ISettingsService
    {
        #region Members

        private readonly ReaderWriterLockSlim _pathLocker;
        private readonly HashSet<string> _badPaths;

        #endregion Members

        #region Constructors

        public SettingsService(ILoginService loginService)
            : base(loginService)
        {
            _pathLocker = new ReaderWriterLockSlim();
            _badPaths = new HashSet<string>();
        }
        #endregion Constructors
        #region Methods

        public void AddBadPath(string path)
        {
            // Only one thread can hold the upgradeable lock at a time, so this check-and-add
            // cannot interleave with another add or removal. When the path is already present, no
            // write lock is taken.
            _pathLocker.EnterUpgradeableReadLock();
            try
            {
                if (!_badPaths.Contains(path))
                {
                    _pathLocker.EnterWriteLock();
                    try
                    {
                        _badPaths.Add(path);
                    }
                    finally
                    {
                        _pathLocker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                _pathLocker.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Any number of threads can read at once; a reader waits only while an add or removal
        /// holds the write lock.
        /// </summary>
        public bool IsBadPath(string path)
        {
            var isBadPath = false;
            _pathLocker.EnterReadLock();
            try
            {
                isBadPath = _badPaths.Contains(path);
            }
            finally
            {
                _pathLocker.ExitReadLock();
            }

            return isBadPath;
        }

        /// <summary>
        /// Called by the scan service when content is found at a path; removing an absent path
        /// takes no write lock.
        /// </summary>
        public void MarkPathAsGood(string path)
        {
            _pathLocker.EnterUpgradeableReadLock();
            try
            {
                if (_badPaths.Contains(path))
                {
                    _pathLocker.EnterWriteLock();
                    try
                    {
                        _badPaths.Remove(path);
                    }
                    finally
                    {
                        _pathLocker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                _pathLocker.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns an empty string when no plan exists or any call fails. Reading AccountId.Value
        /// when there is no account id throws InvalidOperationException, which the general catch
        /// logs.
        /// </summary>
        public async Task<string> GetPlanDownloadLocationAsync(CancellationToken ct = default(CancellationToken))
        {
            var downloadLocation = string.Empty;
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);

                var plan = await client.Plans.GetPlanAsync(ApplicationContext.LocalCredentials.AccountId.Value, ct);
                if (plan != null)
                {
                    downloadLocation = plan.DownloadLocation;
                }
            }
            catch (AvailWebException awex)
            {
                LogAvailWebException(awex);
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
            return downloadLocation;
        }

        /// <summary>
        /// Fetches the plan and saves it with only DownloadLocation changed, so every other field
        /// is sent back as fetched. Nothing is saved when no plan exists.
        /// </summary>
        public async Task<IPlan> SavePlanDownloadLocationAsync(string downloadLocation, CancellationToken ct = default(CancellationToken))
        {
            IPlan plan = null;

            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);
                plan = await client.Plans.GetPlanAsync(ApplicationContext.LocalCredentials.AccountId.Value, ct);

                if (plan != null)
                {
                    plan.DownloadLocation = downloadLocation;
                    plan = await client.Plans.SavePlanAsync(plan);
                }
            }
            catch (AvailWebException awex)
            {
                LogAvailWebException(awex);
                plan = null;
            }
            catch (Exception e)
            {
                LOG.Error(e);
                plan = null;
            }
            // Null when the plan did not exist or either call failed.
            return plan;
        }

        #endregion Methods
    }

    #endregion Other Code
}
