// The example: keeps a private key in Settings, shows a server row, installs the engine when it is
// missing, then connects, reads the counters and disconnects. Usage: DorvoLor.Example <sample.json>
using System.Text.Json;
using DorvoLor.Services;

// Runs the example as top-level statements, in a fixed order. The connection in step 4 uses the
// private key read back from disk in step 1, so the save and the reload must come before it. An
// exception from any step goes to the one catch at the end, which prints only its message to
// standard error and returns exit code 1. A run that gets through every step returns 0.
try
{
    if (args.Length != 1) throw new ArgumentException("Usage: DorvoLor.Example <sample.json>");
    // The case-insensitive option lets camelCase JSON keys match the record's PascalCase
    // parameters. The ! only hides the nullable warning: a file holding the JSON literal null
    // yields null here, and the first member access then throws into the catch.
    var sample = JsonSerializer.Deserialize<Sample>(File.ReadAllText(args[0]),
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    Console.WriteLine("1. Settings");
    var settings = Settings.Load();
    settings.PrivateKey = sample.PrivateKey;
    settings.Save();
    // The settings are loaded a second time rather than reusing the saved object, so the
    // comparison checks what Save wrote and Load decrypted, not the copy in memory.
    var loaded = Settings.Load();
    Console.WriteLine($"   loaded private key is the same: {loaded.PrivateKey == sample.PrivateKey}");

    Console.WriteLine("2. Server");
    var server = new ServerItem { Name = sample.Server.Name, City = sample.Server.City, Country = sample.Server.Country };
    // The handler is attached after the object initializer, so Name, City and Country print
    // nothing and only the three assignments below print change lines.
    server.PropertyChanged += (_, e) => Console.WriteLine($"   changed: {e.PropertyName}");
    server.Available = sample.Server.Available;
    server.Load = sample.Server.Load;
    server.Ping = sample.Server.Ping;
    Console.WriteLine($"   {server.Name}: [{server.Badge}] {server.StatusText}, ping {server.PingText}, load bar {server.LoadWidth}px");

    Console.WriteLine("3. Engine");
    // The tests show that a null source makes the installer fetch the newest release from its
    // listing.
    if (!WireGuard.IsInstalled) await WireGuard.InstallEngineAsync(null, new ConsoleProgress());
    Console.WriteLine($"   installed: {WireGuard.IsInstalled}");

    Console.WriteLine("4. Connect");
    await WireGuard.ConnectAsync(WireGuard.BuildConfig(sample.Connection, loaded.PrivateKey!));
    Console.WriteLine($"   running: {WireGuard.IsRunning()}, service exists: {WireGuard.ServiceExists()}");
    Console.WriteLine($"   stats: {await WireGuard.GetStatsAsync()}");

    Console.WriteLine("5. Disconnect");
    await WireGuard.DisconnectAsync();
    // GetStatsAsync returns null once the tunnel is gone, so the null case is printed as none.
    Console.WriteLine($"   running: {WireGuard.IsRunning()}, stats: {(await WireGuard.GetStatsAsync())?.ToString() ?? "none"}");
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

record SampleServer(string Name, string City, string Country, bool Available, int Load, int? Ping);
record Sample(SampleServer Server, ConnectionDto Connection, string PrivateKey);

/// <summary>
/// Report writes straight away on the calling thread, so progress lines interleave in order with
/// the rest of the output. Progress&lt;T&gt;, by contrast, posts each report to a captured context
/// or the thread pool.
/// </summary>
sealed class ConsoleProgress : IProgress<string>
{
    public void Report(string value) => Console.WriteLine("   " + value);
}
