// Stand-in for the grid manager: serves GarrodexGrid.GarrodexManagerObj as a well-known singleton
// over TCP, at the URI that GarroVik.exe.config names, on port 9001 unless the argument names
// another, until it is stopped.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using GarrodexGrid;

class GarrodexManager
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 9001;
        ChannelServices.RegisterChannel(new TcpChannel(port), false);
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(GarrodexManagerObj), "GarrodexManagerObj", WellKnownObjectMode.Singleton);
        Console.WriteLine("Manager listening on port {0}", port);
        Thread.Sleep(Timeout.Infinite);
    }
}
