/*
 * Checks that PI_montecarlo.Calculate estimates pi within 0.05 for a million trials, and returns
 * NaN for zero trials.
 */
using System;
using Xunit;

public class PiMontecarloTests
{
    [Fact]
    public void MillionTrialsComeCloseToPi()
    {
        object result = new PI_montecarlo.PI_montecarlo(null).Calculate(1000000L);
        Assert.InRange((double)result, Math.PI - 0.05, Math.PI + 0.05);
    }

    [Fact]
    public void OnlyALongCountOfTrialsGivesANumber()
    {
        PI_montecarlo.PI_montecarlo calculator = new PI_montecarlo.PI_montecarlo(null);
        // The literal 1000 is boxed as an int rather than a long, and still gives null.
        Assert.Null(calculator.Calculate(1000));
        Assert.Null(calculator.Calculate("1000"));
        Assert.Null(calculator.Calculate(null));
        Assert.True(double.IsNaN((double)calculator.Calculate(0L)));
    }
}
