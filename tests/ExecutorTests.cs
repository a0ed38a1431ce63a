using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using GarroVik;
using Xunit;

public class ExecutorTests
{
    [Fact]
    public void ExecutorRegistersPingsAndUnregistersWithTheManager()
    {
        using (Services services = new Services())
        {
            int managerPort = Services.FreePort();
            string library = Path.Combine(services.Dir, "library");
            Directory.CreateDirectory(library);
            File.WriteAllText(Path.Combine(library, "calc.dll"), "new");
            services.Set("wait_ping", "1");
            services.Set("keywords", "pi");
            services.Set("library_path", library);
            services.Edit("//wellknown/@url", "tcp://localhost:" + managerPort + "/GarrodexManagerObj");
            services.Edit("//channel[@name=\"server\"]/@port", Services.FreePort().ToString());
            services.StartManager(managerPort);

            Process executor = services.StartService("GarroVik.exe", "");
            Services.WaitFor(() => services.ManagerSaid("pingMachine") && File.Exists(services.Log)
                && File.ReadAllText(services.Log).Contains("Library changed : an update has to be done."));
            services.StopService(executor, "GarroVik.exe");

            Services.WaitFor(() => services.ManagerSaid("removeMachine " + Environment.MachineName));
            Assert.True(services.ManagerSaid("addMachine " + Environment.MachineName + " " + Environment.ProcessorCount + " pi"));
            Assert.True(services.ManagerSaid("pingMachine " + Environment.MachineName + " " + Environment.ProcessorCount + " pi"));
        }
    }

    [Fact]
    public void InstallerInstallsTheExecutorStartingAutomatically()
    {
        ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal(new Executor().ServiceName, installer.ServiceName);
        Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
    }
}
