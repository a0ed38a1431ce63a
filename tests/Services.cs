/*
 * Gives each test instance its own temporary copy of the built output directory, edits that copy's
 * GarroVik.exe.config by XPath, and runs the manager and services as child processes. The
 * manager's standard output is appended line by line to a shared buffer under a lock, so
 * ManagerSaid can count lines while the reader thread keeps adding. A service counts as started
 * once a .lock file named after its exe appears in the copy. Stopping it reads a pid from that
 * file and sends SIGTERM. Dispose kills a still-running manager and deletes the whole copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

// Runs the built programs from a temporary copy of bin/, services through stubs/service.sh.
class Services : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A random file name under the temp directory gives each instance its own directory.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly StringBuilder managerOutput = new StringBuilder();
    Process manager;

    public Services()
    {
        Directory.CreateDirectory(Dir);
        foreach (string file in Directory.GetFiles(Bin))
        {
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        }
        // A log that the README's service commands left in bin/ is not this run's.
        File.Delete(Log);
    }

    public string Config { get { return Path.Combine(Dir, "GarroVik.exe.config"); } }

    public string Log { get { return Path.Combine(Dir, "mono-service.exe.log"); } }

    public void Set(string key, string value)
    {
        Edit("/configuration/appSettings/add[@key=\"" + key + "\"]/@value", value);
    }

    public void Edit(string xpath, string value)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(Config);
        // SelectSingleNode returns null when nothing matches, so setting Value then throws
        // NullReferenceException.
        doc.SelectSingleNode(xpath).Value = value;
        doc.Save(Config);
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused port; the listener is stopped at once so the caller
        // can bind that port itself.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void StartManager(int port)
    {
        manager = Run("mono", Path.Combine(Dir, "GarrodexManager.exe") + " " + port);
        // The handler is attached before BeginOutputReadLine so no early line is lost; the null
        // Data at end of stream only appends an empty line.
        manager.OutputDataReceived += (sender, e) => { lock (managerOutput) managerOutput.AppendLine(e.Data); };
        manager.BeginOutputReadLine();
        // Waiting for the listening line ensures the manager's channel is registered before any
        // executor is pointed at it.
        WaitFor(() => ManagerSaid("Manager listening") == 1);
    }

    // Counts the manager's lines that start with the text.
    public int ManagerSaid(string text)
    {
        lock (managerOutput)
        {
            // This is a prefix match, so "pingMachine" counts every ping line whatever follows; a
            // trailing carriage return on a line does not affect StartsWith.
            return managerOutput.ToString().Split('\n').Count(line => line.StartsWith(text));
        }
    }

    public Process StartService(string exe, string args)
    {
        // The script is found relative to the original output directory, one level up, not inside
        // the copy.
        string script = Path.Combine(Bin, "..", "stubs", "service.sh");
        Process service = Run("bash", script + " " + Path.Combine(Dir, exe) + " " + args);
        WaitFor(() => File.Exists(Path.Combine(Dir, exe + ".lock")));
        return service;
    }

    public void StopService(Process service, string exe)
    {
        string pid = File.ReadAllText(Path.Combine(Dir, exe + ".lock")).Trim();
        // Waiting for kill only ensures the signal was sent; the service itself then gets 20
        // seconds to exit.
        Run("kill", "-TERM " + pid).WaitForExit();
        Assert.True(service.WaitForExit(20000));
    }

    public static void WaitFor(Func<bool> condition)
    {
        // The condition is checked before each sleep, so a true condition returns at once;
        // otherwise up to 200 sleeps of 100 ms, about 20 seconds, end with "timed out".
        for (int i = 0; !condition(); i++)
        {
            Assert.True(i < 200, "timed out");
            Thread.Sleep(100);
        }
    }

    static Process Run(string file, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        return Process.Start(info);
    }

    public void Dispose()
    {
        if (manager != null && !manager.HasExited)
        {
            manager.Kill();
        }
        // The recursive delete also removes the edited config, logs, lock files and any library
        // made inside the copy.
        Directory.Delete(Dir, true);
    }
}
