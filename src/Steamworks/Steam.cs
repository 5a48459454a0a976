/*
 * Wraps the Steamworks API in static helpers that check whether initialization succeeded, and fall
 * back to zeros, shell-opened URLs, early returns or exceptions when it did not. Init sets
 * IsInitialized and must run before the other calls do real work. RunCallbacks must then be pumped
 * for registered callbacks and awaited tasks to fire. Callback handles are kept in s_callbacks,
 * keyed by the caller's delegate so they can later be disposed, and pending call results sit in
 * s_callResults until they complete. UntilCallback and GetAsyncResult turn Steam callbacks and API
 * calls into Tasks.
 */
using System.Diagnostics;
using Halfling;
using Halfling.Timing;
using Steamworks;

namespace Garvetix.Steamworks
{
    static class Steam
    {
        public static readonly AppId_t AppID = new AppId_t(799600);
        /// <summary>
        /// Keyed by the caller's delegate, so the same delegate can be registered only once
        /// (Dictionary.Add throws on a duplicate), and unregistering needs that exact delegate
        /// instance.
        /// </summary>
        private static readonly Dictionary<object, object> s_callbacks = new Dictionary<object, object>();
        /// <summary>
        /// Holds each CallResult until its completion handler runs, keeping the handle referenced
        /// while the call is pending.
        /// </summary>
        private static readonly HashSet<object> s_callResults = new HashSet<object>();

        public static bool IsInitialized { get; private set; } = false;
        public static bool IsSteamDeck => IsInitialized && SteamUtils.IsSteamRunningOnSteamDeck();
        /// <summary>
        /// True when either spelling of the flag appears on the command line; RestartAppIfNecessary
        /// and Init then do nothing, so IsInitialized stays false.
        /// </summary>
        public static bool IsSteamDisabled => Environment.GetCommandLineArgs().Contains("--nosteam")
            || Environment.GetCommandLineArgs().Contains("--no-steam");



        /// <summary>
        /// Calls to this and the other Conditional methods here are dropped unless the STEAM symbol
        /// is defined where the call is made.
        /// </summary>
        [Conditional("STEAM")]
        public static void RestartAppIfNecessary ()
        {
            if (IsSteamDisabled)
                return;
            // When Steam reports that the app must be relaunched through the client, the current
            // process is killed at once.
            if (SteamAPI.RestartAppIfNecessary(AppID))
                Process.GetCurrentProcess().Kill();
        }


        [Conditional("STEAM")]
        public static void Init ()
        {
            if (IsSteamDisabled)
                return;
            if (SteamAPI.Init())
            {
                IsInitialized = true;
                // Registered only after IsInitialized is set, because RegisterGameOverlayActivated
                // returns early otherwise; opening or closing the overlay clears all input state.
                RegisterGameOverlayActivated(_ => Halfling.App.Input.ClearAllInputs());
            }
        }


        [Conditional("STEAM")]
        public static void RunCallbacks ()
        {
            // Dispatches queued callbacks and call results, so tasks from UntilCallback and
            // GetAsyncResult can only complete from here.
            if (IsInitialized)
                SteamAPI.RunCallbacks();
        }


        [Conditional("STEAM")]
        public static void Shutdown ()
        {
            if (IsInitialized)
                SteamAPI.Shutdown();
        }


        public static void GetCloudQuota (out ulong totalBytes, out ulong availableBytes)
        {
            // Without Steam, both quotas are reported as 0.
            if (IsInitialized)
                SteamRemoteStorage.GetQuota(out totalBytes, out availableBytes);
            else
            {
                totalBytes = 0ul;
                availableBytes = 0ul;
            }
        }


        /// <summary>
        /// Counts subscribed items whose state lacks the Installed flag; returns 0 without Steam or
        /// with no subscriptions.
        /// </summary>
        public static int CountInProgressDownloads ()
        {
            if (!IsInitialized)
                return 0;


            var subscribedItemsCount = SteamUGC.GetNumSubscribedItems();
            int inProgress = 0;
            if (subscribedItemsCount > 0)
            {
                var subscribedItems = new PublishedFileId_t[subscribedItemsCount];
                // The count actually written replaces the earlier count, so the loop reads only
                // filled entries.
                subscribedItemsCount = SteamUGC.GetSubscribedItems(subscribedItems, (uint)subscribedItems.Length);
                for (int i = 0; i < subscribedItemsCount; i++)
                {
                    var id = subscribedItems[i];
                    var itemState = SteamUGC.GetItemState(id);
                    // An item whose state has Subscribed and Downloading but not Installed is
                    // counted; one with Installed is skipped whatever other flags it has.
                    if ((itemState & (uint)EItemState.k_EItemStateInstalled) == 0)
                        ++inProgress;
                }
            }
            return inProgress;
        }


