/*
 * Holds the SQL text, key separator and fitting thresholds shared by the reader, the fitting code
 * and the storage code.
 */
using System;

namespace BrazilTimestampReconstruction
{
    class Constants
    {
        // SQL Constants
        public const String GET_ANCHORS_QUERY = @"SELECT box1,lc1,seg1,box2,lc2,seg2 FROM Anchors";
        /// <summary>
        /// The UNION yields every (box, segment) pair that appears on either side of any anchor,
        /// which is what AnchorReader needs to create a ClockFit for every key it will later look
        /// up.
        /// </summary>
        public const String GET_ALL_SEGMENTS = @"SELECT DISTINCT box1, seg1
                                                FROM Anchors
                                                UNION
                                                SELECT DISTINCT box2, seg2
                                                FROM Anchors";

        public const String DEL_FITS = @"DELETE FROM ClockFit";

        public const String INSERT_FIT = @"INSERT INTO ClockFit VALUES 
                                        (@boxid, @segment,@alpha, @beta, @chi2, @points, @path);";

        public const String DEL_REL_FITS = @"DELETE FROM LocalFit";

        public const String INSERT_REL_FIT = @"INSERT INTO LocalFit VALUES
                                             (@box1, @seg1, @box2, @seg2, @alpha, @beta, @chi2, @points)";


        /// <summary>
        /// Selects segments that have an anchor to themselves; these seed the global fit
        /// propagation.
        /// </summary>
        public const String INIT_GPS_NODE = @"SELECT distinct box1, seg1
                                            FROM Anchors 
                                            WHERE box1 = box2 AND seg1=seg2";

        // General constants
        public const String KEY_SYMB = "_";
        public const char KEY_SYMB_CHAR = '_';

        /// <summary>
        /// Matched with String.Contains on keys, so any key whose text contains "-1" matches,
        /// whether the node or the segment part.
        /// </summary>
        public const String GPS_NODE = "-1";
        /// <summary>
        /// BetterFit rejects any candidate global fit whose chi-square is above this value.
        /// </summary>
        public const double HIGH_CHI = 10000.0;

        /// <summary>
        /// ComputeRelativeFit needs strictly more points than this, so a self link needs at least
        /// 5.
        /// </summary>
        public const int MIN_ANCHORS = 4;

        // Skew constants
        public const double MAX_GLOBAL_SKEW = 200.0; // parts per million
        public const double MAX_LOCAL_SKEW = 100.0; // parts per million
    }
}
