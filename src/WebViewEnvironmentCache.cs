/*
 * Shares one WebView2 environment per runtime path and user data folder, creating each on first
 * request with extensions off and several background browser features disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace VideoOverlay
{
    internal static class WebViewEnvironmentCache
    {
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Keys compare case-insensitively, so C:\Data and c:\data share one environment. A faulted
        /// task stays cached, so later calls with that key get the same failure.
        /// </summary>
        private static readonly Dictionary<string, Lazy<Task<CoreWebView2Environment>>> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        internal static Task<CoreWebView2Environment> GetOrCreateAsync(string? runtimePath, string userDataPath)
        {
            var cacheKey = BuildCacheKey(runtimePath, userDataPath);

            lock (SyncRoot)
            {
                if (!Cache.TryGetValue(cacheKey, out var lazyTask))
                {
                    lazyTask = new Lazy<Task<CoreWebView2Environment>>(
                        () => CreateAsync(runtimePath, userDataPath),
                        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
                    Cache[cacheKey] = lazyTask;
                }

                // Value is read inside the lock, so CreateAsync starts once per key and every
                // caller awaits the same task.
                return lazyTask.Value;
            }
        }

        private static async Task<CoreWebView2Environment> CreateAsync(string? runtimePath, string userDataPath)
        {
            // ExclusiveUserDataFolderAccess stops environments in other processes from using this
            // folder at the same time.
            Directory.CreateDirectory(userDataPath);

            var options = new CoreWebView2EnvironmentOptions
            {
                AreBrowserExtensionsEnabled = false,
                ExclusiveUserDataFolderAccess = true,
                EnableTrackingPrevention = true,
                AdditionalBrowserArguments =
                    "--disable-background-networking " +
                    "--disable-component-update " +
                    "--disable-default-apps " +
                    "--disable-sync " +
                    "--no-first-run " +
                    "--no-pings"
            };

            return await CoreWebView2Environment.CreateAsync(runtimePath, userDataPath, options);
        }

        private static string BuildCacheKey(string? runtimePath, string userDataPath)
        {
            // A null runtime path becomes empty, e.g. null and X give the key "|X".
            return (runtimePath ?? string.Empty) + "|" + userDataPath;
        }
    }
}
