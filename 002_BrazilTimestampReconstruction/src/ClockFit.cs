/*
 * Keeps the per-segment state used while fits spread through the anchor network. It holds the
 * segment's RelativeFits keyed by neighbouring segment key, the global fit accepted for it, the
 * parent segment that global fit came from, an ancestor set and a path string. The ancestor set
 * starts with the segment's own key, and AddAncestors rebuilds it from a new parent's set plus the
 * own key. TimestampReconstruction.BetterFit uses this set to refuse a parent that already
 * descends from the child.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrazilTimestampReconstruction
{
    class ClockFit
    {
        private LlseFit globalFit;

        // Local anchors (key: neighbor, value: localAnchors)
        private Dictionary<String, RelativeFit> localAnchors;

        // Round number for dissemination
        private short roundNumber;

        // Number of updates/iterations
        private short numUpdates;

        // Ancestors chain
        private Set<String> fitset;

        // For path tracking
        private String segmentID;
        private String path;
        private String parentSegment;

        public ClockFit(String key)
        {
            localAnchors = new Dictionary<string, RelativeFit>();

            roundNumber = -1;
            numUpdates = -1;
            segmentID = key;

            fitset = new Set<string>();
            fitset.Add(key);

            // A segment that never takes a parent keeps just its own key as its path.
            path = segmentID;
        }

        /// <summary>
        /// Returns the RelativeFit for neighbour key, creating it on first use, after adding the
        /// point (p, q); the same instance is returned so the caller can register it in the
        /// neighbour as well.
        /// </summary>
        public RelativeFit InsertLocalAnchors(String key, double p, double q)
        {
            RelativeFit curSegment;
            if (localAnchors.ContainsKey(key))
            {
                curSegment = localAnchors[key];
            }
            else
            {
                curSegment = new RelativeFit();
                localAnchors.Add(key, curSegment);
            }

            curSegment.InsertNewAnchorPoint(p, q);

            // Return curSegment for bookkeeping
            return curSegment;
        }


        /// <summary>
        /// An existing entry for key is kept, so the RelativeFit that was linked first wins.
        /// </summary>
        public void InsertLinkWithoutAnchors(String key, RelativeFit rfit)
        {
            // Assumes that the link exists
            if (localAnchors.ContainsKey(key))
            {
            }
            else
            {
                localAnchors.Add(key, rfit);
            }
        }

        public LlseFit GlobalFit
        {
            get { return globalFit; }
            set { globalFit = value; }
        }

        public Dictionary<String, RelativeFit> LocalAnchors
        {
            get { return localAnchors; }
        }

        public short RoundNumber
        {
            get { return roundNumber; }
            set { roundNumber = value; }
        }

        public String ParentSegment
        {
            get { return parentSegment; }
            set { parentSegment = value; }
        }

        public void AddAncestor(String parKey)
        {
            fitset.Add(parKey);
        }

        public Boolean HasAncestor(String parKey)
        {
            return fitset.Contains(parKey);
        }

        /// <summary>
        /// Called when a new parent is accepted: the old ancestors are cleared, the parent's set is
        /// combined in, and the own key is added back so that HasAncestor(own key) stays true.
        /// </summary>
        public void AddAncestors(Set<String> parset)
        {
            fitset.Clear();
            fitset += parset;
            fitset.Add(segmentID);
        }

        public void AddToPath(String currBest)
        {
            // Replaces the path rather than appending to it: a parent path "3_1 5_2" and segment
            // id "7_1" give "3_1 5_2 7_1".
            path = currBest + " " + segmentID;
        }

        public String Path
        {
            get { return path; }
        }

        public Set<String> Fitset
        {
            get { return fitset; }
            set { fitset = value; }
        }

    }
}
