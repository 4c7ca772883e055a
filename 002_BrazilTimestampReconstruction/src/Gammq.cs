/*
 * Returns Q(a, x) = 1 - P(a, x). It uses the series in Gser when x < a + 1 and the continued
 * fraction in Gcf otherwise. An exception for invalid arguments is caught on the spot, so the
 * computation goes on with them.
 */
using System;

namespace BrazilTimestampReconstruction
{
    public class Gammq
    {
        public Gammq(){}

        public double gammq(double a, double x)
        {
        /*returns the incomplete gamma function Q(a;x) = 1 - P(a;x).*/
            Gcf gammcf = new Gcf();
		    Gser gamser = new Gser();

		    if (x < 0.0 || a <= 0.0) 
		    {
                try
                {
			        throw new Exception();
                }
                catch (Exception)
                {
                }
            }
		    // For example, a = 1.5 and x = 2 take the series branch, since 2 < 2.5.
		    if (x < a + 1.0) 
		    { 
			    gamser.gser(a, x); 
			    return 1.0 - gamser.Gamser;
		    }
		    else 
		    { 
			    /*Use the continued fraction representation */
			    gammcf.gcf(a, x); 
			    return gammcf.Gammcf;
		    }
        }
    }
}
