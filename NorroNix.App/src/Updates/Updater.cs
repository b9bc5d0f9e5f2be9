using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorroNix.App.Updates;

/// <summary>
/// What the check found, in words a person can be shown.
/// </summary>
internal sealed record UpdateCheck(
    bool Available,
    Version? Latest,
    string? InstallerUrl,
    string? Sha256,
    long? Size,
    string? Notes,
    string Message);

/// <summary>
/// Checks GitHub for a newer NorroNix and, when asked, fetches and verifies its installer.
///
/// Everything it downloads runs with the user's rights, so a download is only accepted when
/// it is named like a NorroNix installer, comes from NorroNix's own releases page, matches the
/// size and SHA-256 fingerprint that GitHub recorded for it, and carries a signature Windows
/// trusts from <see cref="ExpectedSigner"/>. Internet access is confined to api.github.com and
/// the download URL GitHub returned.
/// </summary>
internal static class Updater
{
    /// <summary>
    /// This always asks for the latest published release. Drafts and prereleases are refused in
    /// Decide even if they come back.
    /// </summary>
    public const string ReleasesApi =
        "https://api.github.com/repos/ZalraNo-com/norronix-releases/releases/latest";

    /// <summary>Downloads are only ever taken from this releases page.</summary>
    public const string DownloadPrefix =
        "https://github.com/ZalraNo-com/norronix-releases/releases/download/";

    /// <summary>The name the installer's signing certificate must carry.</summary>
    public const string ExpectedSigner = "TordaVex LLC";

    /// <summary>
    /// 500 MiB is 524,288,000 bytes. This limit applies to the size GitHub reports and also to the
    /// bytes actually received.
    /// </summary>
    private const long MaxInstallerBytes = 500L * 1024 * 1024;
    /// <summary>
    /// 1 MiB. Header length and string length are both checked against it, because GitHub may send
    /// no Content-Length.
    /// </summary>
    private const int MaxReleaseJsonBytes = 1024 * 1024;
    private const int MaxNotesChars = 1200;

    /// <summary>No download has produced a single byte for this long before the installer gives up,
    /// so a connection that opens and then goes quiet cannot hold the app on "Downloading…" forever.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(90);

