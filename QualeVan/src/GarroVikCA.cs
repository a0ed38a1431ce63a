/*
 * Edits selected settings in the GarroVik.exe.config file beside this executable, then can start
 * two Windows services. GarroVikCA_Load finds each setting's XML node, keeps a reference to it and
 * copies its value into a control. btnOk_Click writes the control values back through those same
 * references, saves the document and closes the dialog. Settings missing from the file are neither
 * added nor changed. The manager URL is split into prefix, host, port and suffix at load, and
 * rebuilt from those parts on save.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.ServiceProcess;
namespace QualeVan
	{
	/// <summary>
	/// Summary description for GarroVikCA.
	/// </summary>
	public class GarroVikCA : System.Windows.Forms.Form
		{
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.TextBox editManagerName;
		private System.Windows.Forms.Label labManagerName;
		private System.Windows.Forms.TextBox editManagerPort;
		private System.Windows.Forms.TextBox editExecutorPort;
		private System.Windows.Forms.TextBox editUpdateDirectory;
		private System.Windows.Forms.Label labManagerPort;
		private System.Windows.Forms.Label labExecutorPort;
		private System.Windows.Forms.Label labUpdateDirectory;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.FolderBrowserDialog openDirectory;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The node fields below point into this document, so assigning their attributes changes
		/// what docXml.Save writes.
		/// </summary>
		private System.Xml.XmlDocument docXml = null;
		private System.Xml.XmlNode nodeIP = null;
		private System.Xml.XmlNode nodeManager = null;
		private System.Xml.XmlNode nodeLog = null;
		private System.Xml.XmlNode nodeUpdate = null;
		private System.Windows.Forms.CheckBox chkUseIp;
		private System.Windows.Forms.CheckBox chkUseLog;
		private System.Windows.Forms.CheckBox chkAutoStart;
		private System.Xml.XmlNode nodeTcpServer = null;
		/// <summary>
		/// The URL parts around host:port. startManager stays empty when the URL cannot be split,
		/// and btnOk_Click then leaves the url attribute unchanged.
		/// </summary>
		private string endManager = "";
		private string startManager = "";
		private string configFilePath = "";
		public GarroVikCA()
			{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.editManagerName = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.chkUseIp = new System.Windows.Forms.CheckBox();
			this.chkUseLog = new System.Windows.Forms.CheckBox();
			this.labManagerName = new System.Windows.Forms.Label();
			this.chkAutoStart = new System.Windows.Forms.CheckBox();
			this.editManagerPort = new System.Windows.Forms.TextBox();
			this.editExecutorPort = new System.Windows.Forms.TextBox();
			this.editUpdateDirectory = new System.Windows.Forms.TextBox();
			this.labManagerPort = new System.Windows.Forms.Label();
			this.labExecutorPort = new System.Windows.Forms.Label();
			this.labUpdateDirectory = new System.Windows.Forms.Label();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.openDirectory = new System.Windows.Forms.FolderBrowserDialog();
			this.SuspendLayout();
			// 
			// editManagerName
			// 
			this.editManagerName.Location = new System.Drawing.Point(104, 8);
			this.editManagerName.Name = "editManagerName";
			this.editManagerName.TabIndex = 0;
			this.editManagerName.Text = "";
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(344, 184);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(64, 24);
			this.btnOk.TabIndex = 1;
			this.btnOk.Text = "Ok";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// chkUseIp
			// 
			this.chkUseIp.Location = new System.Drawing.Point(104, 144);
			this.chkUseIp.Name = "chkUseIp";
			this.chkUseIp.Size = new System.Drawing.Size(224, 16);
			this.chkUseIp.TabIndex = 2;
			this.chkUseIp.Text = "Use ip adress instead of machine name";
			// 
			// chkUseLog
			// 
			this.chkUseLog.Location = new System.Drawing.Point(104, 168);
			this.chkUseLog.Name = "chkUseLog";
			this.chkUseLog.Size = new System.Drawing.Size(120, 16);
			this.chkUseLog.TabIndex = 3;
			this.chkUseLog.Text = "Use log file";
			// 
			// labManagerName
			// 
			this.labManagerName.Location = new System.Drawing.Point(16, 8);
			this.labManagerName.Name = "labManagerName";
			this.labManagerName.Size = new System.Drawing.Size(80, 16);
			this.labManagerName.TabIndex = 4;
			this.labManagerName.Text = "Manager name";
			this.labManagerName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// chkAutoStart
			// 
			this.chkAutoStart.Checked = true;
			this.chkAutoStart.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoStart.Location = new System.Drawing.Point(104, 192);
			this.chkAutoStart.Name = "chkAutoStart";
			this.chkAutoStart.Size = new System.Drawing.Size(200, 16);
			this.chkAutoStart.TabIndex = 5;
			this.chkAutoStart.Text = "Start GarroVik after installation";
			// 
			// editManagerPort
			// 
			this.editManagerPort.Location = new System.Drawing.Point(104, 32);
			this.editManagerPort.Name = "editManagerPort";
			this.editManagerPort.Size = new System.Drawing.Size(56, 20);
			this.editManagerPort.TabIndex = 6;
			this.editManagerPort.Text = "9001";
			// 
			// editExecutorPort
			// 
			this.editExecutorPort.Location = new System.Drawing.Point(104, 56);
			this.editExecutorPort.Name = "editExecutorPort";
			this.editExecutorPort.Size = new System.Drawing.Size(56, 20);
			this.editExecutorPort.TabIndex = 7;
			this.editExecutorPort.Text = "9000";
			// 
			// editUpdateDirectory
			// 
			this.editUpdateDirectory.Location = new System.Drawing.Point(8, 116);
			this.editUpdateDirectory.Name = "editUpdateDirectory";
			this.editUpdateDirectory.Size = new System.Drawing.Size(400, 20);
			this.editUpdateDirectory.TabIndex = 8;
			this.editUpdateDirectory.Text = "";
			// 
			// labManagerPort
			// 
			this.labManagerPort.Location = new System.Drawing.Point(16, 32);
			this.labManagerPort.Name = "labManagerPort";
			this.labManagerPort.Size = new System.Drawing.Size(80, 16);
			this.labManagerPort.TabIndex = 9;
			this.labManagerPort.Text = "Manager port";
			this.labManagerPort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// labExecutorPort
			// 
			this.labExecutorPort.Location = new System.Drawing.Point(16, 56);
			this.labExecutorPort.Name = "labExecutorPort";
			this.labExecutorPort.Size = new System.Drawing.Size(80, 16);
			this.labExecutorPort.TabIndex = 10;
			this.labExecutorPort.Text = "Executor port";
			this.labExecutorPort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// labUpdateDirectory
			// 
			this.labUpdateDirectory.Location = new System.Drawing.Point(8, 96);
			this.labUpdateDirectory.Name = "labUpdateDirectory";
			this.labUpdateDirectory.Size = new System.Drawing.Size(88, 16);
			this.labUpdateDirectory.TabIndex = 11;
			this.labUpdateDirectory.Text = "Update directory";
			this.labUpdateDirectory.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(104, 88);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(64, 24);
			this.btnBrowse.TabIndex = 12;
			this.btnBrowse.Text = "Browse";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// openDirectory
			// 
			this.openDirectory.ShowNewFolderButton = false;
			this.openDirectory.Description = "Select update directory";
			// 
			// GarroVikCA
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(418, 216);
			this.ControlBox = false;
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.labUpdateDirectory);
			this.Controls.Add(this.labExecutorPort);
			this.Controls.Add(this.labManagerPort);
			this.Controls.Add(this.editUpdateDirectory);
			this.Controls.Add(this.editExecutorPort);
			this.Controls.Add(this.editManagerPort);
			this.Controls.Add(this.chkAutoStart);
			this.Controls.Add(this.labManagerName);
			this.Controls.Add(this.chkUseLog);
			this.Controls.Add(this.chkUseIp);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.editManagerName);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GarroVikCA";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "GarroVik Setup";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.GarroVikCA_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
			{
			// Load fires before the form is first shown, so the controls are filled from the file
			// before the user sees them.
			Application.Run(new GarroVikCA());
			}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Each null check skips a setting that GarroVikCA_Load did not find in the file.
				if (nodeIP!=null)
				{
					if (chkUseIp.Checked)
					{
						// Flags are stored as "1" or "0". Load treats any value other than "1" as
						// unchecked.
						nodeIP.Attributes["value"].Value = "1";
					}
					else
					{
						nodeIP.Attributes["value"].Value = "0";
					}
				}
				if (nodeLog!=null)
				{
					if (chkUseLog.Checked)
					{
						nodeLog.Attributes["value"].Value = "1";
					}
					else
					{
						nodeLog.Attributes["value"].Value = "0";
					}
				}
				if (nodeUpdate!=null)
				{
					// The directory and both ports are written exactly as typed, with no
					// validation.
					nodeUpdate.Attributes["value"].Value = editUpdateDirectory.Text;
				}
				if (nodeTcpServer!=null)
				{
					nodeTcpServer.Attributes["port"].Value = editExecutorPort.Text;
				}
				if (nodeManager!=null && startManager!="")
				{
					// Rebuilds the URL from the saved scheme prefix and path suffix around the
					// edited host and port. A URL that did not parse at load is left as it is.
					nodeManager.Attributes["url"].Value = startManager+editManagerName.Text+":"+editManagerPort.Text+endManager;
				}
				// The file is saved before any service is started, so a failed save means neither
				// service starts.
				docXml.Save(configFilePath);
				if (chkAutoStart.Checked)
				{
					// The services are started one after the other. If the first Start throws, the
					// second is not attempted.
					using (ServiceController pr = new ServiceController("GarroVik"))
					{
						pr.Start();	
					}
					using (ServiceController pr = new ServiceController("ZendeFen"))
					{
						pr.Start();	
					}
				}
			}
			catch (Exception e1)
			{
				// The error box uses the form's caption as its title.
				MessageBox.Show(e1.Message, Text);
			}
			// The dialog closes whether or not saving or starting succeeded, after showing why
			// either failed.
			Close();
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			DialogResult result = openDirectory.ShowDialog();
			if (result==DialogResult.OK)
			{
				try
				{
					editUpdateDirectory.Text = openDirectory.SelectedPath;
				}
				catch (Exception)
				{
				}
			}
		}

		private void GarroVikCA_Load(object sender, System.EventArgs e)
		{
			try
			{
				// The config file path is built from the folder of the running executable, not
				// from the working directory.
				configFilePath = new System.IO.FileInfo(Application.ExecutablePath).DirectoryName+"\\GarroVik.exe.config";
				docXml = new XmlDocument();
				// A null resolver stops Load from fetching external resources the XML refers to.
				docXml.XmlResolver = null;
				docXml.Load(configFilePath);
				XmlNode root = docXml.DocumentElement;
				XmlNodeList nlist = root.SelectNodes("/configuration/appSettings/add[@key=\"use_ip\"]");
				// Only the first matching node is used for each setting.
				if (nlist.Count>0)
				{
					nodeIP = nlist[0];
					if (nlist[0].Attributes["value"].Value!="1")
					{
						chkUseIp.Checked = false;
					}
					else
					{
						chkUseIp.Checked = true;
					}
				}
				nlist = root.SelectNodes("/configuration/appSettings/add[@key=\"library_path\"]");
				if (nlist.Count>0)
				{
					nodeUpdate = nlist[0];
					editUpdateDirectory.Text = nlist[0].Attributes["value"].Value;
				}
				nlist = root.SelectNodes("/configuration/appSettings/add[@key=\"use_log\"]");
				if (nlist.Count>0)
				{
					nodeLog = nlist[0];
					if (nlist[0].Attributes["value"].Value!="1")
					{
						chkUseLog.Checked = false;
					}
					else
					{
						chkUseLog.Checked = true;
					}
				}
				nlist = root.SelectNodes("/configuration/system.runtime.remoting/application/client/wellknown[@type=\"GarrodexGrid.GarrodexManagerObj, GarrodexGrid\"]");
				if (nlist.Count>0)
				{
					nodeManager = nlist[0];
					string url = nlist[0].Attributes["url"].Value;
					int idx = url.IndexOf("//");
					if (idx>=0)
					{
						int idx2 = url.IndexOf("/",idx+2);
						if (idx2>0)
						{
							int idx3 = url.IndexOf(":",idx+2);
							if (idx3>0 && idx3<idx2)
							{
								editManagerName.Text = url.Substring(idx+2,idx3-idx-2);
								editManagerPort.Text = url.Substring(idx3+1,idx2-idx3-1);
								endManager = url.Substring(idx2);
								startManager = url.Substring(0,idx+2);
							}
						}
					}
				}
				nlist = root.SelectNodes("/configuration/system.runtime.remoting/application/channels/channel[@name=\"server\"]");
				if (nlist.Count>0)
				{
					nodeTcpServer = nlist[0];
					// The executor port shown is the port attribute of the channel named "server".
					editExecutorPort.Text = nlist[0].Attributes["port"].Value;
				}
			}
			catch (Exception e1)
			{
				// A failed load leaves docXml null. btnOk_Click's save then fails and shows its
				// error, so nothing is written and the services are not started.
				docXml = null;
				MessageBox.Show(e1.Message, Text);
			}
		}

		} // class
	}
