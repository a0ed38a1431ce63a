/*
 * Checks the executor service's conversation with the grid manager over a real TCP port, and
 * checks its installer. The manager program runs on a free port, and the executor's copied config
 * points at it. GarroVik.exe then runs as a service, and the manager's console lines show whether
 * the executor added itself once, pinged with its machine name, processor count and keywords, and
 * removed itself when stopped. The theory runs with logging on and off. The installer test needs
 * no processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using GarroVik;
using Xunit;

public class ExecutorTests
{
    [Theory]
    [InlineData("1")]
    [InlineData("0")]
    public void ExecutorRegistersPingsAndUnregistersWithTheManager(string useLog)
    {
        using (Services services = new Services())
        {
            // Two separate free ports are taken, one for the manager and one at the server channel
            // edit below, so the executor's own listener never collides with the manager's.
            int managerPort = Services.FreePort();
            string library = Path.Combine(services.Dir, "library");
            Directory.CreateDirectory(library);
            // With use_log on, the log check at the end expects the executor to report this
            // library as changed.
            File.WriteAllText(Path.Combine(library, "calc.dll"), "new");
            services.Set("use_log", useLog);
            services.Set("wait_ping", "1");
            services.Set("keywords", "pi");
            services.Set("library_path", library);
            // The host and port in this URL must match the manager started below, or the
            // executor's calls have nowhere to go.
            services.Edit("//wellknown/@url", "tcp://localhost:" + managerPort + "/GarrodexManagerObj");
            services.Edit("//channel[@name=\"server\"]/@port", Services.FreePort().ToString());
            services.StartManager(managerPort);

            Process executor = services.StartService("GarroVik.exe", "");
            // The second ping comes after the first one's library check.
            Services.WaitFor(() => services.ManagerSaid("pingMachine") >= 2);
            services.StopService(executor, "GarroVik.exe");

            // Exactly one removeMachine line carrying this machine's name must appear after the
            // stop.
            Services.WaitFor(() => services.ManagerSaid("removeMachine " + Environment.MachineName) == 1);
            string machine = Environment.MachineName + " " + Environment.ProcessorCount + " pi";
            Assert.Equal(1, services.ManagerSaid("addMachine " + machine));
            // Every ping must carry the full name, processor count and keywords, so the total
            // equals the matching count; with 3 pings, all 3 lines must match.
            Assert.Equal(services.ManagerSaid("pingMachine"), services.ManagerSaid("pingMachine " + machine));
            if (useLog == "1")
            {
                string log = File.ReadAllText(services.Log);
                Assert.Contains("RemoteConfiguration loaded", log);
                Assert.Contains("Library changed : an update has to be done.", log);
            }
            else
            {
                // The Services constructor deleted any leftover log, so a file here could only
                // come from this run.
                Assert.False(File.Exists(services.Log));
            }
        }
    }

    [Fact]
    public void InstallerInstallsTheExecutorStartingAutomatically()
    {
        // Single() throws if ProjectInstaller holds no ServiceInstaller or more than one.
        ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal(new Executor().ServiceName, installer.ServiceName);
        Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
    }
}
