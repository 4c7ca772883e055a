/*
 * Holds one anchor row as read by AnchorReader: two observations, each a node, a local clock value
 * and the value that AnchorReader uses as that node's segment number.
 */
namespace BrazilTimestampReconstruction
{
    class AnchorPoint
    {
        private short node1;
        private short node2;
        private short rc1;
        private short rc2;
        private long lc1;
        private long lc2;

        /// <summary>
        /// The arguments come in per-side (node, lc, rc) order, which matches the column order box,
        /// lc, seg of GET_ANCHORS_QUERY rather than the order of the fields above.
        /// </summary>
        public AnchorPoint(short node1, long lc1, short rc1, short node2, long lc2,  short rc2)
        {
            this.node1 = node1;
            this.lc1 = lc1;
            this.rc1 = rc1;

            this.node2 = node2;
            this.lc2 = lc2;
            this.rc2 = rc2;
        }

        public short Node1
        {
            get { return node1; }
            set { node1 = value; }
        }

        public short Node2
        {
            get { return node2; }
            set { node2 = value; }
        }

        public long Lc1
        {
            get { return lc1; }
            set { lc1 = value; }
        }

        public long Lc2
        {
            get { return lc2; }
            set { lc2 = value; }
        }

        public short Rc1
        {
            get { return rc1; }
            set { rc1 = value; }
        }

        public short Rc2
        {
            get { return rc2; }
            set { rc2 = value; }
        }
    }
}
