/*
 * Compares the node numbers before '_' in two keys numerically: "12_3" against "9_5" gives true,
 * where ordinal string comparison would not.
 */
using System;

namespace BrazilTimestampReconstruction
{
    class Utils
    {
        public static Boolean KeyGreater(String key1, String key2)
        {
            int term1 = short.Parse(key1.Split(Constants.KEY_SYMB_CHAR)[0]);
            int term2 = short.Parse(key2.Split(Constants.KEY_SYMB_CHAR)[0]);

            if (term1 > term2)
                return true;
            else
                return false;
        }
    }
}
