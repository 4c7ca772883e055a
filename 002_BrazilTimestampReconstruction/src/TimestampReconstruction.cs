/*
 * Drives the timestamp reconstruction over one SqlConnection, a segment dictionary and a queue
 * that it shares with AnchorReader. ReadAnchorInformation must run before BuildTimeFits, which
 * needs the dictionary and the seeded queue; InsertIntoDatabase then writes whatever global fits
 * exist. BuildTimeFits clears the LocalFit table, computes and stores each pairwise fit, and takes
 * the self-link fits as starting global fits. It then spreads global fits outward from the queued
 * segments, accepting a candidate when a segment has none or the candidate has lower chi-square
 * without forming a loop. Segments still unfit get another try from fitted neighbours with lower
 * point thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace BrazilTimestampReconstruction
{
    public class TimestampReconstruction
    {
        /// <summary>
        /// Keyed by "node_segment"; AnchorReader fills this same instance.
        /// </summary>
        private Dictionary<String, ClockFit> brazilFit;
        /// <summary>
        /// Seeded by AnchorReader with self-anchored segments and drained by
        /// BuildInitialGlobalFits.
        /// </summary>
        private Queue<String> segmentQueue;

        private SqlConnection conn;


        public TimestampReconstruction(String connString)
        {
            brazilFit = new Dictionary<string, ClockFit>();
            segmentQueue = new Queue<string>();

            conn = new SqlConnection(connString);
        }

        public void ReadAnchorInformation()
        {
            AnchorReader reader = new AnchorReader(conn, brazilFit, segmentQueue);
            reader.ReadAnchorInformation();
        }

        /// <summary>
        /// The order matters: rows are deleted before BuildRelativeFits inserts new ones, self-link
        /// fits must be set as global fits before propagation reads them, and the small-segment
        /// pass only tries segments that propagation left without a fit.
        /// </summary>
        public void BuildTimeFits()
        {
            // delete old relative fits
            DeleteRelativeFit();
            // Relative Fits
            BuildRelativeFits();
            // Initial Global Fits
            BuildInitialGlobalFits();
            // Small Segment Global Fits
            BuildSmallSegmentGlobalFits();
        }

        /// <summary>
        /// A RelativeFit between two different segments is reachable from both of their maps, so it
        /// is visited twice; each visit recomputes it from the same points with the same arguments.
        /// </summary>
        public void BuildRelativeFits()
        {
            // Iterate over all segments
            foreach (String kSegment in brazilFit.Keys)
            {
                // Local anchors of Y
                ClockFit curSegment = brazilFit[kSegment];
                Dictionary<String, RelativeFit> localAnchorsY = curSegment.LocalAnchors;

                // Iterate over all neighboring segments (local anchors)
                foreach (String key in localAnchorsY.Keys)
                {
                    // Compute relative fits for each local anchor segment
                    if (String.Compare(key, kSegment) == 0) // Accurate fit for self link
                        localAnchorsY[key].ComputeRelativeFit(Constants.MIN_ANCHORS, true);
                    else
                        localAnchorsY[key].ComputeRelativeFit(2, false);

                    // Store link fit in database
                    if (!Utils.KeyGreater(kSegment, key))
                    {
                        InsertRelativeFitIntoDatabase(kSegment, key, localAnchorsY[key].LocalFit);
                    }


                    // Assign self link fit as global fit
                    if (key.CompareTo(kSegment) == 0)
                    {
                        // A segment's global fit can be null here, either because it has no self
                        // link or because its self fit had too few points or too much skew.
                        curSegment.GlobalFit = localAnchorsY[key].LocalFit;
                    }
                }
            }
        }

        /// <summary>
        /// Works like a queue-driven relaxation. Each dequeued segment offers a composed global fit
        /// to every neighbour, and a neighbour is enqueued again only when BetterFit accepts the
        /// offer. A segment can therefore be processed many times, and the loop ends once no offer
        /// is accepted.
        /// </summary>
        public void BuildInitialGlobalFits()
        {
            // for all nodes u
            while (segmentQueue.Count != 0)
            {
                String parSegment = segmentQueue.Dequeue();
                ClockFit curSegment = brazilFit[parSegment];
                // If the parent has no global fit, ComputeGlobalFit returns null for every
                // neighbour and nothing changes.
                LlseFit parGlobalFit = curSegment.GlobalFit;

                // for all neighbors v
                foreach (String key in curSegment.LocalAnchors.Keys)
                {
                    RelativeFit curRelFit = curSegment.LocalAnchors[key];

                    // Skips the self link and any neighbour whose key contains "-1".
                    if (SegmentDoesNotNeedFit(parSegment, key))
                        continue;
                    LlseFit localRelFit = curRelFit.LocalFit;

                    LlseFit childGlobalFit;
                    // flip is true when the parent's node number is greater, which makes the
                    // parent the y side of the stored pair, since AnchorReader puts the lower node
                    // on x.
                    if (Utils.KeyGreater(parSegment, key))
                    {
                        childGlobalFit = curRelFit.ComputeGlobalFit(parGlobalFit, localRelFit, true, Constants.MIN_ANCHORS);
                    }
                    else
                    {
                        childGlobalFit = curRelFit.ComputeGlobalFit(parGlobalFit, localRelFit, false, Constants.MIN_ANCHORS);
                    }

                    if (childGlobalFit == null)
                        continue;

                    // if v.globalFit == null or v.mismatch < mismatch(fit estimation), accept new solution and put v in active queue
                    if (BetterFit(key, parSegment, childGlobalFit) == true)
                    {
                        UpdateFit(key, parSegment, childGlobalFit);
                        segmentQueue.Enqueue(key);
                    }
                }
            }
        }

        /// <summary>
        /// Handles segments that propagation left without a global fit, trying minPoints 3 and then
        /// 2. Neighbour fits are read live, so a segment fitted earlier in a pass can act as parent
        /// for later ones. Nothing is enqueued, so fits found here do not spread beyond these
        /// loops.
        /// </summary>
        public void BuildSmallSegmentGlobalFits()
        {
            Dictionary<String, bool> unfitSegments = new Dictionary<string, bool>();
            List<String> segmentsToFit = new List<string>();
            // For all segments with no fits
            foreach (String curKey in brazilFit.Keys)
            {
                if (brazilFit[curKey].GlobalFit == null)
                {
                    segmentsToFit.Add(curKey);
                    unfitSegments.Add(curKey, true);
                }
            }

            for (int minPoints = 3; minPoints >= 2; minPoints--)
            {
                // For all unfit segments
                foreach (String curKey in segmentsToFit)
                {
                    // Go over only segments recently added
                    if (unfitSegments[curKey] == false)
                        continue;

                    // Fit a particular segment
                    ClockFit curSegment = brazilFit[curKey];

                    // For all local anchors
                    foreach (String key in curSegment.LocalAnchors.Keys)
                    {
                        // The neighbour acts as parent here; the segment's own self link, if it
                        // has one, is skipped because its global fit is still null. GPS keys are
                        // not filtered in this pass.
                        if (brazilFit[key].GlobalFit != null)
                        {
                            LlseFit parGlobalFit = brazilFit[key].GlobalFit;
                            LlseFit localRelFit = curSegment.LocalAnchors[key].LocalFit;
                            RelativeFit curRelFit = curSegment.LocalAnchors[key];

                            LlseFit childGlobalFit;
                            // The parent is key, so flip follows the same node-number rule as in
                            // BuildInitialGlobalFits.
                            if (Utils.KeyGreater(key, curKey))
                            {
                                childGlobalFit = curRelFit.ComputeGlobalFit(parGlobalFit, localRelFit, true, minPoints);
                            }
                            else
                            {
                                childGlobalFit = curRelFit.ComputeGlobalFit(parGlobalFit, localRelFit, false, minPoints);
                            }

                            if (childGlobalFit == null)
                                continue;

                            // if v.globalFit == null or v.mismatch < mismatch(fit estimation), accept new solution and put v in active queue
                            if (BetterFit(curKey, key, childGlobalFit) == true)
                            {
                                // When several neighbours are fitted, BetterFit keeps whichever
                                // candidate has the lowest chi-square.
                                UpdateFit(curKey, key, childGlobalFit);
                            }
                        }
                    }

                    // Mark segment as fit
                    if (brazilFit[curKey].GlobalFit != null)
                        unfitSegments[curKey] = false;

                }
            }
        }

        public Boolean SegmentDoesNotNeedFit(String parKey, String childKey)
        {
            if (parKey.CompareTo(childKey) == 0) // Node does not need fit with self
                return true;

            // Uses a substring test, so both "-1_0" and "4_-1" count as GPS keys.
            if (childKey.Contains(Constants.GPS_NODE)) // No fits for GPS nodes
                return true;

            return false;
        }

        /// <summary>
        /// Copies the parent's ancestors and path at this moment. Segments that were fitted earlier
        /// through this child keep their old ancestor sets and paths.
        /// </summary>
        public void UpdateFit(String childKey, String parKey, LlseFit childGlobalFit)
        {
            brazilFit[childKey].GlobalFit = childGlobalFit;
            brazilFit[childKey].ParentSegment = parKey;

            Set<String> parSet = brazilFit[parKey].Fitset;
            brazilFit[childKey].AddAncestors(parSet);

            brazilFit[childKey].AddToPath(brazilFit[parKey].Path);
        }

        /// <summary>
        /// Rejects a candidate with chi-square above HIGH_CHI and accepts any candidate when the
        /// child has no fit. Otherwise it refuses a parent that already lists the child as an
        /// ancestor, which would close a loop, and accepts only a strictly lower chi-square.
        /// </summary>
        public Boolean BetterFit(String childKey, String parKey, LlseFit newFit)
        {
            if (newFit.ChiSquare > Constants.HIGH_CHI)
                return false;

            LlseFit curFit = brazilFit[childKey].GlobalFit;
            if (curFit == null)
                return true;

            // if candidate parent node is in descendent chain
            if (brazilFit[parKey].HasAncestor(childKey) == true)
            {
                return false;
            }
            else
            {
                if (newFit.ChiSquare < curFit.ChiSquare)
                {
                    return true;
                }                
            }

            return false;
        }

        /// <summary>
        /// Clears the ClockFit table, then writes one row for every segment. Segments without a
        /// global fit get NULL for every column except box and segment.
        /// </summary>
        public void InsertIntoDatabase()
        {
            try
            {
                conn.Open();

                // Clear old fits (timestamps)
                SqlCommand cmd = new SqlCommand(Constants.DEL_FITS, conn);
                cmd.ExecuteNonQuery();
                // The connection is closed and reopened between the delete and the inserts; the
                // finally block closes it again, which Close permits.
                conn.Close();

                conn.Open();

                foreach (String key in brazilFit.Keys)
                {
                    ClockFit curFit = brazilFit[key];
                    // For example, "12_3" splits into "12" and "3", which are passed as strings.
                    String[] keys = key.Split(Constants.KEY_SYMB_CHAR);

                    cmd = new SqlCommand(Constants.INSERT_FIT, conn);

                    cmd.Parameters.AddWithValue("@boxid", keys[0]);
                    cmd.Parameters.AddWithValue("@segment", keys[1]);
                    cmd.Parameters.AddWithValue("@alpha", SqlDouble.Null);
                    cmd.Parameters.AddWithValue("@beta", SqlDouble.Null);
                    cmd.Parameters.AddWithValue("@chi2", SqlDouble.Null);
                    cmd.Parameters.AddWithValue("@points", SqlInt16.Null);
                    cmd.Parameters.AddWithValue("@path", SqlString.Null);


                    if (curFit.GlobalFit != null)
                    {
                        cmd.Parameters["@path"].Value = curFit.Path;
                        cmd.Parameters["@alpha"].Value = new SqlDouble(curFit.GlobalFit.Alpha);
                        cmd.Parameters["@beta"].Value = new SqlDouble(curFit.GlobalFit.Beta);
                        cmd.Parameters["@chi2"].Value = new SqlDouble(curFit.GlobalFit.ChiSquare);
                        cmd.Parameters["@points"].Value = new SqlInt16(curFit.GlobalFit.NumPoints);
                    }

                    cmd.ExecuteNonQuery();
                }

                conn.Close();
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

        public void DeleteRelativeFit()
        {
            try
            {
                conn.Open();

                // Clear old fits (timestamps)
                SqlCommand cmd = new SqlCommand(Constants.DEL_REL_FITS, conn);
                cmd.ExecuteNonQuery();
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

        /// <summary>
        /// Fits that are null or have NaN coefficients are not written, so the LocalFit table gets
        /// one row per stored pair that has a usable fit.
        /// </summary>
        public void InsertRelativeFitIntoDatabase(string parKey, string childKey, LlseFit llseFit)
        {
            if (llseFit == null)
                return;

            if (Double.IsNaN(llseFit.Alpha) || Double.IsNaN(llseFit.Beta))
            {
                return;
            }

            try
            {
                // The connection is opened and closed for every row inserted.
                conn.Open();

                String[] parKeys = parKey.Split(Constants.KEY_SYMB_CHAR);
                String[] childKeys = childKey.Split(Constants.KEY_SYMB_CHAR);

                SqlCommand cmd = new SqlCommand(Constants.INSERT_REL_FIT, conn);

                cmd.Parameters.AddWithValue("@box1", parKeys[0]);
                cmd.Parameters.AddWithValue("seg1", parKeys[1]);
                cmd.Parameters.AddWithValue("@box2", childKeys[0]);
                cmd.Parameters.AddWithValue("@seg2", childKeys[1]);

                cmd.Parameters.AddWithValue("@alpha", llseFit.Alpha);
                cmd.Parameters.AddWithValue("@beta", llseFit.Beta);
                cmd.Parameters.AddWithValue("@chi2", llseFit.ChiSquare);
                cmd.Parameters.AddWithValue("@points", llseFit.NumPoints);

                cmd.ExecuteNonQuery();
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
    }
}
