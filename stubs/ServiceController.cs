/*
 * Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled
 * instead of the Windows-only package on other systems. The registry it reads is one folder under
 * the system temp folder, dorvolor-services, with a file per service name holding its state (for
 * example Running); the wireguard.exe stand-in in stubs/wireguard writes and removes those files.
 */
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    StartPending = 2,
    Running = 4,
}

public sealed class ServiceController : IDisposable
{
    private readonly string _name;

    public ServiceController(string name) => _name = name;

    /// <summary>Read anew on each call; throws, as the real one does, for a service that isn't registered.</summary>
    public ServiceControllerStatus Status
    {
        get
        {
            var file = Path.Combine(Path.GetTempPath(), "dorvolor-services", _name);
            if (!File.Exists(file))
                throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
            return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(file).Trim());
        }
    }

    public void Dispose() { }
}
