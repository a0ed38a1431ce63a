// Stand-in for the grid framework's calculator base class, which the grid program that loads
// calculator plug-ins hands in. It holds only what PI_montecarlo uses.
using System;

namespace ZelGrid
{
    public abstract class Std0Calculator
    {
        public Std0Calculator(Object dataIni)
        {
        }

        public abstract Object Calculate(Object obj);
    }
}
