/*
 * Tests the engine installer against a local HTTP release server. ReleaseServer runs the
 * make-release script once for the whole class, filling a temp folder with packages for 0.9.0 and
 * 0.10.0 and a root.pem. It serves that folder on a free loopback port and records every requested
 * path. Each InstallTests instance points DORVOLOR_WG_RELEASES at the server and SSL_CERT_FILE at
 * its root, gives DORVOLOR_WG_DIR a fresh empty folder, and clears all three variables on dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DorvoLor.Services;

/// <summary>A make-release folder of versions 0.9.0 and 0.10.0, served on 127.0.0.1.</summary>
public sealed class ReleaseServer : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("dorvolor-release").FullName;
    /// <summary>
    /// Serve adds to this list from a pool thread, under a lock. The list is never cleared, so it
    /// holds the paths requested by every test in the class.
    /// </summary>
    public readonly List<string> Requests = new();
    public readonly string Url;
    private readonly HttpListener _listener = new();

    public ReleaseServer()
    {
        using (var make = Process.Start(Path.Combine(Stubs.Root, "make-release"), new[] { Dir, "0.9.0", "0.10.0" }))
        {
            make.WaitForExit();
            Assert.Equal(0, make.ExitCode);
        }
        // Binding to port 0 lets the system choose a free port; the port is read and the probe
        // stopped so that HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // The chain is built by the runtime's OpenSSL, which reads the native environment.
        setenv("SSL_CERT_FILE", Path.Combine(Dir, "root.pem"), 1);
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving loop runs unawaited for the fixture's lifetime. Dispose closing the listener
        // makes GetContextAsync throw, and the catch then ends the loop.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path);
            var file = Path.Combine(Dir, path.TrimStart('/'));
            // A folder path such as /empty/ is answered with its index.html, which is how a
            // listing page is served; a path with no file behind it gets 404 with an empty body.
            if (Directory.Exists(file)) file = Path.Combine(file, "index.html");
            if (File.Exists(file)) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// libc setenv with overwrite 1 replaces any existing value in the native environment, which
    /// Environment.SetEnvironmentVariable does not write.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public void Dispose() => _listener.Close();
}

public class InstallTests : IClassFixture<ReleaseServer>, IDisposable
{
    private readonly ReleaseServer _server;

    public InstallTests(ReleaseServer server)
    {
        _server = server;
        Stubs.PutOnPath();
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(server.Dir, "root.pem"));
        Environment.SetEnvironmentVariable("DORVOLOR_WG_RELEASES", server.Url);
        Environment.SetEnvironmentVariable("DORVOLOR_WG_DIR", Directory.CreateTempSubdirectory("dorvolor-wg").FullName);
    }

    public void Dispose()
    {
        foreach (var name in new[] { "SSL_CERT_FILE", "DORVOLOR_WG_RELEASES", "DORVOLOR_WG_DIR" })
            Environment.SetEnvironmentVariable(name, null);
    }

    /// <summary>
    /// Comparing this listing before and after an install checks that the downloaded package was
    /// deleted, and it tolerates files left by earlier runs.
    /// </summary>
    private static string[] Downloads() => Directory.GetFiles(Path.GetTempPath(), "dorvolor-wireguard-*.msi");

    [Fact]
    public async Task InstallsTheNewestReleaseAndDeletesTheDownload()
    {
        var before = Downloads();
        await WireGuard.InstallEngineAsync(null, new Progress<string>());
        Assert.True(WireGuard.IsInstalled);
        // Only the newest package may be fetched. 0.10.0 sorts before 0.9.0 as text, so this also
        // shows the versions are compared numerically.
        Assert.Contains(_server.Requests, p => p.EndsWith("-0.10.0.msi"));
        Assert.DoesNotContain(_server.Requests, p => p.EndsWith("-0.9.0.msi"));
        Assert.Equal(before, Downloads());
    }

    [Fact]
    public async Task AChangedPackageIsRefusedAndNothingInstalled()
    {
        // Takes the PEM CMS block from the 0.10.0 package, flips the lowest bit of its middle byte
        // and re-encodes it. The text before the block stays as it was, so only the signed data
        // differs.
        var text = File.ReadAllText(Directory.GetFiles(_server.Dir, "wireguard-*-0.10.0.msi")[0]);
        var start = text.IndexOf("-----BEGIN CMS-----");
        var signedData = Convert.FromBase64String(text[start..].Replace("-----BEGIN CMS-----", "").Replace("-----END CMS-----", ""));
        signedData[signedData.Length / 2] ^= 1; // inside the payload, which is most of the signed data
        File.WriteAllText(Path.Combine(_server.Dir, "changed.msi"), text[..start] + new string(PemEncoding.Write("CMS", signedData)) + "\n");

        var e = await Assert.ThrowsAsync<InvalidOperationException>(
            () => WireGuard.InstallEngineAsync(_server.Url + "changed.msi", new Progress<string>()));
        Assert.Contains("signature is not valid", e.Message);
        // The engine folder is new for each test instance, so this confirms the refused package
        // left nothing installed.
        Assert.False(WireGuard.IsInstalled);
    }

    [Fact]
    public async Task AListingWithNoInstallerThrows()
    {
        Directory.CreateDirectory(Path.Combine(_server.Dir, "empty"));
        // The only link names an x86 package, and the expected error shows it is not taken as an
        // installer to download.
        File.WriteAllText(Path.Combine(_server.Dir, "empty", "index.html"), "<html><a href=\"wireguard-x86-0.10.0.msi\">x86</a></html>");
        // This overrides the value the constructor set; Dispose clears it afterwards.
        Environment.SetEnvironmentVariable("DORVOLOR_WG_RELEASES", _server.Url + "empty/");
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => WireGuard.InstallEngineAsync(null, new Progress<string>()));
        Assert.Equal("Could not find a WireGuard installer to download.", e.Message);
    }
}
