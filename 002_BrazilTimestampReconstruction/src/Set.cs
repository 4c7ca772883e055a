using System.Collections.Generic;

namespace BrazilTimestampReconstruction
{
    /// <summary>
    /// A set of distinct items; + gives the union of two sets.
    /// </summary>
    class Set<T> : HashSet<T>
    {
        public static Set<T> operator +(Set<T> left, Set<T> right)
        {
            Set<T> union = new Set<T>();
            union.UnionWith(left);
            union.UnionWith(right);
            return union;
        }
    }
}