    /// <summary>What is running, for comparing against GitHub.</summary>
    public static Version CurrentVersion { get; } = Normalise(
        typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>Asks GitHub what the newest release is, and says what to do about it.</summary>
    public static async Task<UpdateCheck> CheckAsync(
        HttpMessageHandler? handler = null,
        CancellationToken cancel = default)
    {
        try
        {
            // A 20-second overall limit keeps the check from hanging. If it runs out, the app
            // shows a timeout message rather than throwing.
            using var http = Client(handler, TimeSpan.FromSeconds(20));
            http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");

            using var response = await http.GetAsync(ReleasesApi,
                HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);

            // A 404 on "latest" means no release has been published yet. It is reported as up to
            // date, not as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // No release has been published yet, which is the same as we are already on it.
                return NoUpdate(null, "No NorroNix release has been published yet, so you have the latest version.");
            }
            if (!response.IsSuccessStatusCode)
            {
                return NoUpdate(null, $"GitHub didn't answer the update check (it said {(int)response.StatusCode}). Try again later.");
            }
            // This only applies when GitHub states a length. Decide checks the length again once
            // the text has been read.
            if (response.Content.Headers.ContentLength > MaxReleaseJsonBytes)
            {
                return NoUpdate(null, "GitHub's answer was far too large to be a release, so it was ignored.");
            }

            var json = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            return Decide(json, CurrentVersion);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // This runs only when the HttpClient timeout fired. If the caller cancelled, the
            // cancellation still propagates.
            return NoUpdate(null, "GitHub took too long to answer. Check your internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            return NoUpdate(null, "Couldn't reach GitHub to check for updates. Check your internet connection and try again.");
        }
    }

    /// <summary>
    /// Turns GitHub's answer into a decision. Separated out so the decision can be tested without
    /// going near the network.
    /// </summary>
    internal static UpdateCheck Decide(string releaseJson, Version current)
    {
        // This normalises both sides so 1.4 and 1.4.0 compare as equal.
        current = Normalise(current);

        JsonDocument doc;
        // Text longer than the limit is never parsed as given, so it ends up on the unreadable
        // path.
        try { doc = JsonDocument.Parse(releaseJson.Length > MaxReleaseJsonBytes ? "" : releaseJson); }
        catch (JsonException) { return NoUpdate(null, "GitHub's answer couldn't be read, so nothing was downloaded."); }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return NoUpdate(null, "GitHub's answer couldn't be read, so nothing was downloaded.");
            // Drafts and prereleases are never offered, even when their version is newer.
            if (Bool(root, "draft") || Bool(root, "prerelease"))
                return NoUpdate(null, "You have the latest version.");

            // "v1.4.2" and " V1.4.2 " both become "1.4.2". Any other prefix fails to parse and
            // nothing is offered.
            var tag = String(root, "tag_name")?.Trim().TrimStart('v', 'V');
            if (tag is null || !Version.TryParse(tag, out var latest))
                return NoUpdate(null, "The latest release has no version number NorroNix understands, so nothing was downloaded.");

            latest = Normalise(latest);
            if (latest <= current)
                return NoUpdate(latest, "You have the latest version (" + Show(current) + ").");

            if (!root.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
                return NoUpdate(latest, "NorroNix " + Show(latest) + " is out, but its installer isn't attached yet. Try again later.");

            // Only the first asset named like an installer is used. Any later matches are ignored.
            foreach (var asset in assets.EnumerateArray())
            {
                var name = String(asset, "name") ?? "";
                var url = String(asset, "browser_download_url") ?? "";
                if (!name.StartsWith("NorroNix-Setup-", StringComparison.OrdinalIgnoreCase)
                    || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    continue;

                // An installer that is named right but hosted elsewhere stops the whole check. The
                // loop does not go on to look for another asset.
                if (!url.StartsWith(DownloadPrefix, StringComparison.Ordinal) || url.Contains("..", StringComparison.Ordinal))
                    return NoUpdate(latest, "The latest installer isn't on NorroNix's own releases page, so it wasn't downloaded.");

                // A missing, non-numeric, zero or negative size becomes null. In that case the
                // size check in WhyNotGenuine is skipped.
                long? size = asset.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) && n > 0 ? n : null;
                if (size > MaxInstallerBytes)
                    return NoUpdate(latest, "The latest installer is far larger than NorroNix's, so it wasn't downloaded.");

                var digest = String(asset, "digest");
                // 71 is the 7 characters of "sha256:" plus 64 hex characters. Any other form
                // leaves the hash null and skips the fingerprint check.
                string? sha256 = digest is { Length: 71 } d && d.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                    ? d[7..].ToLowerInvariant()
                    : null;

                var notes = String(root, "body")?.Trim();
                // This keeps 1200 characters, trims trailing space, then adds an ellipsis. The
                // result is at most 1201 characters.
                if (notes is not null && notes.Length > MaxNotesChars) notes = notes[..MaxNotesChars].TrimEnd() + "…";

                return new UpdateCheck(true, latest, url, sha256, size, string.IsNullOrEmpty(notes) ? null : notes,
                    $"NorroNix {Show(latest)} is available. You have {Show(current)}.");
            }
            return NoUpdate(latest, "NorroNix " + Show(latest) + " is out, but its installer isn't attached yet. Try again later.");
        }
    }

    /// <summary>
    /// Downloads the installer into a temporary folder and confirms it is a genuine NorroNix
    /// installer signed by <see cref="ExpectedSigner"/> before handing the path back. The file is
    /// deleted again if any of that fails, so nothing suspect is left behind. <paramref name="stallAfter"/>
    /// is how long the download may go without a single byte before it is cancelled; leave it out and it is
    /// <see cref="StallTimeout"/>.
    /// </summary>
    public static async Task<string> DownloadAsync(
        UpdateCheck update,
        IProgress<(long done, long? total)> progress,
        HttpMessageHandler? handler = null,
        TimeSpan? stallAfter = null,
        CancellationToken cancel = default)
    {
        var stallTimeout = stallAfter ?? StallTimeout;
        if (!update.Available || update.InstallerUrl is null || update.Latest is null)
            throw new InvalidOperationException("There is no update to download.");

        // A fixed folder and a versioned name mean a repeated download for the same version reuses
        // one path.
        var folder = Path.Combine(Path.GetTempPath(), "NorroNix-update");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "NorroNix-Setup-" + Show(update.Latest) + ".exe");
        // An earlier partial or refused file at this path is removed before writing, so it is
        // never mistaken for this download.
        TryDelete(path);

        try
        {
            // There is no overall timeout, because a large installer can take long. The per-read
            // stall timer below limits silence instead.
            using var http = Client(handler, Timeout.InfiniteTimeSpan);
            using var response = await http.GetAsync(update.InstallerUrl,
                HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"GitHub didn't send the installer (it said {(int)response.StatusCode}).");

            // The total may stay null when neither the header nor the release gave a size.
            // Progress then has no known end.
            var total = response.Content.Headers.ContentLength ?? update.Size;
            await using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81_920];
                long done = 0;
                progress.Report((0, total));
                while (true)
                {
                    // A fresh timer for each read measures time without data, not total download
                    // time.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    stall.CancelAfter(stallTimeout);

                    int count;
                    try
                    {
                        count = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // Our own timer ran out, not the person asking to stop. Say that plainly.
                        throw new IOException(
                            $"The download stopped after {(int)stallTimeout.TotalSeconds} seconds with no progress.");
                    }

                    if (count <= 0) break;
                    done += count;
                    // This is checked before writing, so no more than the limit ever reaches the
                    // file.
                    if (done > MaxInstallerBytes)
                        throw new IOException("The download was far larger than NorroNix's installer, so it was stopped.");
                    await target.WriteAsync(buffer.AsMemory(0, count), cancel).ConfigureAwait(false);
                    progress.Report((done, total));
                }
            }

