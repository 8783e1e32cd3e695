/*
 * Contract for downloading a launcher update described by LauncherUpdateInfo, with progress
 * reporting and cancellation, yielding a string result.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Interfaces
{
    internal interface ILauncherDownloader
    {
        Task<string> DownloadAsync(LauncherUpdateInfo info, IProgress<DownloadProgress> progress, CancellationToken token);
    }
}
