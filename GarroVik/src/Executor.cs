/*
 * Runs as a Windows service. On start it launches a background thread that reads settings from the
 * executable's .config file, works out one machine identity and configures .NET Remoting from that
 * same file. The thread then registers the machine with a GarrodexManagerObj and pings it forever.
 * After a ping whose returned value has grown, it may restart the ZendeFen service with an
 * "update" argument. PingManager writes the settings fields before anything reads them, and
 * MachineNames[0] is the identity passed to every manager call, including the removal done on stop
 * and shutdown.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Xml;
using System.Threading;
using GarrodexGrid;
using System.Windows.Forms;

namespace GarroVik
{
	public class Executor : System.ServiceProcess.ServiceBase
	{
        private System.ComponentModel.Container components = null;
        private System.Threading.Thread PingManagerThread = null;
        private GarrodexGrid.GarrodexManagerObj oManager = null;
        /// <summary>
        /// Selects an IP address instead of the host name as the identity; it is set true only when
        /// the config value is exactly "1".
        /// </summary>
        private bool use_ip = false;
        /// <summary>
        /// getMachineNames adds at most one entry per call, and PingManager calls it only while the
        /// collection is empty, so normally just index 0 exists.
        /// </summary>
        StringCollection MachineNames = new StringCollection();
        /// <summary>
        /// Stays 1 until getMachineNames replaces it with Environment.ProcessorCount.
        /// </summary>
        private int m_nbProcs = 1;
        private string m_keywords = "";
        private string library_path = "";
        /// <summary>
        /// Can only be switched off by config; it is copied to Tracer.use_log once the config loop
        /// ends.
        /// </summary>
        bool use_log = true;
        /// <summary>
        /// Seconds between pings; the default 180 becomes a 180,000 ms sleep.
        /// </summary>
        private int wait_ping = 180;

		public Executor()
		{
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
		}

        /// <summary>
        /// Fills MachineNames with either the host name or the first usable IPv4 address; on any
        /// failure it logs, leaves the collection unchanged and lets PingManager retry.
        /// </summary>
        private void getMachineNames()
        {
            try
            {
                m_nbProcs = Environment.ProcessorCount;
                Tracer.Msg("nbProcs=" + m_nbProcs.ToString());
                string ret = "";
                if (use_ip)
                {
                    // For each network card
                    IPHostEntry iphostentry = Dns.GetHostEntry(Dns.GetHostName());
                    IPAddress[] ipAddress = iphostentry.AddressList;
                    if (ipAddress.Length > 0)
                    {
                        for (int idx = 0; idx < ipAddress.Length; idx++)
                        {
                            ret = ipAddress[idx].ToString();
                            if (ret == "127.0.0.1" || ipAddress[idx].AddressFamily != AddressFamily.InterNetwork)
                            {
                                ret = "";
                            }
                            if (ret != "")
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        ret = "";
                    }
                }
                else
                {
                    ret = Environment.MachineName;
                }
                // An empty result adds nothing, which keeps the caller's retry loop going.
                if (ret != "")
                {
                    MachineNames.Add(ret);
                }
            }
            catch (Exception)
            {
                Tracer.Msg("Can't get executor name or IP");
            }
        }

        /// <summary>
        /// Body of the background thread. It runs config load, priority, identity, remoting setup,
        /// registration and then the endless ping loop, and it kills the process when the config or
        /// remoting setup cannot be loaded.
        /// </summary>
        private void PingManager()
        {
            try
            {
                string configFile = "";
                string exe_env_proc_priority = "NORMAL";
                int nbtries = 0;
                // There are at most five attempts. The 60 s wait comes before every attempt but
                // the first, so giving up takes about four minutes.
                while (nbtries < 5)
                {
                    try
                    {
                        if (nbtries > 0)
                        {
                            Thread.Sleep(60000);
                        }
                        configFile = Application.ExecutablePath + ".config";
                        // A missing file counts as a failed attempt; only a completed read reaches
                        // the break with nbtries below 5.
                        if (File.Exists(configFile) == true)
                        {
                            XmlDocument doc = new XmlDocument();
                            // With no resolver, loading resolves no external resources referenced
                            // by the file.
                            doc.XmlResolver = null;
                            doc.Load(configFile);
                            System.Xml.XmlNode root;
                            XmlNodeList l;
                            root = doc.DocumentElement;
                            l = root.SelectNodes("/configuration/appSettings/add[@key=\"use_ip\"]");
                            if (l.Count > 0)
                            {
                                // Any value other than "1", including "true", turns the option
                                // off.
                                if (l[0].Attributes["value"].Value != "1")
                                {
                                    use_ip = false;
                                }
                                else
                                {
                                    use_ip = true;
                                }
                            }
                            l = root.SelectNodes("/configuration/appSettings/add[@key=\"use_log\"]");
                            if (l.Count > 0)
                            {
                                if (l[0].Attributes["value"].Value != "1")
                                {
                                    use_log = false;
                                }
                            }
                            l = root.SelectNodes("/configuration/appSettings/add[@key=\"keywords\"]");
                            if (l.Count > 0)
                            {
                                m_keywords = l[0].Attributes["value"].Value.Trim();
                            }
                            l = root.SelectNodes("/configuration/appSettings/add[@key=\"process_priority\"]");
                            if (l.Count > 0)
                            {
                                // Upper-casing makes the NORMAL/HIGH/LOW match below
                                // case-insensitive.
                                exe_env_proc_priority = l[0].Attributes["value"].Value.ToUpper();
                            }
                            l = root.SelectNodes("/configuration/appSettings/add[@key=\"wait_ping\"]");
                            if (l.Count > 0)
                            {
                                string ping;
                                ping = l[0].Attributes["value"].Value;
                                try
                                {
                                    // A non-integer value falls back to the 180 s default.
                                    wait_ping = int.Parse(ping);
                                }
                                catch (Exception)
                                {
                                    wait_ping = 180;
                                }
                            }
                            l = root.SelectNodes("/configuration/appSettings/add[@key=\"library_path\"]");
                            if (l.Count > 0)
                            {
                                library_path = l[0].Attributes["value"].Value;
                            }
                            break;
                        }
                        else
                        {
                            nbtries++;
                        }
                    }
                    catch (Exception e)
                    {
                        // Malformed XML, or an add element without a value attribute, lands here
                        // and uses up an attempt.
                        Tracer.Msg(e.Message);
                        nbtries++;
                    }
                }
                // Set only after the loop, so messages logged while reading the file follow
                // Tracer's earlier setting.
                Tracer.use_log = use_log;
                if (nbtries >= 5)
                {
                    Tracer.Msg("nbtries>=5");
                    Process.GetCurrentProcess().Kill();
                }
                try
                {
                    // HIGH maps to AboveNormal and LOW to BelowNormal; any other value leaves the
                    // priority unchanged.
                    if (exe_env_proc_priority == "NORMAL")
                    {
                        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                    }
                    else if (exe_env_proc_priority == "HIGH")
                    {
                        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
                    }
                    else if (exe_env_proc_priority == "LOW")
                    {
                        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                }
                catch (Exception e)
                {
                    Tracer.Msg(e.Message);
                }
                // Zero marks "no ping yet", which forces a library check after the first
                // successful ping.
                long OldPing = 0;
                nbtries = 0;
                // Up to 20 tries with a 30 s sleep after each failure, about ten minutes in total.
                // Execution continues even if no identity was found.
                while (MachineNames.Count == 0 && nbtries < 20)
                {
                    nbtries++;
                    getMachineNames();
                    if (MachineNames.Count == 0)
                    {
                        Thread.Sleep(30000);
                    }
                }
                if (MachineNames.Count == 0)
                {
                    Tracer.Msg("Can't get machine name or IP");
                }
                bool remoteConfLoaded = false;
                try
                {
                    // configFile still holds the path from the read loop. The same file supplies
                    // both the appSettings and the remoting client configuration, which
                    // GarrodexManagerObj relies on.
                    RemotingConfiguration.Configure(configFile, false);
                    remoteConfLoaded = true;
                }
                catch (Exception e)
                {
                    Tracer.Msg(e.Message);
                }
                if (remoteConfLoaded == true)
                {
                    Tracer.Msg("RemoteConfiguration loaded");
                }
                else
                {
                    Tracer.Msg("Couldn't load RemoteConfiguration : process will be killed");
                }
                if (remoteConfLoaded == false)
                {
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    try
                    {
                        // Any failure here, whether in construction or registration, is logged and
                        // leaves oManager null, so the loop constructs a fresh one.
                        oManager = new GarrodexManagerObj();
                        oManager.addMachine(MachineNames[0], m_nbProcs, m_keywords);
                    }
                    catch (Exception e)
                    {
                        Tracer.Msg(e.Message);
                        oManager = null;
                    }
                    Exception current_error = null;
                    // Holds the last logged error text, so a repeated identical error is logged
                    // only once.
                    string sOldMess = "";
                    // Refreshed after each successful ping.
                    long nLastPing = DateTime.Now.Ticks;
                    while (true)
                    {
                        // Sleeping comes first, so the first ping happens wait_ping seconds after
                        // registration.
                        Thread.Sleep(wait_ping * 1000);
                        // 10 h × 3600 s × 10,000,000 ticks per second = 360,000,000,000 ticks.
                        // The process ends once no ping has succeeded for 10 hours.
                        if (DateTime.Now.Ticks - nLastPing > 10 * 60 * 60 * 1000L * 10000)
                        {
                            Process.GetCurrentProcess().Kill();
                        }
                        current_error = null;
                        try
                        {
                            // Rebuilt here only after the outer catch discarded it.
                            if (oManager == null)
                            {
                                oManager = new GarrodexManagerObj();
                            }
                            long LastPing = 0;
                            try
                            {
                                // A failed ping leaves nLastPing unchanged, so the ten-hour limit
                                // keeps running across consecutive failures.
                                LastPing = oManager.pingMachine(MachineNames[0], m_nbProcs, m_keywords);
                                nLastPing = DateTime.Now.Ticks;
                                // The library check runs on the first ping or when the returned
                                // value grows: going from 5 to 6 triggers it, while 5 to 5 does
                                // not.
                                if (OldPing == 0 || LastPing > OldPing)
                                {
                                    if (testUpdateLibrary() == true)
                                    {
                                        Tracer.Msg("Library changed : an update has to be done.");
                                        // ZendeFen is restarted only if it is running: stop, wait
                                        // without a timeout for Stopped, then start with "update".
                                        // If it is stopped, nothing happens.
                                        using (ServiceController ZendeFen = new ServiceController("ZendeFen"))
                                        {
                                            if (ZendeFen.Status.Equals(ServiceControllerStatus.Running))
                                            {
                                                ZendeFen.Stop();
                                                ZendeFen.WaitForStatus(ServiceControllerStatus.Stopped);
                                                ZendeFen.Start(new string[] { "update" });
                                            }
                                        }
                                    }
                                }
                                // Updated after every successful ping, even when the value did not
                                // grow.
                                OldPing = LastPing;
                            }
                            catch (Exception ex1)
                            {
                                // Ping and update errors keep the existing oManager; only failures
                                // outside this inner try discard it.
                                current_error = ex1;
                            }
                        }
                        catch (Exception e)
                        {
                            current_error = e;
                            oManager = null;
                        }
                        if (current_error != null)
                        {
                            if (current_error.Message != sOldMess)
                            {
                                Tracer.Msg(current_error.Message);
                                sOldMess = current_error.Message;
                            }
                        }
                        else
                        {
                            // After recovering from an error, "Connection to Manager ok" is logged
                            // once and the stored message is cleared.
                            if (sOldMess != "")
                            {
                                if (oManager != null)
                                {
                                    Tracer.Msg("Connection to Manager ok");
                                    sOldMess = "";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reaching here ends the thread, so no further pings are sent while the service
                // keeps running.
                Tracer.Msg(e.Message);
            }
        }

        /// <summary>
        /// Returns true as soon as any top-level file in library_path is missing from the
        /// executable's directory or has a different last write time. It returns false when
        /// library_path is empty or absent, and on any error.
        /// </summary>
        private bool testUpdateLibrary()
        {
            bool ret = false;
            try
            {
                if (library_path != "" && Directory.Exists(library_path) == true)
                {
                    string main_path = Path.GetDirectoryName(Application.ExecutablePath);
                    DirectoryInfo libraryDir = new DirectoryInfo(library_path);
                    foreach (FileInfo libFile in libraryDir.GetFiles())
                    {
                        // Joined with a backslash, which assumes Windows path syntax.
                        string mainFile = main_path + "\\" + libFile.Name;
                        if (File.Exists(mainFile) == false)
                        {
                            ret = true;
                        }
                        else
                        {
                            DateTime dt = File.GetLastWriteTime(mainFile);
                            // Inequality, not "newer", so a library file older than the installed
                            // copy also counts as a change.
                            if (dt != libFile.LastWriteTime)
                            {
                                ret = true;
                            }
                        }
                        if (ret == true)
                        {
                            break;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Tracer.Msg(e.Message);
                ret = false;
            }
            return ret;
        }

		// The main entry point for the process
		static void Main()
		{
            System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			// ServiceBase.Run blocks and hands control to the Service Control Manager, which then
			// calls OnStart.
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Executor() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
            
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            components = new System.ComponentModel.Container();
            // 
            // Executor
            // 
            this.ServiceName = "GarroVik";
            this.CanShutdown = true;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            // Owned components are released only on an explicit Dispose, not from finalization.
            if (disposing == true)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
            // Returns right away with the work on a background thread; as a background thread it
            // does not keep the process alive.
            try
            {
                PingManagerThread = new Thread(new ThreadStart(PingManager));
                PingManagerThread.IsBackground = true;
                PingManagerThread.Start();
            }
            catch(Exception)
            {
                // If the thread cannot be started, the service still reports as started but never
                // pings.
                oManager = null;
            }
		}

        /// <summary>
        /// Unregisters MachineNames[0], building a manager object if none exists; every failure,
        /// including an empty MachineNames, is only logged.
        /// </summary>
        private void removeFromManager()
        {
            try
            {
                if (oManager == null)
                {
                    oManager = new GarrodexManagerObj();
                }
                oManager.removeMachine(MachineNames[0]);
            }
            catch (Exception e)
            {
                Tracer.Msg(e.Message);
            }
        }

        protected override void OnStop()
        {
            // The ping thread is not stopped here; being a background thread, it ends with the
            // process.
            removeFromManager();
        }

        protected override void OnShutdown()
        {
            removeFromManager();
            // The process is killed right after unregistering, without waiting for the ping
            // thread.
            Process.GetCurrentProcess().Kill();
        }

	}
}