            // Verification runs only after both streams are closed, so the file is complete and no
            // longer held open.
            var refusal = WhyNotGenuine(path, update);
            if (refusal is not null) throw new IOException("The update was not installed: " + refusal + ".");
            return path;
        }
        catch (HttpRequestException e)
        {
            TryDelete(path);
            throw new IOException("The download failed: the connection to GitHub was lost.", e);
        }
        catch
        {
            // Any failure, including a refusal and cancellation, removes the file before the error
            // goes on.
            TryDelete(path);
            throw;
        }
    }

    /// <summary>
    /// null when the downloaded file really is the installer GitHub published; otherwise the reason
    /// it was refused.
    /// </summary>
    internal static string? WhyNotGenuine(string path, UpdateCheck update)
    {
        // The size and SHA-256 come from the release itself, over HTTPS from github.com, so a file
        // that fails them is the wrong bytes whatever its signature says.
        var size = new FileInfo(path).Length;
        // When GitHub gave no size, this check is skipped and the fingerprint and signature still
        // apply.
        if (update.Size is long expected && size != expected)
            return $"it is {size:N0} bytes, but the published installer is {expected:N0}";

        // When GitHub gave no digest, the signature check is the only remaining test.
        if (update.Sha256 is string hash)
        {
            using var source = File.OpenRead(path);
            var actual = Convert.ToHexStringLower(SHA256.HashData(source));
            if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                return "its fingerprint doesn't match the one GitHub published";
        }

        return WhyNotSigned(path);
    }

    /// <summary>null when Windows trusts the file's signature and its certificate names
    /// <see cref="ExpectedSigner"/>; otherwise the reason it was refused.</summary>
    internal static string? WhyNotSigned(string path)
    {
        // On other systems every download is refused, because the signature cannot be checked.
        if (!OperatingSystem.IsWindows()) return "updates are installed this way on Windows only";

        // Trust is checked before the name is read, so a certificate that only names the signer is
        // not enough.
        if (WinTrust.Verify(path) != 0) return "Windows could not verify its digital signature";

        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // The match is exact and case-sensitive against the simple name of the subject.
            return string.Equals(name, ExpectedSigner, StringComparison.Ordinal)
                ? null
                : $"it was signed by \"{name}\", not TordaVex LLC";
        }
        catch (CryptographicException) { return "it has no readable signature"; }
    }

    /// <summary>
    /// Asks Windows whether this file carries a valid Authenticode signature from someone it
    /// trusts, without showing any dialog. Zero means trusted; anything else is refused.
    /// </summary>
    private static class WinTrust
    {
        // WINTRUST_FILE_INFO: the file to verify
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        // the input to WinVerifyTrust: which action to prove, and about what
        private struct Data
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        /// <summary>The <c>WINTRUST_ACTION_GENERIC_VERIFY_V2</c> action GUID.</summary>
        private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, nint data);

        /// <summary>0 when trusted. No dialog is shown.</summary>
        public static int Verify(string path)
        {
            var info = new FileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<FileInfo>(),
                pcwszFilePath = path,
            };
            // Both blocks are freed in the finally below, whatever WinVerifyTrust returns.
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            var dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Data>());
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);
                var data = new Data
                {
                    cbStruct = (uint)Marshal.SizeOf<Data>(),
                    dwUIChoice = 2,          // WTD_UI_NONE     — nobody is watching
                    dwUnionChoice = 1,       // WTD_CHOICE_FILE — verify the file itself
                    pFile = infoPtr,
                    dwStateAction = 1,       // WTD_STATEACTION_VERIFY — verify, and hand back the verified data…
                    dwProvFlags = 0x80,      // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                Marshal.StructureToPtr(data, dataPtr, false);

                var result = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, dataPtr);

                // The verify call writes hWVTStateData into this block, so it is read back before
                // the close call can release that state.
                data = Marshal.PtrToStructure<Data>(dataPtr);
                data.dwStateAction = 2;      // …WTD_STATEACTION_CLOSE — and release what it cached
                Marshal.StructureToPtr(data, dataPtr, false);
                WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, dataPtr);
                return result;
            }
            finally
            {
                // This frees the path string that StructureToPtr allocated inside the block,
                // before the block itself is freed.
                Marshal.DestroyStructure<FileInfo>(infoPtr);
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(infoPtr);
            }
        }
    }

    /// <summary>
    /// Runs the verified installer silently, letting it close running copies of NorroNix.
    /// Windows may still show its own elevation prompt for it.
    /// </summary>
    public static void RunInstaller(string path)
    {
        // Shell execution lets Windows raise an elevation prompt if the installer asks for one.
        Process.Start(new ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /update=1")
        {
            UseShellExecute = true,
        });
    }

    public static string Show(Version version) => version.ToString(3);

    private static UpdateCheck NoUpdate(Version? latest, string message) =>
        new(false, latest, null, null, null, null, message);

    /// <summary>
    /// A missing part reads as -1, so new Version(2, 1) becomes 2.1.0 instead of failing.
    /// </summary>
    private static Version Normalise(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

    private static HttpClient Client(HttpMessageHandler? handler, TimeSpan timeout)
    {
        // A handler passed in belongs to the caller and stays usable after this client is
        // disposed.
        var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = timeout;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NorroNix/" + Show(CurrentVersion));
        return http;
    }

    private static string? String(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static void TryDelete(string path)
    {
        // Cleanup is best-effort. A locked or protected file is left in place rather than hiding
        // the original error.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
