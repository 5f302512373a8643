/*
 * Stand-in for System.ServiceProcess.ServiceController (Windows service manager) on non-Windows
 * builds, with only the members XmlAktar.Guncelleyici calls. A service is a local process: Start runs the command
 * line in the environment variable SERVIS_<name> through /bin/sh -c (use "exec" so the signal
 * reaches the program itself) and writes its process id to <name>.pid in SERVIS_KLASORU (default:
 * the temp folder). The service is Running while that id names a live process, Stopped otherwise;
 * Stop sends SIGTERM. A process started by hand counts once its id is written to that file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceController : IDisposable
{
    private const int SIGTERM = 15;

    private readonly string _ad;
    private ServiceControllerStatus? _durum;
    private bool _durduruluyor;

    public ServiceController(string name) => _ad = name;

    private string KimlikDosyasi => Path.Combine(
        Environment.GetEnvironmentVariable("SERVIS_KLASORU") is { Length: > 0 } k ? k : Path.GetTempPath(),
        _ad + ".pid");

    /// <summary>Read once and kept until <see cref="Refresh"/>, as the Windows class does.</summary>
    public ServiceControllerStatus Status => _durum ??= Calisan() is null
        ? ServiceControllerStatus.Stopped
        : _durduruluyor ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;

    public void Refresh() => _durum = null;

    public void Start()
    {
        if (Calisan() is not null)
            throw new InvalidOperationException($"Service {_ad} is already running.");
        string komut = Environment.GetEnvironmentVariable("SERVIS_" + _ad) is { Length: > 0 } k
            ? k
            : throw new InvalidOperationException($"Service {_ad} was not found: SERVIS_{_ad} is not set.");

        ProcessStartInfo bilgi = new("/bin/sh") { UseShellExecute = false };
        bilgi.ArgumentList.Add("-c");
        bilgi.ArgumentList.Add(komut);
        using Process surec = Process.Start(bilgi)!;
        Directory.CreateDirectory(Path.GetDirectoryName(KimlikDosyasi)!);
        File.WriteAllText(KimlikDosyasi, surec.Id.ToString());
        _durduruluyor = false;
        _durum = null;
    }

    public void Stop()
    {
        int pid = Calisan() ?? throw new InvalidOperationException($"Service {_ad} is not running.");
        if (kill(pid, SIGTERM) != 0)
            throw new InvalidOperationException($"Service {_ad} could not be stopped (errno {Marshal.GetLastPInvokeError()}).");
        _durduruluyor = true;
        _durum = null;
    }

    /// <summary>The id in the service's pid file when it names a live process.</summary>
    private int? Calisan()
    {
        if (!File.Exists(KimlikDosyasi) || !int.TryParse(File.ReadAllText(KimlikDosyasi).Trim(), out int pid))
            return null;
        try
        {
            using Process surec = Process.GetProcessById(pid);
            return surec.HasExited ? null : pid;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public void Dispose() { }
}
