/*
 * Estimates pi by Monte Carlo sampling: Calculate draws the requested number of random points in
 * the unit square and scales the share that lands inside the quarter circle by four.
 */
using System;
using ZelGrid;

namespace PI_montecarlo
{
    public class PI_montecarlo : Std0Calculator
    {
        private Random rndNumbers;
        
        public PI_montecarlo(Object dataIni) : base(dataIni)
        {
            rndNumbers = new Random();
        }
        
        public override Object Calculate(Object obj)
        {
            double result = 0.0;
            try
            {
                // This cast throws unless obj is a boxed long, and the catch below then turns that
                // failure into a null result.
                long numSims = (long)obj;

                long nPointsInside = 0;
                double x = 0;
                double y = 0;
                for (long i = 1; i <= numSims; i++)
                {
                     x = rndNumbers.NextDouble();
                     y = rndNumbers.NextDouble();
                     if (x * x + y * y <= 1)
                     {
                         nPointsInside++;
                     }
                }

                // Points inside cover about pi/4 of the square, so 785 inside out of 1000 gives
                // 3.14. Zero simulations gives NaN rather than an exception.
                result = 4.0 * nPointsInside / numSims;
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }
    }
}
