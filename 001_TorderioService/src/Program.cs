using System.ServiceProcess;

namespace Torderio.Service;

/// <summary>Entry point: hands <see cref="LauncherService"/> to the service control manager.</summary>
public static class Program
{
    static void Main(string[] args) => ServiceBase.Run(new LauncherService());
}
