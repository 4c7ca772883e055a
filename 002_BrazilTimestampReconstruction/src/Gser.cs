/*
 * Computes the regularised lower incomplete gamma function P(a, x) by its series. gser stores the
 * result in Gamser and ln Γ(a) in Gln, so callers read those properties after each call.
 */
using System;

namespace BrazilTimestampReconstruction
{
    public class Gser
    {
        private double gamser;
        private double gln;

        public double Gamser
        {
            get { return gamser; }
        }

        public double Gln
        {
            get { return gln; }
        }
        private int ITMAX = 100;
        /*Maximum allowed number of iterations.*/
        private double EPS = 3.0E-7;
        /*Relative accuracy*/
     
        public Gser(){}

        public void gser(double a, double x)
        {
            /*Returns the inc complete gamma function P(a,x) evaluated by its
             * series representation as gamser. Also returns log gamma (a) as
             gln. */
            /* Section 5.2*/

            Gammln gamObj = new Gammln();
	        gln = gamObj.gammln(a);
            int n;
            double sum, del, ap;

            // Any x at or below zero gives P = 0; for negative x, the exception is caught right
            // away and the method still stores 0.
            if (x <= 0.0) 
	        {
		        if (x < 0.0) 
                {
                    try
                    {
			            throw new Exception();
                    }
                    catch (Exception)
                    {
                    }
                }
                gamser = 0.0;
		        return;
	        }
            else 
            {
                ap = a;
                // The series starts with the term 1/a, and sum and del both hold it.
                del = sum = 1.0 / a;
                for (n = 1; n <= ITMAX; n++) 
                {
                    /*Iterate to convergence.*/
                    ++ap;
                    // Each new term is the previous one times x/(a+n), so the terms are x^n /
                    // (a(a+1)…(a+n)).
                    del *= x / ap;
                    sum += del;
                    // Stops once a term falls below EPS times the running sum, then scales the sum
                    // by e^-x · x^a / Γ(a), which exp(... - gln) supplies.
                    if (Math.Abs(del) < Math.Abs(sum) * EPS) 
                    {
                        gamser = sum * Math.Exp(-x + a * Math.Log(x) - (gln));
                        return;
                    }
                }
                // If ITMAX terms pass without convergence, gamser keeps its earlier value, which
                // is 0.0 on a fresh instance such as the one Gammq creates for each call.
                try
                {
                    throw new Exception();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
