using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;

// Keeps the builds fetched from the website current without ever blocking the game.
//
// The build list is requested on the first tick once the settings are there (or after a
// capped wait), at campaign start, and when the player asks for a refresh.
//
// Requests run on the thread pool. Results land in a slot that the game loop consumes
// on its next tick, and concurrent requests are shed rather than queued: one is enough.
//
// Failures go to the mod log and leave the cache as it was; the player only sees a
// message when the refresh was asked for by hand.
namespace BLCharacterImport
{
    public static class PlanSync
    {
        // Swappable fetch functions.
        public static Func<string, string, string, BuildListResult> FetchBuilds = ApiClient.FetchBuildsFrom;
        /// <summary>
        /// Both fetchers take the API base, the token and the game profile, in that order, and may
        /// throw; the request wrappers turn a throw into an Error result.
        /// </summary>
        public static Func<string, string, string, SavedWeaponListResult> FetchWeapons = ApiClient.FetchCraftWeaponsFrom;

        // Moves the work off the game thread.
        public static Action<Action> Scheduler = work =>
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ => work());
        };

        // Raised on the game thread whenever a fresh fetch replaces the cached list; UI refreshes here.
        public static event Action BuildsChanged;
        public static event Action WeaponsChanged;

        static BuildListResult _pendingBuilds;
        static SavedWeaponListResult _pendingWeapons;
        static int _buildsInFlight;
        static int _weaponsInFlight;
        static bool _buildsAskedByUser;
        static bool _weaponsAskedByUser;

        static bool _startupRequested;
        // How long the first tick keeps waiting for a settings file that may not exist yet
        // before requesting with the defaults anyway.
        const double StartupWaitSeconds = 180;
        static readonly Stopwatch _startupWait = new Stopwatch();

        static bool _campaignStartPending;

        // So a dead server does not put the same line in the log over and over.
        static string _lastBuildsError;
        static string _lastWeaponsError;
        static string _lastTickError;

        public static BuildListResult Builds { get; private set; }
        public static SavedWeaponListResult Weapons { get; private set; }

        // Called every process tick. Nothing here waits for the network.
        public static void ApplicationTick()
        {
            try
            {
                // The settings may not be written yet on the first ticks. Wait for them,
                // but no longer than the cap, before the first request.
                if (!_startupRequested)
                {
                    // The wait clock starts on the first tick, not at load, so the cap counts from
                    // when ticking begins.
                    if (!_startupWait.IsRunning) _startupWait.Start();
                    // With the cap at 180 seconds, a missing settings file delays the first
                    // request by at most three minutes of ticks.
                    if (!ImportConfig.SettingsMissing || _startupWait.Elapsed.TotalSeconds >= StartupWaitSeconds)
                    {
                        _startupRequested = true;
                        RequestBuilds(false);
                    }
                }

                // Taking the slot with an exchange means a result written by a worker between this
                // read and a later clear cannot be lost; each result is applied at most once.
                var builds = Interlocked.Exchange(ref _pendingBuilds, null);
                if (builds != null) ApplyBuilds(builds);

                var weapons = Interlocked.Exchange(ref _pendingWeapons, null);
                if (weapons != null) ApplyWeapons(weapons);

                // Campaign start waits for both an open campaign and a first successful build
                // list, so the copies are synced on the first tick where both are true, even if
                // the fetch finished before the campaign existed.
                if (_campaignStartPending
                    && Campaign.Current != null
                    && Builds != null)
                {
                    _campaignStartPending = false;
                    SyncCampaignCopies(Builds.Builds);
                }
            }
            catch (Exception ex)
            {
                // Keep exceptions out of the game's tick; log each distinct message once.
                var message = ex.Message;
                // Messages repeated every tick are logged only on change, so a steady fault writes
                // one line rather than one per frame.
                if (message != _lastTickError)
                {
                    _lastTickError = message;
                    ImportLog.Write("sync tick error: " + ex);
                }
            }
        }

        public static void OnCampaignStarted()
        {
            _campaignStartPending = true;
            RequestBuilds(false);
            RequestWeapons(false);
        }

        public static void RequestBuilds(bool askedByUser)
        {
            if (askedByUser) _buildsAskedByUser = true;
            // Only the first caller claims the flag; later calls return at once and the running
            // request serves them. The user flag set just above still makes that running request
            // announce its result.
            if (Interlocked.CompareExchange(ref _buildsInFlight, 1, 0) != 0) return;

            var apiBase = ImportConfig.ApiBase;
            var token = ImportConfig.Token;
            var profile = GameProfile.Detect();
            ImportLog.Write("sync builds: request to " + apiBase + " (profile " + profile
                + ", key from " + ImportConfig.KeySource + ", settings " + ImportConfig.SettingsState + ")");

            Scheduler(() =>
            {
                BuildListResult result;
                try { result = FetchBuilds(apiBase, token, profile); }
                catch (Exception ex) { result = new BuildListResult { Error = "Sync failed: " + ex.Message }; }

                // The result is published before the in-flight flag is cleared, so a request
                // started right after the clear can only overwrite the slot with a newer result.
                Interlocked.Exchange(ref _pendingBuilds, result);
                Interlocked.Exchange(ref _buildsInFlight, 0);
            });
        }

        public static void RequestWeapons(bool askedByUser)
        {
            if (askedByUser) _weaponsAskedByUser = true;
            if (Interlocked.CompareExchange(ref _weaponsInFlight, 1, 0) != 0) return;

            var apiBase = ImportConfig.ApiBase;
            var token = ImportConfig.Token;
            var profile = GameProfile.Detect();

            Scheduler(() =>
            {
                SavedWeaponListResult result;
                try { result = FetchWeapons(apiBase, token, profile); }
                catch (Exception ex) { result = new SavedWeaponListResult { Error = "Sync failed: " + ex.Message }; }

                Interlocked.Exchange(ref _pendingWeapons, result);
                Interlocked.Exchange(ref _weaponsInFlight, 0);
            });
        }

        // ----- applying on the game thread -----

        static void ApplyBuilds(BuildListResult result)
        {
            // The flag is read and cleared on the game thread; a manual request made while a fetch
            // is running is answered by that fetch's result.
            var userAsked = _buildsAskedByUser;
            _buildsAskedByUser = false;

            if (result.Error != null)
            {
                if (result.Error != _lastBuildsError)
                {
                    _lastBuildsError = result.Error;
                    ImportLog.Write("sync builds: " + result.Error);
                }
                if (userAsked) Message("could not refresh plans: " + result.Error);
                return;
            }
            // Clearing the last error lets the same failure be logged again after a success in
            // between.
            _lastBuildsError = null;
            // On error the previous list stays in place, so the UI keeps showing the last good
            // builds.
            Builds = result;
            ImportLog.Write("sync builds: ok, " + result.Builds.Count + " builds");

            // When no campaign is open this returns at once, and the start-of-campaign path in the
            // tick syncs the copies later.
            SyncCampaignCopies(result.Builds);

            if (userAsked) Message("plans refreshed (" + result.Builds.Count + ").");
            BuildsChanged?.Invoke();
        }

        static void ApplyWeapons(SavedWeaponListResult result)
        {
            var userAsked = _weaponsAskedByUser;
            _weaponsAskedByUser = false;

            if (result.Error != null)
            {
                if (result.Error != _lastWeaponsError)
                {
                    _lastWeaponsError = result.Error;
                    ImportLog.Write("sync weapons: " + result.Error);
                }
                if (userAsked) Message("could not refresh weapons: " + result.Error);
                return;
            }
            // As with builds, a failed weapons fetch leaves the earlier list cached.
            _lastWeaponsError = null;
            Weapons = result;

            if (userAsked) Message("weapons refreshed (" + result.Weapons.Count + ").");
            WeaponsChanged?.Invoke();
        }

        // Pushes refreshed plans into the open campaign and tells the player which ones changed.
        static void SyncCampaignCopies(List<CharacterBuildDto> builds)
        {
            // Without an open campaign there are no campaign copies to refresh.
            if (Campaign.Current == null) return;

            var updated = PlanStore.RefreshFromBuilds(builds);
            // Plans are reapplied and announced only when at least one actually changed.
            if (updated.Count == 0) return;

            PlanStore.ApplyAllAccessible();

            foreach (var name in updated)
                Message("plan \"" + name + "\" updated from the website.");
        }

        static void Message(string text)
        {
            InformationManager.DisplayMessage(new InformationMessage("BannerlordDB: " + text));
        }
    }
}
