/*
 * Exercises the tunnel lifecycle against the scripts under stubs. Stubs finds that folder relative
 * to the test output and puts its bin folder first on PATH. Each test points DORVOLOR_WG_DIR at
 * the engine folder there. Tunnel state lives in the service folder under the temp directory,
 * which ServiceController reads, so Dispose disconnects to leave no service behind for the next
 * test.
 */
using DorvoLor.Services;

/// <summary>Points the library at the stand-ins in stubs/, as a run on this system does.</summary>
public static class Stubs
{
    /// <summary>
    /// Going four levels up from the test output folder reaches the folder that holds stubs.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    public static void PutOnPath()
    {
        var bin = Path.Combine(Root, "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The bin folder is added only once per process, since both test classes call this in
        // every constructor. ':' is the Unix PATH separator.
        if (!path.Split(':').Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    }
}

// One class, so one collection: the tests share the tunnel and the service registry.
public class TunnelTests : IDisposable
{
    public TunnelTests()
    {
        Stubs.PutOnPath();
        Environment.SetEnvironmentVariable("DORVOLOR_WG_DIR", Path.Combine(Stubs.Root, "wireguard"));
    }

    public void Dispose()
    {
        WireGuard.DisconnectAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("DORVOLOR_WG_DIR", null);
    }

    private static ConnectionDto Connection(string serverKey) => new()
    {
        Address = "10.8.0.2/32", ServerPublicKey = serverKey, AllowedIps = "0.0.0.0/0", Endpoint = "127.0.0.1:51820"
    };

    [Fact]
    public async Task ConnectReportsStateAndCountersThenDisconnectRemovesAll()
    {
        var config = WireGuard.BuildConfig(Connection("SERVERPUB="), "CLIENTPRIV=");
        await WireGuard.ConnectAsync(config);
        Assert.True(WireGuard.IsRunning());
        Assert.True(WireGuard.ServiceExists());
        // While connected, ConfPath holds exactly the text that was passed to ConnectAsync.
        Assert.Equal(config, File.ReadAllText(WireGuard.ConfPath));
        // A new tunnel reports zero for both counters and no handshake.
        Assert.Equal(new TunnelStats(0, 0, null), await WireGuard.GetStatsAsync());

        await WireGuard.DisconnectAsync();
        Assert.False(WireGuard.ServiceExists());
        Assert.False(WireGuard.IsRunning());
        Assert.False(File.Exists(WireGuard.ConfPath));
        Assert.Null(await WireGuard.GetStatsAsync());
    }

    [Fact]
    public async Task RefusedConfigThrowsTheFirstErrorLineAndDeletesTheConfig()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(
            () => WireGuard.ConnectAsync(WireGuard.BuildConfig(Connection(""), "CLIENTPRIV=")));
        // The message is a fixed prefix plus the first error line the engine reports for the empty
        // PublicKey.
        Assert.Equal("Could not start the tunnel: Invalid configuration: A [Peer] section has no PublicKey", e.Message);
        Assert.False(File.Exists(WireGuard.ConfPath));
        Assert.False(WireGuard.ServiceExists());
    }

    [Fact]
    public async Task ConnectWithoutTheEngineThrows()
    {
        Environment.SetEnvironmentVariable("DORVOLOR_WG_DIR", Directory.CreateTempSubdirectory("dorvolor-empty").FullName);
        // The empty folder has no engine, and the installed check fails before the config is used,
        // so a bare [Interface] is enough.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => WireGuard.ConnectAsync("[Interface]"));
        Assert.Equal("WireGuard is not installed.", e.Message);
    }

    [Fact]
    public async Task StatsSumPeersAndTakeTheLatestHandshake()
    {
        var dir = Directory.CreateTempSubdirectory("dorvolor-wg").FullName;
        var wg = Path.Combine(dir, "wg.exe");
        // The script prints a wg dump: an interface line with four fields, then peer lines. The
        // short line is skipped. The sixth fields of the two peer lines sum to 150 and the seventh
        // to 15. The later handshake, 1700000000, is kept over 1600000000.
        File.WriteAllText(wg, "#!/bin/sh\nprintf 'priv\\tpub\\t0\\toff\\n" +
            "p1\\t(none)\\t1.2.3.4:51820\\t0.0.0.0/0\\t1700000000\\t100\\t10\\toff\\n" +
            "short\\tline\\n" +
            "p2\\t(none)\\t5.6.7.8:51820\\t::/0\\t1600000000\\t50\\t5\\t25\\n'\n");
        // Without the execute bit the script could not be started as a process.
        File.SetUnixFileMode(wg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("DORVOLOR_WG_DIR", dir);
        Assert.Equal(new TunnelStats(150, 15, DateTimeOffset.FromUnixTimeSeconds(1700000000)), await WireGuard.GetStatsAsync());
    }
}
