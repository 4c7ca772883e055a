/*
 * Computes the natural logarithm of the gamma function for a positive argument, as a fixed
 * six-term series; Gser and Gcf use it to normalise their results.
 */
using System;

namespace BrazilTimestampReconstruction
{
    public class Gammln
    {   
        public Gammln() 
        { }

        public double gammln(double xx)
        {
            /* Returns the value of log_e[gamma(xx)] for xx > 0 */

            double x, tmp, ser;

            double[] cof = new double[6];
            cof[0] = 76.18009172947146;
            cof[1] = -86.50532032941678;
            cof[2] = 24.01409824083091;
            cof[3] = -1.231739572450155;
            cof[4] = 0.001208650973866179;
            cof[5] = -0.00000539523938495;
            
            x = xx;
            tmp = x + 5.5;
            tmp -= (x + 0.5) * Math.Log(tmp);
            ser = 1.000000000190015;   /*Internal arithmetic will be done in double precision.*/

            // x is incremented before each division, so the six terms use xx+1 through xx+6.
            for (int i = 0; i <= 5; i++)
                ser += cof[i] / ++x;
            return -tmp + Math.Log(2.5066282746310007 * ser / xx);
        }
    }
}
