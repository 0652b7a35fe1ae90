/*
 * Tests three parts on their own: the config text BuildConfig renders, the derived properties and
 * change events of ServerItem, and Settings persistence with protected secrets. Each SettingsTests
 * instance redirects XDG_CONFIG_HOME to a fresh temp folder. On this platform ApplicationData
 * resolves under XDG_CONFIG_HOME, so settings.json and log.txt both land there. Dispose restores
 * the old value and deletes the folder.
 */
using System.ComponentModel;
using DorvoLor.Services;

// Settings and the tunnel both read process-wide environment variables that the tests set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BuildConfigTests
{
    [Fact]
    public void FullConnectionGivesEveryLine()
    {
        var c = new ConnectionDto
        {
            Address = "10.8.0.2/32", Dns = "10.8.0.1", Mtu = 1420, ServerPublicKey = "SERVERPUB=",
            PresharedKey = "PSK=", AllowedIps = "0.0.0.0/0", Endpoint = "vpn.example:51820", Keepalive = 25
        };
        // The Interface lines come first, then a blank line, then the Peer lines. The trailing
        // empty string in the join means every line, the last one included, ends with
        // Environment.NewLine.
        Assert.Equal(string.Join(Environment.NewLine,
            "[Interface]", "PrivateKey = PRIV=", "Address = 10.8.0.2/32", "DNS = 10.8.0.1", "MTU = 1420", "",
            "[Peer]", "PublicKey = SERVERPUB=", "PresharedKey = PSK=", "AllowedIPs = 0.0.0.0/0",
            "Endpoint = vpn.example:51820", "PersistentKeepalive = 25", ""), WireGuard.BuildConfig(c, "PRIV="));
    }

    [Fact]
    public void ZeroAndBlankOptionalValuesLeaveTheirLinesOut()
    {
        // A whitespace-only DNS and an empty preshared key count as blank, and Mtu and Keepalive
        // keep their default 0. All four lines must be left out while the required PublicKey line
        // stays.
        var c = new ConnectionDto { Address = "10.8.0.2/32", Dns = " ", PresharedKey = "", ServerPublicKey = "S=" };
        var config = WireGuard.BuildConfig(c, "PRIV=");
        foreach (var key in new[] { "DNS", "MTU", "PresharedKey", "PersistentKeepalive" })
            Assert.DoesNotContain(key + " =", config);
        Assert.Contains("PublicKey = S=", config);
    }
}

public class ServerItemTests
{
    [Fact]
    public void SettingASourceAlsoRaisesItsDerivedProperty()
    {
        var item = new ServerItem();
        var raised = new List<string?>();
        item.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        item.Available = true;
        item.Load = 50;
        item.Ping = 12;
        // Each source property raises its own name first and then the name of the property derived
        // from it.
        Assert.Equal(new[] { "Available", "StatusText", "Load", "LoadWidth", "Ping", "PingText" }, raised);
        Assert.Equal("12 ms", item.PingText);
    }

    [Fact]
    public void LoadWidthClamps()
    {
        // The values fit 0.4 px per load point: Load 57 gives 22.8. Load 0 is raised to 1.6 and
        // Load 250 is capped at 40. The last argument compares to 6 decimal places.
        Assert.Equal(1.6, new ServerItem { Load = 0 }.LoadWidth, 6);
        Assert.Equal(22.8, new ServerItem { Load = 57 }.LoadWidth, 6);
        Assert.Equal(40, new ServerItem { Load = 250 }.LoadWidth, 6);
    }

    [Fact]
    public void StatusTextPutsMaintenanceFirstAndShowsFullWhenUnavailable()
    {
        // Maintenance wins even when the server is available. An available server shows its city,
        // and the default Available of false shows Full.
        Assert.Equal("Maintenance", new ServerItem { City = "Oslo", Available = true, Maintenance = true }.StatusText);
        Assert.Equal("Oslo", new ServerItem { City = "Oslo", Available = true }.StatusText);
        Assert.Equal("Full", new ServerItem { City = "Oslo" }.StatusText);
    }
}

public class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorvolor-settings").FullName;
    private readonly string? _before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _before);
        Directory.Delete(_dir, true);
    }

    private string SettingsFile => Path.Combine(_dir, "DorvoLor", "settings.json");

    [Fact]
    public void SaveThenLoadKeepsSecretsProtectedOnDisk()
    {
        new Settings { Email = "a@b.c", Token = "tok-secret", PrivateKey = "key-secret" }.Save();
        var loaded = Settings.Load();
        Assert.Equal(("a@b.c", "tok-secret", "key-secret"), (loaded.Email, loaded.Token, loaded.PrivateKey));
        var json = File.ReadAllText(SettingsFile);
        // The plaintext secrets must not appear anywhere in the saved JSON, only their protected
        // form.
        Assert.DoesNotContain("tok-secret", json);
        Assert.DoesNotContain("key-secret", json);
    }

    [Fact]
    public void CorruptFileLoadsAsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Load recovers from malformed JSON by returning defaults, in which AutoReconnect is true,
        // and writes the failure to log.txt through Log.Error.
        File.WriteAllText(SettingsFile, "{ not json");
        var loaded = Settings.Load();
        Assert.Null(loaded.Email);
        Assert.True(loaded.AutoReconnect);
        Assert.Contains("settings load failed", File.ReadAllText(Path.Combine(_dir, "DorvoLor", "log.txt")));
    }

    [Fact]
    public void ChangedProtectedTokenReadsAsNull()
    {
        var s = new Settings { Token = "tok-secret" };
        // TokenProtected is base64 of the protected blob, whose last byte lies in the ciphertext.
        // Flipping that byte makes Unprotect throw CryptographicException, and the Token getter
        // reads that as null.
        var blob = Convert.FromBase64String(s.TokenProtected!);
        blob[^1] ^= 1;
        s.TokenProtected = Convert.ToBase64String(blob);
        Assert.Null(s.Token);
    }
}
