/*
 * Stand-in for System.ServiceProcess.ServiceControllerStatus (Windows service manager) on
 * non-Windows builds: only the states that XmlAktar.Guncelleyici and the stand-in ServiceController use, with the
 * Windows values.
 */
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StopPending = 3,
    Running = 4,
}
