/*
 * Tracks in memory which synchronization sequences are running for each object, and saves each new
 * sequence through the Avail synchronization client. It publishes an end event once an object has
 * no running sequence, and another once no object does. Init, called from the constructor,
 * subscribes to authentication status change and refresh events; each of these creates the client
 * and hooks its OnJobFinished event. Remote job notifications and CompleteSequence both go through
 * SynchronizationClient_OnJobFinished, which removes the sequence and decides which end events to
 * publish. The active-sequence map is guarded by a static lock shared by every instance.
 */
namespace Hydrogen.Net.Services
{
    using AVAIL.Infrastructure;
    using AVAIL.Infrastructure.Events;
    using AVAIL.Infrastructure.Interfaces;
    using Avail.WebAPI.SDK.Clients;
    using Avail.WebAPI.SDK.Exceptions;
    using Hydrogen.Net.Core.Events;
    using Hydrogen.Net.Core.Models;
    using Hydrogen.Net.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class SynchronizationService : AServiceBase, ISynchronizationService
    {
        #region Fields

        /// <summary>
        /// Null until the first authentication event. A BeginSequence call before then fails inside
        /// its task with NullReferenceException, which is logged, and the sequence stays tracked.
        /// </summary>
        private SynchronizationClient mSynchronizationClient;
        /// <summary>
        /// Maps an object id to its active sequences, keyed by sequence id. Inner maps are emptied
        /// but never removed, so the emptiness checks look at counts rather than keys.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<Guid, ISynchronizationSequence>> mActiveSequences;
        private static readonly object mLocker = new Object();

        #endregion

        #region Properties

        public SynchronizationClient SynchronizationClient
        {
            get
            {
                return mSynchronizationClient;
            }
        }

        #endregion

        #region Constructors
        public SynchronizationService(ILoginService loginService)
            : base(loginService)
        {
            mActiveSequences = new Dictionary<Guid, Dictionary<Guid, ISynchronizationSequence>>();

            Init();
        }
        #endregion Constructors

        #region Methods

        public void OnAuthenticationStatusChange(AuthenticationStatusChangeEventArgs arg)
        {
            try
            {
                // Each event builds a new client from the current credentials and attaches the
                // finish handler to it.
                var client = new AvailClient(AuthenticationService,
                                             ApplicationContext.LocalCredentials.ClaimsIdentity, false);

                mSynchronizationClient = client.Synchronizations;
                SynchronizationClient.OnJobFinished += SynchronizationClient_OnJobFinished;
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
        }

        public void OnAuthenticationStatusRefreshEvent()
        {
            try
            {
                var client = new AvailClient(AuthenticationService,
                                             ApplicationContext.LocalCredentials.ClaimsIdentity, false);

                mSynchronizationClient = client.Synchronizations;
                SynchronizationClient.OnJobFinished += SynchronizationClient_OnJobFinished;
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
        }

        public void OnShutdown()
        {
        }

        public void Init()
        {
            EventAggregator.GetEvent<AuthenticationStatusChangeEvent>().Subscribe(OnAuthenticationStatusChange);
            EventAggregator.GetEvent<AuthenticationStatusRefreshEvent>().Subscribe(OnAuthenticationStatusRefreshEvent);
        }

        /// <summary>
        /// The sequence is tracked before the save, so it counts as active even when the save fails
        /// or the server already has it. The AvailUserId cast sits outside the try and throws
        /// InvalidOperationException when the credentials carry no user id.
        /// </summary>
        public void BeginSequence(Guid sequenceId, Guid objectId, Type objectType, CancellationToken ct = new CancellationToken())
        {
            var seqJob = new SynchronizationSequence
            {
                AvailUserId = (Guid)ApplicationContext.LocalCredentials.AvailUserId,
                SequenceId = sequenceId,
                ObjectId = objectId,
                ObjectType = objectType.FullName + ", " + objectType.Assembly.GetName().Name
            };

            TrackSyncSequence(seqJob);

            try
            {
                // Run on the thread pool and wait there so the async save is completed
                // synchronously without capturing the caller's synchronization context; the ct
                // argument is never used. GetResult throws the save's own exception, unwrapped.
                var task = Task.Run(() =>
                {
                    return SynchronizationClient.SaveAsync(seqJob);
                });
                task.GetAwaiter().GetResult();
            }
            catch (AggregateException e)
            {
                LOG.Error(e);
            }
            catch (AvailWebException)
            {
                //Existing sequence with this sequence id found in database. Silently ignore and return this object
            }
            catch (Exception e)
            {
                LOG.Error("Error while Generating EndOfSequence", e);
            }
        }

        public void CompleteSequence(Guid sequenceId, Guid objectId, Type objectType)
        {
            // Uses the local user id; the cast throws InvalidOperationException, uncaught here,
            // when none is set.
            CompleteSequence(sequenceId, objectId, objectType, (Guid) ApplicationContext.LocalCredentials.AvailUserId);
        }

        /// <summary>
        /// Only ObjectId and SequenceId are used to find the tracked sequence, so they must match
        /// the values given to BeginSequence. The other fields only travel with the published end
        /// event.
        /// </summary>
        public void CompleteSequence(Guid sequenceId, Guid objectId, Type objectType, Guid availUserId)
        {
            var syncSequence = new SynchronizationSequence
                {
                    AvailUserId = availUserId,
                    SequenceId = sequenceId,
                    ObjectId = objectId,
                    ObjectType = objectType.FullName + ", " + objectType.Assembly.GetName().Name
                };

            try
            {
                // Takes the same path as a remote job-finished notification; that handler catches
                // and logs its own exceptions.
                SynchronizationClient_OnJobFinished(syncSequence);
            }
            catch (AvailWebException awex)
            {
                LogAvailWebException(awex);
            }
            catch (Exception e)
            {
                LOG.Error("Error while Completing EndOfSequence", e);
            }
        }

        /// <summary>
        /// Returns a new list of all tracked sequences and publishes ObjectBeginSynchronizingEvent
        /// for each one. On failure it returns an empty list.
        /// </summary>
        public IList<ISynchronizationSequence> GetActiveSequences()
        {
            IList<ISynchronizationSequence> activeSeqs = new List<ISynchronizationSequence>();
            try
            {
                // Iterated under mLocker, so a concurrent begin or finish waits for the listing.
                lock (mLocker)
                {
                    foreach (var objectId in mActiveSequences.Keys)
                    {
                        foreach (var kvp in mActiveSequences[objectId])
                        {
                            // Re-announces each active sequence as beginning and returns it.
                            activeSeqs.Add(kvp.Value);
                            EventAggregator.GetEvent<ObjectBeginSynchronizingEvent>().Publish(kvp.Value);
                        }
                    }
                }
                return activeSeqs;
            }
            catch (AvailWebException awex)
            {
                LogAvailWebException(awex);

                //Still need to send the all stop message to those waiting for shutdown
                EventAggregator.GetEvent<AllEndSynchronizingEvent>().Publish();
                return new List<ISynchronizationSequence>();
            }
            catch (Exception e)
            {
                LOG.Error("Error on retrieval of Active sequences. - ERROR", e);
                return new List<ISynchronizationSequence>();
            }
        }

        #endregion Methods

        #region Private Methods

        private void TrackSyncSequence(ISynchronizationSequence sequence)
        {
            lock (mLocker)
            {
                LOG.Debug(string.Format("Tracking sync sequence for object '{0}' with sequence ID '{1}' ", sequence.ObjectId, sequence.SequenceId));

                if (mActiveSequences.ContainsKey(sequence.ObjectId))
                {
                    // Beginning a sequence already tracked for the object tracks it once.
                    mActiveSequences[sequence.ObjectId][sequence.SequenceId] = sequence;
                }
                else
                {
                    LOG.Debug(string.Format("No previous sync sequences had been tracked for object '{0}'", sequence.ObjectId));
                    var activeSeq = new Dictionary<Guid, ISynchronizationSequence> { { sequence.SequenceId, sequence } };
                    mActiveSequences.Add(sequence.ObjectId, activeSeq);
                }
            }
        }

        private void CleanupSyncSequence(ISynchronizationSequence sequence)
        {
            lock (mLocker)
            {
                if (mActiveSequences.ContainsKey(sequence.ObjectId) &&
                    mActiveSequences[sequence.ObjectId].ContainsKey(sequence.SequenceId))
                {
                    mActiveSequences[sequence.ObjectId].Remove(sequence.SequenceId);
                }
            }
        }

        /// <summary>
        /// Example: object X tracks s1 and s2. Finishing s1 publishes nothing; finishing s2
        /// publishes ObjectEndSynchronizingEvent for X, and also AllEndSynchronizingEvent if no
        /// other object has a sequence left. A sequence that was never tracked still runs both
        /// checks, so it can publish the end events too. Each check takes the lock separately.
        /// </summary>
        private void SynchronizationClient_OnJobFinished(ISynchronizationSequence syncSequence)
        {
            try
            {
                LOG.Debug(string.Format("Sync complete notification received for object '{0}' with seq ID '{1}'", syncSequence.ObjectId, syncSequence.SequenceId));
                CleanupSyncSequence(syncSequence);

                if (!ThereAreSyncSequences(syncSequence.ObjectId))
                {
                    EventAggregator.GetEvent<ObjectEndSynchronizingEvent>().Publish(syncSequence);
                }

                if (ThereAreNoSyncSequences())
                {
                    EventAggregator.GetEvent<AllEndSynchronizingEvent>().Publish();
                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
            }

            return;
        }

        /// <summary>
        /// True when the map is empty or every inner map is empty.
        /// </summary>
        private bool ThereAreNoSyncSequences()
        {
            var ret = true;
            lock (mLocker)
            {
                foreach (var active in mActiveSequences)
                {
                    if (active.Value.Count() > 0)
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// False both for an unknown object and for one whose inner map has been emptied.
        /// </summary>
        private bool ThereAreSyncSequences(Guid objectId)
        {
            var ret = false;
            lock (mLocker)
            {
                ret = mActiveSequences.ContainsKey(objectId) && mActiveSequences[objectId].Count() > 0;
            }
            return ret;
        }

        #endregion

    }
}
