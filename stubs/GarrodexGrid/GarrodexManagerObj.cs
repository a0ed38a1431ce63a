// Stand-in for the grid manager's remote object, which the executor reaches over .NET Remoting.
// It keeps the manager's table of machines (name: processors, keywords, pings received) and writes
// one console line per call.
using System;
using System.Collections;

namespace GarrodexGrid
{
    public class GarrodexManagerObj : MarshalByRefObject
    {
        // Static, so that the table outlives a singleton whose lease has expired.
        private static Hashtable machines = new Hashtable();

        public void addMachine(string name, int nbProcs, string keywords)
        {
            Console.WriteLine("addMachine {0} {1} {2}", name, nbProcs, keywords);
            lock (machines)
            {
                machines[name] = new object[] { nbProcs, keywords, 0L };
            }
        }

        public long pingMachine(string name, int nbProcs, string keywords)
        {
            Console.WriteLine("pingMachine {0} {1} {2}", name, nbProcs, keywords);
            lock (machines)
            {
                object[] machine = (object[])machines[name];
                long pings = (machine == null ? 0L : (long)machine[2]) + 1;
                machines[name] = new object[] { nbProcs, keywords, pings };
                return pings;
            }
        }

        public void removeMachine(string name)
        {
            Console.WriteLine("removeMachine {0}", name);
            lock (machines)
            {
                machines.Remove(name);
            }
        }
    }
}
