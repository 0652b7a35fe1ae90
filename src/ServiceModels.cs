/*
 * Defines three data types: a server row that raises change notifications so bound views refresh
 * when ping, load or availability change; a settings object read from and written to a JSON file
 * under the user's application data folder; and a traffic record. Settings stores the token and
 * private key only as Base64 text of per-user encrypted bytes. Its plaintext properties encrypt on
 * set and decrypt on get. Load returns defaults when the file is missing or cannot be read or
 * parsed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvoLor.Services;

public sealed class ServerItem : INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    public string Host { get; set; } = "";
    public bool Maintenance { get; set; }

    private bool _available;
    /// <summary>
    /// Each of these setters also raises the event for the derived property that reads this field,
    /// because derived getters have no setter to raise it themselves.
    /// </summary>
    public bool Available { get => _available; set { _available = value; OnChanged(); OnChanged(nameof(StatusText)); } }

    private int _load;
    public int Load { get => _load; set { _load = value; OnChanged(); OnChanged(nameof(LoadWidth)); } }

    private int? _ping;
    public int? Ping { get => _ping; set { _ping = value; OnChanged(); OnChanged(nameof(PingText)); } }

    private bool _selected;
    public bool IsSelected { get => _selected; set { _selected = value; OnChanged(); } }

    public string PingText => Ping.HasValue ? $"{Ping} ms" : "—";
    /// <summary>
    /// Load is clamped to 4..100, then scaled by 0.4. For example, 0 gives 1.6, 57 gives 22.8 and
    /// 250 gives 40.
    /// </summary>
    public double LoadWidth => Math.Max(4, Math.Min(100, Load)) * 0.4; // 40px max
    /// <summary>
    /// Maintenance takes precedence over availability. An unavailable server shows "Full", and an
    /// available one shows its city or empty text.
    /// </summary>
    public string StatusText => Maintenance ? "Maintenance" : (Available ? (string.IsNullOrWhiteSpace(City) ? "" : City) : "Full");
    public string Badge => string.IsNullOrWhiteSpace(Country) ? "??" : Country.ToUpperInvariant();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>Persisted settings; secrets are DPAPI-encrypted on disk.</summary>
public sealed class Settings
{
    public string? ServerUrlOverride { get; set; }
    public string? Email { get; set; }
    public string? TokenProtected { get; set; }
    public string? PrivateKeyProtected { get; set; }
    public int LastServerId { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool AutoConnect { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public bool CloseToTray { get; set; } = true;

    private static string PathFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorvoLor", "settings.json");

    public static Settings Load()
    {
        try
        {
            if (File.Exists(PathFile))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(PathFile)) ?? new Settings();
        }
        catch (Exception ex) { Log.Error("settings load failed", ex); }
        return new Settings();
    }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            // The text is written to a side file, which is then moved over the target. A write
            // that fails therefore leaves the previous settings file untouched.
            var tmp = PathFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, PathFile, true);
        }
        catch (Exception ex) { Log.Error("settings save failed", ex); }
    }

    private static string Protect(string s) => Convert.ToBase64String(
        System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(s),
            null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    private static string? Unprotect(string? s)
    {
        // Empty input, bad Base64 and data that fails to decrypt, such as data written under
        // another Windows user, all yield null rather than an exception.
        if (string.IsNullOrEmpty(s)) return null;
        try
        {
            return System.Text.Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(s),
                null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    /// <summary>
    /// JsonIgnore keeps the plaintext out of the file, so only the protected form is serialized.
    /// </summary>
    [JsonIgnore] public string? Token
    {
        get => Unprotect(TokenProtected);
        // Null or empty input clears the stored value instead of encrypting an empty string.
        set => TokenProtected = string.IsNullOrEmpty(value) ? null : Protect(value);
    }
    [JsonIgnore] public string? PrivateKey
    {
        get => Unprotect(PrivateKeyProtected);
        set => PrivateKeyProtected = string.IsNullOrEmpty(value) ? null : Protect(value);
    }
}

public readonly record struct TunnelStats(long Rx, long Tx, DateTimeOffset? LastHandshake);
