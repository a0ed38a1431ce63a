// Does the part of the grid program that loads calculator plug-ins: creates PI_montecarlo,
// hands it the number of trials from the command line and prints what comes back.
using System;

class PiHost
{
    static void Main(string[] args)
    {
        Console.WriteLine(new PI_montecarlo.PI_montecarlo(null).Calculate(long.Parse(args[0])));
    }
}
