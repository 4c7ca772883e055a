using System;

namespace BrazilTimestampReconstruction
{
    /// <summary>
    /// Straight-line least-squares fit y = a + b*x. Alpha is the slope b and Beta is the intercept
    /// a.
    /// </summary>
    public class LlseFit
    {
        private short numPoints = -1;
        private short dof = -1;
        private double a, b, siga, sigb, chi2, q;

        public LlseFit()
        {
            a = -1;
            b = -1;
        }

        /// <summary>
        /// Arguments go to the swapped fields, so Alpha returns alpha and Beta returns beta.
        /// </summary>
        public LlseFit(double alpha, double beta)
        {
            this.b = alpha;
            this.a = beta;
        }

        public short NumPoints
        {
            get { return numPoints; }
            set { numPoints = value; }
        }

        public short DegreesOfFreedom
        {
            get { return dof; }
            set { dof = value; }
        }

        public double Alpha
        {
            get { return b; }
        }

        public double Beta
        {
            get { return a; }
        }

        public double UncertaintyOfA
        {
            get { return siga; }
        }

        public double UncertaintyOfB
        {
            get { return sigb; }
        }

        public double ChiSquare
        {
            get { return chi2; }
            set { chi2 = value; }
        }

        public double GoodnessOfFitProbability
        {
            get { return q; }
        }

        public void FitData(double[] x, double[] y, int ndata, double[] sig, int mwt)
        {
            /*Given a set of NDATA points x[1..ndata], y[1..ndata] with individual standard deviations sig [1..ndata], fit them to a straight line
             *y = a + b*x by minimizing chi^2. Returned are a, b and their respective probable uncertainties siga and sigb, the chi-square chi2, and the
             * goodness-of -fit probability q (that the fit would have chi^2 this large or larger). if mwt=0 on input, then the standard deviations are
             * assumed to be unavailable: q is returned as 1.0 and the normalization of chi2 is to unit standard deviation on all points.
             * */

            Gammq gamObj = new Gammq();
            int i;
            double t, sxoss, sx = 0.0, sy = 0.0, st2 = 0.0, ss, sigdat;

            numPoints = (short)ndata;
            // A line fit uses two parameters.
            dof = (short)(numPoints - 2);
        
            b = 0.0;
            if (mwt != 0)
            { 
                /*Accumulate sums.*/
                ss = 0.0;
                for (i = 0; i < ndata; i++)
                {
                    /*with weights.*/
                    double wt = 1.0 / sig[i] / sig[i];
                    ss += wt;
                    sx += x[i] * wt;
                    sy += y[i] * wt;
                }
            }
            else
            {
                for (i = 0; i < ndata; i++)
                {
                    /*or without weights.*/
                    sx += x[i];
                    sy += y[i];
                }
                // Without weights, the weight sum is just the point count.
                ss = ndata;
            }
            // Centering x on its mean keeps the slope sum numerically stable.
            sxoss = sx / ss;
            if (mwt != 0)
            {
                for (i = 0; i < ndata; i++)
                {
                    t = (x[i] - sxoss) / sig[i];
                    st2 += t * t;
                    b += t * y[i] / sig[i];
                }
            }
            else
            {
                for (i = 0; i < ndata; i++)
                {
                    t = x[i] - sxoss;
                    st2 += t * t;
                    b += t * y[i];
                }
            }
            // Equal x values make st2 zero, so the slope becomes NaN or infinite.
            b /= st2; /*Solve for a, b, sigma a and sigma b.*/
            a = (sy - sx * b) / ss;
            siga = Math.Sqrt((1.0 + sx * sx / (ss * st2)) / ss);
            sigb = Math.Sqrt(1.0 / st2);
            chi2 = 0.0; /*Calculate chi 2.*/
	        if (mwt == 0)
            {
                for (i = 0; i < ndata; i++)
                    /*for unweighted data evaluate typical*/
                    /*sig using chi 2, and adjust
                     * the standard errors.*/
                    chi2 += (y[i] - a - b * x[i]) * (y[i] - a - b * x[i]);

		        q=1.0;
		        // Needs at least 3 points; 2 give a division by zero, so sigdat is infinite or
		        // NaN.
		        sigdat = Math.Sqrt(chi2 / (ndata - 2));
		        siga *= sigdat;
		        sigb *= sigdat;
	        }
	        else
            {
		        for (i = 0; i < ndata; i++) 
                     chi2 += (y[i] - a - b * x[i]) / sig[i] * ((y[i] - a - b * x[i]) / sig[i]);

                // Q of half the degrees of freedom and half chi-square: the chance of a chi-square
                // at least this large.
                q = gamObj.gammq(0.5 * (ndata - 2), 0.5 * chi2);
            }

            // Stored per point rather than as a total, so fits with different point counts can be
            // compared and averaged.
            chi2 = chi2 / numPoints;
        }
    }
}
