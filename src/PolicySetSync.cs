/*
 * Fetches the saved policy sets off the game thread and hands the result to the game loop through
 * a single slot. Request starts at most one fetch at a time, using _inFlight as a gate. The worker
 * drops its result into _pending. ApplicationTick swaps that slot empty on the game thread, tells
 * the player only when the refresh was asked for by hand, logs each new error once, then publishes
 * the result in Sets and raises SetsChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TaleWorlds.Library;

// Fetches the saved policy sets in the background, the same fire-and-forget shape as PlanSync.
//
// The list is cached so the UI never blocks on a network call.
namespace BLCharacterImport
{
    public sealed class PolicySetDto
    {
        public int Id;
        public string Name = "";
        public string Profile = "";
        public List<string> Policies = new List<string>();
    }

    public sealed class PolicySetListResult
    {
        public List<PolicySetDto> Sets = new List<PolicySetDto>();
        public string Error;
    }

    public static class PolicySetSync
    {
        public static PolicySetListResult Sets { get; private set; }
        public static event Action SetsChanged;

        /// <summary>
        /// Hand-off slot: the worker writes it and the tick swaps it back to null. A second result
        /// that arrives before a tick would overwrite one not yet consumed.
        /// </summary>
        static PolicySetListResult _pending;
        /// <summary>
        /// 0 means idle and 1 means a fetch is running; it is only changed through Interlocked.
        /// </summary>
        static int _inFlight;
        static string _lastError;
        /// <summary>
        /// A manual ask made while a fetch is already running is not lost: the running fetch's
        /// result is then announced.
        /// </summary>
        static bool _userAsked;

        public static Func<string, string, string, PolicySetListResult> Fetch = ApiClient.FetchPolicySetsFrom;
        public static Action<Action> Scheduler = work =>
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ => work());
        };

        public static void Request(bool askedByUser = false)
        {
            if (askedByUser) _userAsked = true;
            // A second request returns here instead of queueing; the _userAsked flag was already
            // set above.
            if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return;

            // Settings and profile are read on the caller's thread before scheduling, so the
            // worker only touches these copies.
            var apiBase = ImportConfig.ApiBase;
            var token = ImportConfig.Token;
            var profile = GameProfile.Detect();

            Scheduler(() =>
            {
                PolicySetListResult result;
                try { result = Fetch(apiBase, token, profile); }
                catch (Exception ex) { result = new PolicySetListResult { Error = "Sync failed: " + ex.Message }; }

                // The result is stored before the gate reopens, so a request that starts as soon
                // as _inFlight is 0 finds the earlier result already in the slot.
                Interlocked.Exchange(ref _pending, result);
                Interlocked.Exchange(ref _inFlight, 0);
            });
        }

        public static void ApplicationTick()
        {
            try
            {
                var result = Interlocked.Exchange(ref _pending, null);
                if (result == null) return;

                var announce = _userAsked;
                _userAsked = false;
                if (announce)
                {
                    Message(result.Error != null
                        ? "could not refresh policy sets: " + result.Error
                        : "policy sets refreshed (" + result.Sets.Count + ").");
                }

                if (result.Error != null)
                {
                    // Only a message that differs from the last one is logged; a success resets
                    // this, so the same error after a recovery is logged again.
                    if (result.Error != _lastError)
                    {
                        _lastError = result.Error;
                        ImportLog.Write("policy sets: " + result.Error);
                    }
                }
                else
                {
                    _lastError = null;
                }

                // Sets is replaced even by an error result; the one built in the catch above has
                // an empty Sets list, so readers see no sets together with the Error text.
                Sets = result;
                SetsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ImportLog.Write("policy sets tick error: " + ex);
            }
        }

        static void Message(string text)
        {
            InformationManager.DisplayMessage(new InformationMessage("BannerlordDB: " + text));
        }
    }
}