        /// <summary>
        /// overlayOpened is true only when the in-game overlay showed the store; otherwise the
        /// shell opens the store through Steam's own URL scheme when Steam runs, or the web store
        /// page when it does not.
        /// </summary>
        public static void OpenStorePage (out bool overlayOpened)
        {
            if (IsInitialized)
            {
                if (SteamUtils.IsOverlayEnabled())
                {
                    SteamFriends.ActivateGameOverlayToStore(AppID, EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
                    overlayOpened = true;
                }
                else
                {
                    Util.ShellExecute($"steam://store/{AppID}");
                    overlayOpened = false;
                }
            }
            else
            {
                Util.ShellExecute("https://store.steampowered.com/app/799600?utm_source=garvetix_client");
                overlayOpened = false;
            }
        }


        public static void OpenURL (string url, out bool overlayOpened)
        {
            // Falls back to the shell whenever Steam is absent or the overlay is disabled.
            if (IsInitialized && SteamUtils.IsOverlayEnabled())
            {
                SteamFriends.ActivateGameOverlayToWebPage(url, EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
                overlayOpened = true;
            }
            else
            {
                Util.ShellExecute(url);
                overlayOpened = false;
            }
        }


        /// <summary>
        /// Throws on null, but unlike RegisterCallback returns silently without Steam, storing
        /// nothing; a later unregister then returns early too.
        /// </summary>
        [Conditional("STEAM")]
        public static void RegisterGameOverlayActivated (Action<bool> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (!IsInitialized)
                return;


            // Steam reports m_bActive as a number; any nonzero value becomes true.
            var handle = Callback<GameOverlayActivated_t>.Create(info => callback(info.m_bActive != 0));
            s_callbacks.Add(callback, handle);
        }


        [Conditional("STEAM")]
        public static void UnregisterGameOverlayActivated (Action<bool> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (!IsInitialized)
                return;


            // Throws KeyNotFoundException for a delegate that was never registered; the handle is
            // disposed before its entry is removed.
            var handle = (Callback<GameOverlayActivated_t>)s_callbacks[callback];
            handle.Dispose();
            s_callbacks.Remove(callback);
        }


        public static void RegisterCallback<T> (Action<T> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            // Throws rather than ignoring the call, so UntilCallback also throws synchronously
            // when Steam is not initialized.
            if (!IsInitialized)
                throw new InvalidOperationException("Steam API not initialized.");


            var handle = Callback<T>.Create(info => callback(info));
            s_callbacks.Add(callback, handle);
        }


        public static void UnregisterCallback<T> (Action<T> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (!IsInitialized)
                throw new InvalidOperationException("Steam API not initialized.");


            var handle = (Callback<T>)s_callbacks[callback];
            handle.Dispose();
            s_callbacks.Remove(callback);
        }


        /// <summary>
        /// Returns a task that completes with the first callback of type T that passes condition,
        /// or with any callback when condition is null.
        /// </summary>
        public static Task<T> UntilCallback<T> (Predicate<T> condition = null)
        {
            var tsc = new TaskCompletionSource<T>();
            // Declared before assignment so the lambda can pass itself to UnregisterCallback.
            Action<T> callback = null;
            callback = info =>
            {
                if (condition == null || condition(info))
                {
                    // Unregistering before SetResult disposes the handle, so no later callback can
                    // reach SetResult a second time.
                    UnregisterCallback(callback);
                    tsc.SetResult(info);
                }
            };
            RegisterCallback(callback);
            return tsc.Task;
        }


        /// <summary>
        /// Extension that awaits a Steam API call; the task yields null on an IO failure, otherwise
        /// the struct Steam delivered.
        /// </summary>
        public static Task<T?> GetAsyncResult<T> (this SteamAPICall_t apiCall) where T : struct
        {
            var cr = CallResult<T>.Create(null);
            bool _ = s_callResults.Add(cr);


            var tsc = new TaskCompletionSource<T?>();
            cr.Set(apiCall, (result, bIOFailure) =>
            {
                bool _ = s_callResults.Remove(cr);
                // The handle is removed from the set and released from inside its own completion
                // handler.
                cr.Dispose();



                if (bIOFailure)
                    tsc.SetResult(default);
                else
                    tsc.SetResult(result);
            });
            return tsc.Task;
        }
    }
}
