using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace GarroVik {
	public class Tracer {
		/// <summary>
		/// A service clears it when its config turns use_log off, and Msg then writes nothing.
		/// </summary>
		public static bool use_log=true;
		/// <summary>
		/// Synchronized lets only one thread at a time open and append to the log file.
		/// </summary>
		[MethodImplAttribute (MethodImplOptions.Synchronized)]
		public static void Msg(string msg) {
			if(!use_log) {
				return;
			}
			try {
				// The log sits beside the executable with ".log" appended to its name.
				StreamWriter sw=new StreamWriter(Application.ExecutablePath+".log", true, Encoding.UTF8);
				string s=string.Format("{0}:{1}", DateTime.Now.ToString("s"), msg);
				sw.WriteLine(s);
				sw.Close();
			}catch(Exception ) {
			}
		}
	}
}
