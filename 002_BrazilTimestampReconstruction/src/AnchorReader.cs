/*
 * Loads the Anchors table into the segment dictionary and queue that the caller owns, filling both
 * in place. ReadAnchorInformation runs three passes over the same connection. First it creates one
 * ClockFit for each distinct (box, segment) pair. Next it adds every anchor pair to the
 * RelativeFit that links its two segments. Last it queues each segment that has an anchor to
 * itself, and these become the starting points for global fit propagation. Segment keys are the
 * node and segment numbers joined by "_".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

namespace BrazilTimestampReconstruction
{
    class AnchorReader
    {
        // Database connection
        private SqlConnection conn;

        // Queue of segments whose fits are spread to their neighbours
        private Queue<String> segmentQueue;
        /// <summary>
        /// Shared with TimestampReconstruction and keyed by the "node_segment" key, so every
        /// segment that appears in any anchor must already be here before anchors are inserted.
        /// </summary>
        private Dictionary<String, ClockFit> fit;

        public AnchorReader(SqlConnection conn, Dictionary<String, ClockFit> fit, Queue<String> segmentQueue)
        {
            this.conn = conn;
            this.fit = fit;
            this.segmentQueue = segmentQueue;
        }

        /// <summary>
        /// ReadAllSegments must run before ReadRelativeAnchors because InsertNewAnchorPoint looks
        /// up both keys with the dictionary indexer, which throws KeyNotFoundException for a
        /// missing key.
        /// </summary>
        public void ReadAnchorInformation()
        {
            // SEQUENCE IS IMPORTANT!!!!
            // Initialize Fits
            ReadAllSegments();
            // Read Anchors
            ReadRelativeAnchors();
            // Initialize GPS fits
            InitializeGPSNodes();
        }

        public void ReadAllSegments()
        {
            try
            {
                // Each reader method opens and closes the connection itself, and the finally block
                // closes it even when the query throws; the catch only rethrows the exception
                // unchanged.
                conn.Open();

                SqlCommand cmd = new SqlCommand(Constants.GET_ALL_SEGMENTS, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // GetInt16 requires the box and segment columns to be smallint; any other
                    // column type throws InvalidCastException.
                    InsertNewSegment(reader.GetInt16(0), reader.GetInt16(1));
                }
            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
               conn.Close();
            }
        }

        public void ReadRelativeAnchors()
        {
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand(Constants.GET_ANCHORS_QUERY, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Columns follow GET_ANCHORS_QUERY: box1, lc1, seg1, box2, lc2, seg2.
                    AnchorPoint ap = new AnchorPoint(reader.GetInt16(0), reader.GetInt64(1), reader.GetInt16(2),
                                                   reader.GetInt16(3), reader.GetInt64(4), reader.GetInt16(5));
                    InsertNewAnchorPoint(ap);
                }
            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        public void InitializeGPSNodes()
        {
            // Assume GPS reboot numbers are delineated for all nodes
            // I.e. select distinct box1, seg1 from anchors
            // Always a self anchor between nodes
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand(Constants.INIT_GPS_NODE, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Queue the segment with id box_seg
                    String key = GenerateNodeSegmentKey(reader.GetInt16(0), reader.GetInt16(1));
                    // DISTINCT in INIT_GPS_NODE means each self-anchored segment is queued once
                    // here; BuildInitialGlobalFits later drains this queue.
                    segmentQueue.Enqueue(key);
                }
            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        public void InsertNewSegment(short node, short rebootNum)
        {
            String key = GenerateNodeSegmentKey(node, rebootNum);

            // A segment that appears on both sides of the UNION, or appears again, keeps its
            // existing ClockFit.
            if (!fit.ContainsKey(key))
            {
                // Create a timefit
                fit.Add(key, new ClockFit(key));
            }
        }

        /// <summary>
        /// Orders each anchor so that the segment of the lower node number becomes key1 with clock
        /// value x, and the other segment becomes key2 with y. For example, (node 7, lc 500, rc 2)
        /// paired with (node 3, lc 900, rc 1) gives key1 "3_1" with x 900 and key2 "7_2" with y
        /// 500. Equal nodes, including self anchors, take the first branch.
        /// </summary>
        private void InsertNewAnchorPoint(AnchorPoint ap)
        {
            String key1 = "", key2 = "";
            Double x, y;

            // Always align timestamps from lower node to higher node
            if (ap.Node1 <= ap.Node2)
            {
                key1 = GenerateNodeSegmentKey(ap.Node1, ap.Rc1);
                key2 = GenerateNodeSegmentKey(ap.Node2, ap.Rc2);

                x = ap.Lc1;
                y = ap.Lc2;
            }
            else
            {
                key2 = GenerateNodeSegmentKey(ap.Node1, ap.Rc1);
                key1 = GenerateNodeSegmentKey(ap.Node2, ap.Rc2);

                x = ap.Lc2;
                y = ap.Lc1;
            }

            // Add a new anchor pair for the first segment
            ClockFit curSegment = fit[key1];
            // Only key1's ClockFit receives the point; the RelativeFit it returns is then stored
            // under key1 in key2's map, so both ends share one point list and one fit.
            RelativeFit rfit = curSegment.InsertLocalAnchors(key2, x, y);
            
            // Add reverse link for bookkeeping
            ClockFit neigh = fit[key2];
            // For a self anchor key1 equals key2, so the entry just created is found and left
            // unchanged.
            neigh.InsertLinkWithoutAnchors(key1, rfit);
        }

        /// <summary>
        /// For example, node 12 and reboot 3 give "12_3".
        /// </summary>
        public String GenerateNodeSegmentKey(short node, short rebootNum)
        {
            return node.ToString() + Constants.KEY_SYMB + rebootNum.ToString();
        }
    }
}
