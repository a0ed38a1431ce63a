/*
 * Runs as a Windows service that, on start, hands its work to a background thread. The thread
 * reads the config file next to the executable, passes its logging setting to Tracer and, if the
 * service was started with the argument "update", copies files from the configured library
 * directory into the executable's directory. It then loops forever, waking every 400000 ms to
 * refresh a controller for the service named "GarroVik". OnStart sets bRestartForUpdate before it
 * starts the thread, so the thread sees the flag.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.IO;

using System.Configuration.Install;
using System.ComponentModel;
using System.Xml;
using System.Windows.Forms;

namespace GarroVik {
	public class ZendeFen : ServiceBase {
		private System.ComponentModel.Container components;

		string library_path="";
		bool use_log=true;

		bool bRestartForUpdate=false;
		public ZendeFen() {
			InitializeComponent();
		}

		// Updates the library
		void updateLibrary() {
			try {
				// An empty or missing library_path skips copying; only the directory's top-level
				// files are checked.
				if(library_path!="" && Directory.Exists(library_path)) {
					string dirto=Path.GetDirectoryName(Application.ExecutablePath);
					DirectoryInfo dirfrom=new DirectoryInfo(library_path);
					foreach(FileInfo fi in dirfrom.GetFiles()) {
						bool bcopy=false;
						string pathto=dirto+"\\"+fi.Name;
						if(!File.Exists(pathto)) {
							bcopy=true;
						} else {
							DateTime tm=File.GetLastWriteTime(pathto);
							// A write time that differs in either direction triggers a copy;
							// stamping the copy with the source time below makes the two times
							// match on the next run.
							if(tm!=fi.LastWriteTime) {
								bcopy=true;
							}
						}
						if(bcopy) {
							Tracer.Msg("Copying "+fi.Name+" from library");
							File.Copy(fi.FullName, pathto, true);
							File.SetLastWriteTime(pathto, fi.LastWriteTime);
						}
					}
				}
			} catch(Exception ex) {
				Tracer.Msg(ex.Message);
			}
		}
		void UpdateLibraryThread() {
			try {
				string cf=Path.GetDirectoryName(Application.ExecutablePath)+"\\GarroVik.exe.config";
				XmlDocument doc;
				XmlNode node;
				XmlNodeList nodes;
				try {
					doc=new XmlDocument();
					doc.Load(cf);
					node = doc.DocumentElement;
					nodes=node.SelectNodes("/configuration/appSettings/add[@key=\"use_log\"]");
					// Any value other than "1" turns logging off, and a missing key leaves it on;
					// a missing value attribute throws, which also skips reading library_path.
					if(nodes.Count>0 && nodes[0].Attributes["value"].Value!="1") {
						use_log=false;
					}
					nodes=node.SelectNodes("/configuration/appSettings/add[@key=\"library_path\"]");
					if(nodes.Count>0) {
						library_path=nodes[0].Attributes["value"].Value;
					}
				}catch(Exception ex) {
					Tracer.Msg(ex.Message);
				}
				// Runs even when loading failed, so the default setting still applies.
				Tracer.use_log=use_log;
				if(bRestartForUpdate) {
					updateLibrary();
				}

				System.ServiceProcess.ServiceController garroVik=new System.ServiceProcess.ServiceController("GarroVik");
				while(true) {
					// An exception here is logged and the loop continues.
					try {
						Thread.Sleep(400000);
						garroVik.Refresh();
					}catch(Exception ex) {
						Tracer.Msg(ex.Message);
					}
				}
			} catch(Exception ex) {
				Tracer.Msg(ex.Message);
			}
		}
		// The main entry point for the process
		static void Main() {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new ZendeFen() };
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
			this.ServiceName = "ZendeFen";
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		protected override void OnStart(string[] args) {
			if(args.Length>0 && args[0]=="update") {
				bRestartForUpdate=true;
			}
			Thread th=new Thread(new ThreadStart(UpdateLibraryThread));
			// As a background thread it does not keep the process alive on its own.
			th.IsBackground=true;
			th.Start();
		}
 
		protected override void OnStop() {
		}
	}
}
