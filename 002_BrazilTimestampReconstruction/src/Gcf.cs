using System;

namespace BrazilTimestampReconstruction
{
    /// <summary>
    /// Continued-fraction evaluation of Q(a,x), suited to x &gt;= a+1.
    /// </summary>
    public class Gcf
    {
        /*Returns the incomplete gamma function Q(a; x) evaluated by its
        continued fraction representation as gammcf. Also returns ln
        (a) as gln.*/

        private double gammcf;
        private double gln;

        public double Gammcf
        {
            get { return gammcf; }
        }

        public double Gln
        {
            get { return gln; }
        }
        /// <summary>
        /// If the loop ends without convergence, the result is still computed from the last partial
        /// value.
        /// </summary>
        private int ITMAX = 100;
            /*Maximum allowed number of iterations.*/
        private double EPS = 3.0e-7;
            /*Relative accuracy.*/
         private double FPMIN = 1.0e-30;

        public Gcf()
        {
        }

        public void gcf(double a, double x)
        {
	        int i;
	        double an, b, c, d, del, h;

	        Gammln gamObj = new Gammln();
	        gln = gamObj.gammln(a);
            // The loop counter ends at ITMAX+1 only when convergence is never reached; that is
            // what the later check tests.
            b = x + 1.0 - a; //Set up for evaluating continued fraction
                             //by modified Lentz's method
                             // Section 5.2
            c = 1.0 / FPMIN;
	        d = 1.0 / b;
	        h = d;
            for (i = 1; i <= ITMAX; i++)
            {
		        //Iterate to convergence.
                an = -i * (i - a);
                b += 2.0;
                d = an * d + b;
                if (Math.Abs(d) < FPMIN)
                    d = FPMIN;

		        c = b + an / c;
		        if (Math.Abs(c) < FPMIN)
                    c = FPMIN;

		        d = 1.0 / d;
		        del = d * c;
		        h *= del;
		        // Convergence is reached once a step changes the product by less than the relative
		        // accuracy.
		        if (Math.Abs(del - 1.0) < EPS) 
                    break;

            }
	        if (i > ITMAX) 
	        {
                try
                {
                    throw new Exception();
                }
                catch (Exception)
                {
                }
            }
            // Scales the fraction by exp(-x) * x^a / Gamma(a), with the log-gamma subtracted in
            // log space to avoid overflow.
            gammcf = Math.Exp(-x + a * Math.Log(x) - (gln)) * h;
        }
    }
}
