namespace DorvoLor.Services;

/// <summary>The connection that the API hands the client; WireGuard.BuildConfig renders it.</summary>
public sealed class ConnectionDto
{
    public string Address { get; set; } = "";
    public string? Dns { get; set; }
    public int Mtu { get; set; }
    public string ServerPublicKey { get; set; } = "";
    public string? PresharedKey { get; set; }
    public string AllowedIps { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public int Keepalive { get; set; }
}

public static class ApiClient
{
    /// <summary>The library's version, as the build file sets it; sent in the User-Agent.</summary>
    public static string AppVersion { get; } =
        typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
