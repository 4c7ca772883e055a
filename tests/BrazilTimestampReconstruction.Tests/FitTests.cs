using System;
using BrazilTimestampReconstruction;
using Xunit;

namespace BrazilTimestampReconstruction.Tests
{
    public class FitTests
    {
        [Fact]
        public void UnweightedFitFindsTheLineThroughItsPoints()
        {
            double[] x = { 0, 1, 2, 3, 4 };
            double[] y = { 3, 5, 7, 9, 11 };
            LlseFit fit = new LlseFit();

            fit.FitData(x, y, x.Length, new double[0], 0);

            Assert.Equal(2.0, fit.Alpha, 12);
            Assert.Equal(3.0, fit.Beta, 12);
            Assert.Equal(0.0, fit.ChiSquare, 12);
            Assert.Equal(5, fit.NumPoints);
            Assert.Equal(3, fit.DegreesOfFreedom);
            Assert.Equal(1.0, fit.GoodnessOfFitProbability);
        }

        [Fact]
        public void WeightedFitGivesChiSquarePerPointAndItsProbability()
        {
            // Residuals +0.1, -0.1, -0.1, +0.1 are orthogonal to the line, so the fit stays y = 1 + 2x.
            double[] x = { 0, 1, 2, 3 };
            double[] y = { 1.1, 2.9, 4.9, 7.1 };
            double[] sig = { 0.1, 0.1, 0.1, 0.1 };
            LlseFit fit = new LlseFit();

            fit.FitData(x, y, x.Length, sig, 1);

            Assert.Equal(2.0, fit.Alpha, 9);
            Assert.Equal(1.0, fit.Beta, 9);
            Assert.Equal(1.0, fit.ChiSquare, 9);
            // Two degrees of freedom: q = Q(1, chi2 / 2) = e^-2 for a total chi-square of 4.
            Assert.Equal(Math.Exp(-2.0), fit.GoodnessOfFitProbability, 6);
        }

        [Theory]
        [InlineData(0.5)]  // series branch, x < a + 1
        [InlineData(3.0)]  // continued fraction branch
        public void GammqMatchesTheClosedForm(double x)
        {
            // Q(1, x) = e^-x.
            Assert.Equal(Math.Exp(-x), new Gammq().gammq(1.0, x), 6);
        }
    }
}
