/*
 * Collects the clock pairs that link two segments and fits a straight line to them; x is the lower
 * node's clock and y is the other node's. ComputeRelativeFit fits y = Beta + Alpha·x without
 * weights when there are enough points. It discards the fit when the implied skew is out of range.
 * ComputeGlobalFit combines a parent segment's global fit with such a relative fit to get a global
 * fit for the neighbouring segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrazilTimestampReconstruction
{
    class RelativeFit
    {
        // Data points
        private List<double> x;
        private List<double> y;
        private LlseFit localFit;

        public RelativeFit()
        {
            x = new List<double>();
            y = new List<double>();
        }

        public void InsertNewAnchorPoint(double p, double q)
        {
            x.Add(p);
            y.Add(q);
        }

        /// <summary>
        /// Fits only when the count is strictly above minAnchors, so minAnchors 2 needs 3 points.
        /// With fewer points localFit keeps its earlier value, which is null if no fit was ever
        /// made. An empty sig array with mwt 0 selects the unweighted branch of FitData.
        /// </summary>
        public void ComputeRelativeFit(int minAnchors, Boolean globalFit)
        {
            if (x.Count > minAnchors)
            {
                localFit = new LlseFit();
                localFit.FitData(x.ToArray(), y.ToArray(), x.Count, new double[0], 0);

                // Bad accuracy fits, but absolutely essential to connect the network
                if (globalFit)
                {
                    // A self link's slope is judged against 1/1024. Alpha = 1/1024 gives a skew of
                    // 0 ppm, while Alpha = 1.0003/1024 gives -300 ppm, which reaches
                    // MAX_GLOBAL_SKEW, so that fit is dropped.
                    double skew = (1 - localFit.Alpha * 1024) * 1.0e6;

                    if (Math.Abs(skew) >= Constants.MAX_GLOBAL_SKEW)
                        localFit = null;
                }
                else
                {
                    // A neighbour link's slope is judged against 1: Alpha = 1.00005 gives -50 ppm
                    // and is kept, while 1.0002 gives -200 ppm and is dropped.
                    double skew = (1 - localFit.Alpha) * 1.0e6; // parts per million
                    if (Math.Abs(skew) >= Constants.MAX_LOCAL_SKEW)
                        localFit = null;
                }
            }
        }

        public LlseFit LocalFit
        {
            get { return localFit; }
            set { localFit = value; }
        }

        /// <summary>
        /// Returns null when either fit is null, when either fit has fewer than minPoints points,
        /// or when the result is NaN. A composed fit's NumPoints is the sum of its inputs, so fits
        /// further down a chain pass the threshold more easily.
        /// </summary>
        public LlseFit ComputeGlobalFit(LlseFit globalFit, LlseFit localFit, Boolean flip, int minPoints)
        {
            if (globalFit == null || localFit == null)
                return null;

            if (globalFit.NumPoints < minPoints || localFit.NumPoints < minPoints)
            {
                return null;
            }

            double alpha, beta;
            if (flip == false)
            {
                // flip false means the parent is the x side of the relative fit. Inverting y = Bl
                // + Al·x and substituting into the parent's line gives alpha = Ag/Al and beta = Bg
                // - alpha·Bl. For example, Ag 2, Bg 10, Al 0.5, Bl 4 give alpha 4 and beta -6.
                alpha = globalFit.Alpha / localFit.Alpha;
                beta = globalFit.Beta - alpha * localFit.Beta;
            }
            else
            {
                // flip true means the parent is the y side, so substituting y = Bl + Al·x into the
                // parent's line gives alpha = Ag·Al and beta = Ag·Bl + Bg.
                alpha = globalFit.Alpha * localFit.Alpha;
                beta = globalFit.Alpha * localFit.Beta + globalFit.Beta;
            }

            if (Double.IsNaN(alpha) || Double.IsNaN(beta))
                return null;

            LlseFit tempGlobalFit = new LlseFit(alpha, beta);

            short numPoints = (short)(globalFit.NumPoints + localFit.NumPoints);
            double chi1 = globalFit.ChiSquare;
            double chi2 = localFit.ChiSquare;
            double frac1 = (double)globalFit.NumPoints / numPoints;
            double frac2 = (double)localFit.NumPoints / numPoints;

            // The chi-square is averaged by point count: 10 points at 2.0 and 30 points at 1.0
            // give 40 points and 0.25·2 + 0.75·1 = 1.25.
            tempGlobalFit.ChiSquare = frac1 * chi1 + frac2 * chi2;
            tempGlobalFit.NumPoints = numPoints;

            return tempGlobalFit;
        }
    }
}
