/*
 * Manages a WireGuard tunnel by launching the WireGuard for Windows executables as child processes
 * through RunAsync. InstallEngineAsync downloads the MSI, checks its signature twice and runs
 * msiexec. ConnectAsync first tears down any existing tunnel, then restricts DataDir, writes the
 * config text (which BuildConfig can produce) and registers a tunnel service. DisconnectAsync
 * removes that service and deletes the config, and GetStatsAsync parses the dump output of wg.exe.
 * The state these steps share lives on disk and in the service manager: ConfPath under DataDir,
 * the binaries under InstallDir, and the service named ServiceName.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace DorvoLor.Services;

/// <summary>
/// Drives the separately installed official WireGuard for Windows build
/// through its own service/IPC path. Packet handling and crypto remain in
/// the official backend; DorvoLor only supplies the generated client config.
/// </summary>
public static class WireGuard
{
    /// <summary>
    /// ConfPath's file name and ServiceName are built from this, and the uninstall command and the
    /// stats query pass it by name, so all of them refer to the same tunnel.
    /// </summary>
    public const string TunnelName = "dorvolor";
    /// <summary>
    /// With the default name this is WireGuardTunnel$dorvolor, the service that ServiceExists and
    /// IsRunning query.
    /// </summary>
    public static string ServiceName => "WireGuardTunnel$" + TunnelName;

    static string InstallDir
    {
        get
        {
            // Overridable through the environment; otherwise the standard WireGuard location.
            var overrideDir = Environment.GetEnvironmentVariable("DORVOLOR_WG_DIR");
            // An unset or empty variable falls back to Program Files\WireGuard, and a set value is
            // used as it is; IsInstalled is what confirms the binaries are there.
            return string.IsNullOrEmpty(overrideDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard")
                : overrideDir;
        }
    }

    /// <summary>
    /// The release listing, which the installers' links are relative to. Overridable through the
    /// environment like InstallDir, as a URL ending in a slash; otherwise WireGuard's own listing.
    /// </summary>
    static string ReleasesUrl
    {
        get
        {
            var overrideUrl = Environment.GetEnvironmentVariable("DORVOLOR_WG_RELEASES");
            return string.IsNullOrEmpty(overrideUrl) ? "https://download.wireguard.com/windows-client/" : overrideUrl;
        }
    }

    public static string WireGuardExe => Path.Combine(InstallDir, "wireguard.exe");
    public static string WgExe => Path.Combine(InstallDir, "wg.exe");
    public static string ConfPath => Path.Combine(DataDir, TunnelName + ".conf");
    /// <summary>
    /// Both executables are required: wireguard.exe for the service commands and wg.exe for
    /// statistics. InstallEngineAsync polls this after msiexec finishes.
    /// </summary>
    public static bool IsInstalled => File.Exists(WireGuardExe) && File.Exists(WgExe);

    /// <summary>Runs a process and captures output, with a hard timeout.</summary>
    static async Task<(int Code, string Stdout, string Stderr)> RunAsync(
        string file, string args, int timeoutMs = 30000, CancellationToken ct = default)
    {
        // UseShellExecute must be false for output redirection; CreateNoWindow keeps console
        // windows hidden.
        var psi = new ProcessStartInfo(file, args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        using var p = new Process { StartInfo = psi };
        p.Start();
        // Both streams are drained concurrently before waiting, so a child that fills one pipe
        // buffer is not blocked while this method waits for it to exit.
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's token or the timeout. Both surface as
        // OperationCanceledException and are reported as a TimeoutException, even when the caller
        // cancelled.
        cts.CancelAfter(timeoutMs);
        try { await p.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree. A failure, for example because the process
            // has already exited, is ignored so the timeout error still surfaces.
            try { p.Kill(true); } catch { }
            throw new TimeoutException(Path.GetFileName(file) + " did not finish in time.");
        }
        // A non-zero exit code is returned, not thrown, so each caller decides what counts as
        // failure.
        return (p.ExitCode, await stdoutTask.ConfigureAwait(false), await stderrTask.ConfigureAwait(false));
    }

    #region Engine lifecycle

    /// <summary>
    /// Installs WireGuard from the official Windows MSI, finding the latest
    /// release unless a download URL is given. The MSI's signature is checked
    /// before it is allowed to run with administrator rights.
    /// </summary>
    public static async Task InstallEngineAsync(
        string? msiUrlOverride, IProgress<string> progress, CancellationToken ct = default)
    {
        // The five-minute timeout covers both the release listing and the MSI download.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DorvoLor-Windows/" + ApiClient.AppVersion);

        string? msiPath = null;
        try
        {
            var url = msiUrlOverride;
            // A supplied URL skips discovery, but the file it points to is still verified below.
            if (string.IsNullOrWhiteSpace(url))
            {
                progress.Report("Finding the latest WireGuard release…");

                // Discover the latest release from WireGuard's own published
                // version listing rather than hardcoding a version, so DorvoLor
                // tracks WireGuard's security releases automatically.
                var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                           == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "amd64";
                var listing = await http.GetStringAsync(ReleasesUrl, ct).ConfigureAwait(false);
                // For example, a link to wireguard-amd64-0.5.3.msi yields group 1 "0.5.3" on an
                // x64 machine.
                var matches = Regex.Matches(listing, @"wireguard-" + arch + @"-(\d+(?:\.\d+)+)\.msi");
                // Versions compare numerically, so 0.10.0 sorts above 0.9.0, which string order
                // would not do. A file linked more than once appears more than once, which does
                // not change the top entry.
                var candidates = matches
                    .Select(m => (File: m.Value, Version: Version.Parse(m.Groups[1].Value)))
                    .OrderByDescending(x => x.Version).ToList();
                var latest = candidates.FirstOrDefault();
                // FirstOrDefault on an empty list gives a default tuple whose File is null,
                // meaning no matching link was found.
                if (latest.File is null)
                    throw new InvalidOperationException("Could not find a WireGuard installer to download.");
                url = ReleasesUrl + latest.File;
            }

            Directory.CreateDirectory(DataDir);
            // A GUID in the name keeps separate downloads from colliding, and the finally block
            // deletes the file whatever the outcome.
            msiPath = Path.Combine(Path.GetTempPath(), "dorvolor-wireguard-" + Guid.NewGuid().ToString("N") + ".msi");

            progress.Report("Downloading WireGuard…");
            // ResponseHeadersRead streams the body to disk instead of buffering the whole MSI in
            // memory.
            using var resp = await http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // The using block closes the file before the verifiers and msiexec open it.
            using (var fs = File.Create(msiPath))
                await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);

            progress.Report("Verifying the installer's signature…");
            // Either check throwing skips the install, and the finally block still deletes the
            // file.
            await VerifyAuthenticodeAsync(msiPath, ct).ConfigureAwait(false);
            VerifySignature(msiPath);

            progress.Report("Installing WireGuard (this takes a moment)…");
            // /qn runs with no UI and /norestart suppresses the reboot. Installation gets three
            // minutes rather than the default thirty seconds.
            var msi = await RunAsync("msiexec.exe",
                $"/i \"{msiPath}\" /qn /norestart DO_NOT_LAUNCH=1", timeoutMs: 180_000, ct: ct).ConfigureAwait(false);
            // 0 = success, 3010 = success but a reboot is requested (still usable).
            if (msi.Code != 0 && msi.Code != 3010)
                throw new InvalidOperationException($"The WireGuard installer failed (code {msi.Code}).");

            // Wait for the installed binaries to appear.
            for (int i = 0; i < 30 && !IsInstalled; i++) await Task.Delay(500, ct).ConfigureAwait(false);
            // The poll above waits up to 30 × 500 ms = 15 s for both binaries to appear.
            if (!IsInstalled)
                throw new InvalidOperationException("WireGuard did not finish installing.");

            // Close any WireGuard window the installer opened.
            foreach (var p in Process.GetProcessesByName("wireguard"))
            {
                // Only processes with a visible main window are asked to close. Errors are ignored
                // because they do not affect the install.
                try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { }
            }

            progress.Report("WireGuard is ready.");
        }
        finally
        {
            // Deletion errors are swallowed so they do not replace an exception thrown in the try
            // block.
            try { if (msiPath != null) File.Delete(msiPath); } catch { }
        }
    }

    /// <summary>
    /// Has Windows check the MSI's Authenticode signature against the file's
    /// contents and the machine's trust settings.
    /// </summary>
    static async Task VerifyAuthenticodeAsync(string msiPath, CancellationToken ct)
    {
        // Single quotes are doubled, the escape inside PowerShell single-quoted strings, so C:\a'b
        // becomes 'C:\a''b' and stays one literal path.
        var literal = msiPath.Replace("'", "''");
        var r = await RunAsync("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"(Get-AuthenticodeSignature -LiteralPath '{literal}').Status\"",
            timeoutMs: 60000, ct: ct).ConfigureAwait(false);
        // Only the exact output Valid passes. Any other status, such as NotSigned or HashMismatch,
        // or a non-zero exit code, throws.
        if (r.Code != 0 || !string.Equals(r.Stdout.Trim(), "Valid", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The WireGuard installer's signature is not valid — refusing to run it.");
    }

    /// <summary>
    /// Confirms the downloaded MSI carries a signing certificate that chains to
    /// a trusted root and names WireGuard in its subject.
    /// </summary>
    static void VerifySignature(string msiPath)
    {
        X509Certificate signer;
        // CreateFromSignedFile throws when the file has no Authenticode signature, and that
        // exception is rewrapped with a clearer message.
        try { signer = X509Certificate.CreateFromSignedFile(msiPath); }
        catch (Exception e)
        {
            throw new InvalidOperationException(
                "The downloaded installer is not digitally signed — refusing to run it.", e);
        }

        using var cert = new X509Certificate2(signer);
        using var chain = new X509Chain();

        // Revocation is not checked while the chain is built, and the application policy requires
        // the code-signing extended key usage.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.ApplicationPolicy.Add(
            new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.3"));

        // The subject test is a case-insensitive substring match, so any subject containing
        // WireGuard passes once the chain builds.
        if (!chain.Build(cert) || !cert.Subject.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The WireGuard installer's signature is not valid — refusing to run it.");
    }

    /// <summary>
    /// Restricts the data directory to SYSTEM and Administrators, since the
    /// config file holds the tunnel's private key.
    /// </summary>
    static async Task SecureDataDirAsync()
    {
        Directory.CreateDirectory(DataDir);
        // /inheritance:r drops inherited entries, and /grant:r replaces grants with full control
        // for LocalSystem (S-1-5-18) and Administrators (S-1-5-32-544). Through (OI)(CI), new
        // files and subfolders inherit these grants.
        await RunAsync("icacls.exe",
            $"\"{DataDir}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F",
            timeoutMs: 15000).ConfigureAwait(false);
    }

    /// <summary>True if the tunnel's Windows service is registered.</summary>
    public static bool ServiceExists()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(ServiceName);
            // Reading Status forces a lookup. The controller throws when no such service exists,
            // and that maps to false.
            _ = sc.Status;
            return true;
        }
        catch { return false; }
    }

    public static bool IsRunning()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(ServiceName);
            // StartPending counts as running, so ConnectAsync's poll returns as soon as the
            // service is starting.
            return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running
                || sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending;
        }
        catch { return false; }
    }

    /// <summary>
    /// Brings up a tunnel from a full wg-quick style config. Any already-running
    /// DorvoLor tunnel is torn down first so switching locations never leaves two.
    /// </summary>
    public static async Task ConnectAsync(string configText, CancellationToken ct = default)
    {
        if (!IsInstalled) throw new InvalidOperationException("WireGuard is not installed.");
        // Teardown also deletes any previous config before the new one is written.
        await DisconnectAsync().ConfigureAwait(false);

        // Permissions are set before the key-bearing config is written, so the new file inherits
        // the restricted entries. The text is written as UTF-8 without a byte order mark.
        await SecureDataDirAsync().ConfigureAwait(false);
        await File.WriteAllTextAsync(ConfPath, configText, new UTF8Encoding(false), ct).ConfigureAwait(false);

        // Registers and starts the tunnel service from the config file.
        var install = await RunAsync(WireGuardExe,
            $"/installtunnelservice \"{ConfPath}\"", timeoutMs: 30000, ct: ct).ConfigureAwait(false);
        // On failure the config is deleted first. The message uses the first non-blank line of
        // stderr, or of stdout if stderr is blank.
        if (install.Code != 0)
        {
            TryDeleteConf();
            throw new InvalidOperationException(
                "Could not start the tunnel: " + FirstLine(install.Stderr, install.Stdout));
        }

        // Wait for the service to come up.
        for (int i = 0; i < 40; i++)
        {
            ct.ThrowIfCancellationRequested();
            // The loop waits up to 40 × 250 ms = 10 s. A cancellation here throws out of
            // ConnectAsync without calling DisconnectAsync.
            if (IsRunning()) return;
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        // A service that never reached running is removed, which also deletes the config, before
        // the failure is reported.
        await DisconnectAsync().ConfigureAwait(false);
        throw new InvalidOperationException("The tunnel service did not start.");
    }

    /// <summary>
    /// Takes no cancellation token. ConnectAsync calls it before connecting and again after a
    /// failed start.
    /// </summary>
    public static async Task DisconnectAsync()
    {
        // Remove the tunnel service, and always delete the config file,
        // which holds the private key.
        try
        {
            // The uninstall is skipped when no service is registered or the executable is gone,
            // but the config is still deleted in finally.
            if (ServiceExists() && File.Exists(WireGuardExe))
            {
                // The exit code is ignored. The poll below waits up to 10 s for the service to
                // disappear and then returns whether or not it has.
                await RunAsync(WireGuardExe, "/uninstalltunnelservice " + TunnelName,
                    timeoutMs: 30000).ConfigureAwait(false);
                for (int i = 0; i < 40 && ServiceExists(); i++) await Task.Delay(250).ConfigureAwait(false);
            }
        }
        catch (Exception e) { Log.Error("uninstall tunnel service", e); }
        finally { TryDeleteConf(); }
    }

    static void TryDeleteConf()
    {
        // Errors are swallowed so this cleanup never throws from a failure path or a finally
        // block.
        try { if (File.Exists(ConfPath)) File.Delete(ConfPath); }
        catch { }
    }

    /// <summary>
    /// Counters for the active tunnel via `wg show dump`. Returns null when the
    /// tunnel isn't up. Received and sent bytes are summed over all peers, along
    /// with the latest handshake (unix seconds).
    /// </summary>
    public static async Task<TunnelStats?> GetStatsAsync()
    {
        try
        {
            // Returns null instead of throwing when wg.exe is missing, when wg exits non-zero (for
            // example because the tunnel is down), or when anything else fails.
            if (!File.Exists(WgExe)) return null;
            var r = await RunAsync(WgExe, $"show {TunnelName} dump", timeoutMs: 8000).ConfigureAwait(false);
            if (r.Code != 0) return null;
            // First line is the interface; each following line is a peer:
            // public-key, preshared-key, endpoint, allowed-ips,
            // latest-handshake, transfer-rx, transfer-tx, keepalive.
            var lines = r.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A dump with only the interface line means the tunnel is up with no peers, so the
            // counters are zero and there is no handshake.
            if (lines.Length < 2) return new TunnelStats(0, 0, null);

            long rx = 0, tx = 0; long handshake = 0;
            foreach (var line in lines.Skip(1))
            {
                var f = line.Split('\t');
                // Lines with fewer than seven tab-separated fields are skipped, and any field that
                // fails to parse counts as 0.
                if (f.Length < 7) continue;
                long.TryParse(f[4], out var hs);
                long.TryParse(f[5], out var peerRx);
                long.TryParse(f[6], out var peerTx);
                rx += peerRx; tx += peerTx;
                // Peers with handshakes 1700000000 and 0 and received counts 100 and 50 give rx
                // 150 and handshake 1700000000. A total of 0 means no handshake and becomes null.
                handshake = Math.Max(handshake, hs);
            }
            return new TunnelStats(
                rx, tx,
                handshake > 0 ? DateTimeOffset.FromUnixTimeSeconds(handshake) : null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first line of the first non-blank argument: ("", "x\ny") gives "x". If every
    /// argument is blank it returns "unknown error".
    /// </summary>
    static string FirstLine(params string[] parts)
    {
        foreach (var p in parts)
        {
            if (!string.IsNullOrWhiteSpace(p))
                return p.Trim().Split('\n')[0].Trim();
        }
        return "unknown error";
    }

    #endregion

    #region Config model

    /// <summary>
    /// Renders a wg-quick style config with one interface and one server peer.
    /// </summary>
    public static string BuildConfig(ConnectionDto c, string privateKey)
    {
        // Optional keys are left out when blank or not positive, so an Mtu or Keepalive of 0 omits
        // that line.
        var sb = new StringBuilder();
        sb.AppendLine("[Interface]");
        // The key and the other fields are inserted verbatim, with no validation here.
        sb.AppendLine("PrivateKey = " + privateKey);
        sb.AppendLine("Address = " + c.Address);
        if (!string.IsNullOrWhiteSpace(c.Dns)) sb.AppendLine("DNS = " + c.Dns);
        if (c.Mtu > 0) sb.AppendLine("MTU = " + c.Mtu);

        // A blank line separates the [Interface] section from the [Peer] section.
        sb.AppendLine();
        sb.AppendLine("[Peer]");
        sb.AppendLine("PublicKey = " + c.ServerPublicKey);
        if (!string.IsNullOrWhiteSpace(c.PresharedKey))
            sb.AppendLine("PresharedKey = " + c.PresharedKey);
        sb.AppendLine("AllowedIPs = " + c.AllowedIps);
        sb.AppendLine("Endpoint = " + c.Endpoint);
        if (c.Keepalive > 0) sb.AppendLine("PersistentKeepalive = " + c.Keepalive);

        return sb.ToString();
    }

    /// <summary>Machine-wide data dir for our config (not in Program Files).</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvoLor");

    #endregion
}
