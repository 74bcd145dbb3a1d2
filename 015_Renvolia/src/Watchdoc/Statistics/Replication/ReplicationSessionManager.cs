/*
 * Keeps replication sessions in memory under generated GUID string ids, together with each id's
 * last-use instant taken from Clock. Creating or fetching a session refreshes that instant, and
 * RemoveAndDisposeSessionsOlderThan evicts sessions idle past a given duration. Except in Dispose,
 * both dictionaries are read and changed under m_lock, while sessions are disposed outside it.
 * Dispose swaps m_states to null, which EnsureNotDisposed treats as the disposed marker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using NodaTime;
using System.Linq;

namespace Renvolia.Watchdoc.Statistics.Replication
{
    /// <summary>Gestionnnaire de session de r√©plication</summary>
    public class ReplicationSessionManager : IDisposable
    {
        /// <summary>Etat de chaque session</summary>
        /// <remarks>Tableau d'id => session state</remarks>
        private Dictionary<string, SessionState> m_states;
        /// <summary>
        /// Guards both dictionaries together so an id is added to and removed from them in step.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>Cache des derni√®res dates d'utilisation</summary>
        private readonly Dictionary<string, Instant> m_lastUsages;
        /// <summary>Horloge qui sera utilis√© pour les dates d'utilisation</summary>
        public IClock Clock { get; }

        private static readonly SiouxSink Sioux = new SiouxSink("DATA", nameof(ReplicationSessionManager));

        public ReplicationSessionManager(IClock clock = null)
        {
            m_states = new Dictionary<string, SessionState>();
            m_lastUsages = new Dictionary<string, Instant>();
            // A null clock falls back to the system clock.
            Clock = clock ?? SystemClock.Instance;
        }



        public (SessionState Session, string Id) CreateSessionState()
        {
            EnsureNotDisposed();

            string id = Guid.NewGuid().ToString();
            var state = new SessionState();
            lock(m_lock)
            {
                // Regenerates the id while it is already taken, so an existing session is never
                // overwritten.
                while (m_states.TryGetValue(id, out var _))
                {
                    id = Guid.NewGuid().ToString();
                }
                state.Id = id;
                m_states[id] = state;
                // Stamping the creation time keeps a new session from looking stale to the expiry
                // sweep.
                m_lastUsages[id] = Clock.GetCurrentInstant();
            }

            if(Sioux.IsInfo)
                Sioux.Info($"New SessionState created for id={id}");

            return (state, id);
        }



        public SessionState GetSessionState(string id)
        {
            Contract.NotNull(id, nameof(id));
            EnsureNotDisposed();

            SessionState state;
            lock (m_lock)
            {
                // Only a found session has its last-use time refreshed; an unknown id leaves both
                // dictionaries unchanged and returns null instead of throwing.
                if (m_states.TryGetValue(id, out state))
                    m_lastUsages[id] = Clock.GetCurrentInstant();
            }

            if (state == null)
            {
                if(Sioux.IsWarning)
                    Sioux.Warning($"GetSessionState called with id={id} but no session found, returning null");
                return null;
            }

            return state;
        }



        public List<SessionState> GetAllSessions()
        {
            EnsureNotDisposed();
            lock(m_lock)
            {
                // Returns a copy so callers can enumerate without holding the lock.
                return m_states.Values.ToList();
            }
        }



        public void RemoveAndDisposeSession(string id)
        {
            Contract.NotNull(id, nameof(id));
            EnsureNotDisposed();

            SessionState state = null;
            lock (m_lock)
            {
                if (m_states.TryGetValue(id, out state))
                {
                    m_states.Remove(id);
                }
                // The usage entry is removed even when no state exists for the id.
                m_lastUsages.Remove(id);
            }

            if(state == null)
            {
                if(Sioux.IsWarning)
                    Sioux.Warning($"Remove session called with id={id} but state not found, doing nothing...");
                return;
            }

            // Disposed outside the lock, so a slow rollback does not block other session calls.
            state.Dispose();
        }



        /// <summary>
        /// Works in two locked phases: collect ids whose last use is before now minus duration,
        /// then recheck and remove. With now at minute 100 and a 30-minute duration the cutoff is
        /// minute 70, so a session last used at minute 60 is removed and one used at 80 is kept.
        /// </summary>
        public void RemoveAndDisposeSessionsOlderThan(Duration duration)
        {
            var now = Clock.GetCurrentInstant();
            var olderThan = now - duration;
            var toRemove = new List<(string id, Instant last)>();
            lock (m_lock)
            {
                foreach (var i in m_lastUsages)
                    if (i.Value < olderThan)
                        toRemove.Add((i.Key, i.Value));
            }

            if (toRemove.Count == 0)
                return;

            var states = new List<SessionState>();
            lock (m_lock)
            {
                foreach (var (id, last) in toRemove)
                {
                    // A session touched between the two locks has a new timestamp and is spared;
                    // an id already gone from m_lastUsages passes through and its removal is
                    // harmless.
                    if (m_lastUsages.TryGetValue(id, out var current) && current != last)
                        continue;
                    if(Sioux.IsInfo)
                        Sioux.Info($"Removing state for id={id} last used={last}");
                    if(m_states.TryGetValue(id, out var state))
                    {
                        m_states.Remove(id);
                        states.Add(state);
                    }
                    m_lastUsages.Remove(id);
                }
            }

            foreach (var state in states)
                state.Dispose();
        }

        private void EnsureNotDisposed()
        {
            if(m_states != null)
                return;
            if(Sioux.IsWarning)
                Sioux.Warning("Trying to access replication session manager while it is disposed...");
            throw new ObjectDisposedException(nameof(ReplicationSessionManager), "Trying to access replication session manager while it is disposed...");
        }

        public void Dispose()
        {
            // Exchange lets only one caller obtain the dictionary, so each session is disposed
            // once and later calls return at once.
            var states = Interlocked.Exchange(ref m_states, null);
            if (states == null)
                return;
            foreach (var kvp in states)
            {
                kvp.Value.Dispose();
            }
        }
    }
}
