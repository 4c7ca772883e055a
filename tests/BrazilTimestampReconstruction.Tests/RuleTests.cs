/*
 * Tests for the rules that decide when a clock link fit is kept and how segments pick their
 * parents. RelativeFitRuleTests builds RelativeFit links from anchor points lying on known lines
 * and checks when ComputeRelativeFit keeps a LocalFit and how ComputeGlobalFit joins a parent fit
 * with a link. ReconstructionRuleTests uses reflection to seed four segments into a private fit
 * table. It then drives UpdateFit and BetterFit and reads Path, ParentSegment and HasAncestor back
 * from those segments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BrazilTimestampReconstruction;
using Xunit;

namespace BrazilTimestampReconstruction.Tests
{
    public class RelativeFitRuleTests
    {
        /// <summary>
        /// Anchor x values start at 0 and are spaced 1024 * 600 = 614400 apart, with y taken from
        /// the given line; count 4 gives x = 0, 614400, 1228800 and 1843200.
        /// </summary>
        static RelativeFit Link(int count, Func<double, double> line)
        {
            RelativeFit link = new RelativeFit();
            for (int i = 0; i < count; i++)
            {
                double x = i * 1024.0 * 600;
                link.InsertNewAnchorPoint(x, line(x));
            }
            return link;
        }

        [Fact]
        public void TooFewPointsKeepNoFit()
        {
            RelativeFit link = Link(4, x => x + 10);
            // With a threshold of 4, the test expects four anchors to leave LocalFit null.
            link.ComputeRelativeFit(4, false);
            Assert.Null(link.LocalFit);

            // A fifth point on the same line is expected to make ComputeRelativeFit produce a fit.
            link.InsertNewAnchorPoint(1.0e7, 1.0e7 + 10);
            link.ComputeRelativeFit(4, false);
            Assert.NotNull(link.LocalFit);
        }

        [Theory]
        [InlineData(150.0, true)]
        [InlineData(250.0, false)]
        public void SelfLinkSkewIsBoundedBy200PpmAfterScalingBy1024(double ppm, bool kept)
        {
            // The y side runs at 1/1024 of the x rate, slowed by ppm; a self link is expected to
            // accept 150 ppm and reject 250 ppm.
            RelativeFit link = Link(6, ticks => ticks / 1024.0 * (1 - ppm * 1.0e-6) + 5000);
            link.ComputeRelativeFit(Constants.MIN_ANCHORS, true);
            Assert.Equal(kept, link.LocalFit != null);
        }

        [Theory]
        [InlineData(50.0, true)]
        [InlineData(1000.0, false)]
        [InlineData(-150.0, false)]
        public void LinkSkewBetweenSegmentsIsBoundedBy100Ppm(double ppm, bool kept)
        {
            // The slope is 1 - ppm * 1e-6, so -150 ppm gives 1.00015; only the 50 ppm case is
            // expected to keep a fit.
            RelativeFit link = Link(6, x => x * (1 - ppm * 1.0e-6) + 777);
            link.ComputeRelativeFit(2, false);
            Assert.Equal(kept, link.LocalFit != null);
        }

        static LlseFit Fit(double alpha, double beta, short points, double chi2)
        {
            return new LlseFit(alpha, beta) { NumPoints = points, ChiSquare = chi2 };
        }

        [Fact]
        public void GlobalFitComposesTheParentWithTheLink()
        {
            LlseFit parent = Fit(2, 3, 10, 2.0);
            LlseFit link = Fit(4, 5, 30, 4.0);
            RelativeFit relative = new RelativeFit();

            // Flip: the child is the link's x side, so its global time is parent(link(x)).
            LlseFit flipped = relative.ComputeGlobalFit(parent, link, true, 4);
            // At x = 7 the link gives 4 * 7 + 5 = 33, and the parent gives 2 * 33 + 3 = 69.
            Assert.Equal(2 * (4 * 7.0 + 5) + 3, flipped.Alpha * 7.0 + flipped.Beta, 9);

            // No flip: the child is the link's y side, so its global time is parent(link^-1(y)).
            LlseFit inverted = relative.ComputeGlobalFit(parent, link, false, 4);
            // At y = 7 the inverted link gives (7 - 5) / 4 = 0.5, and the parent gives 2 * 0.5 + 3
            // = 4.
            Assert.Equal(2 * ((7.0 - 5) / 4) + 3, inverted.Alpha * 7.0 + inverted.Beta, 9);

            // Point counts add up and the chi-square is weighted by each side's share of points.
            Assert.Equal(40, flipped.NumPoints);
            // The parent holds 10 of 40 points and the link holds 30 of 40, so 0.25 * 2.0 + 0.75 *
            // 4.0 = 3.5.
            Assert.Equal(0.25 * 2.0 + 0.75 * 4.0, flipped.ChiSquare, 12);
        }

        [Fact]
        public void GlobalFitNeedsTwoUsableFits()
        {
            RelativeFit relative = new RelativeFit();
            // A side with 3 points, below the threshold of 4, is expected to give no fit.
            Assert.Null(relative.ComputeGlobalFit(Fit(2, 3, 3, 0), Fit(4, 5, 30, 0), true, 4));
            Assert.Null(relative.ComputeGlobalFit(Fit(2, 3, 10, 0), Fit(4, 5, 3, 0), false, 4));
            Assert.Null(relative.ComputeGlobalFit(null, Fit(4, 5, 30, 0), false, 4));
            // An undefined offset gives no fit.
            Assert.Null(relative.ComputeGlobalFit(Fit(2, Double.NaN, 10, 0), Fit(4, 5, 30, 0), true, 4));
        }
    }

    public class ReconstructionRuleTests
    {
        readonly TimestampReconstruction reconstruction = new TimestampReconstruction("Data Source=127.0.0.1");
        readonly Dictionary<String, ClockFit> segments;

        public ReconstructionRuleTests()
        {
            // The segments that AnchorReader would put into the reconstruction's fit table.
            FieldInfo field = typeof(TimestampReconstruction).GetField("brazilFit", BindingFlags.NonPublic | BindingFlags.Instance);
            // If the field name does not match, GetField returns null and GetValue throws a
            // NullReferenceException.
            segments = (Dictionary<String, ClockFit>)field.GetValue(reconstruction);
            // xUnit builds a new class instance for each test, so every test starts with just
            // these four segments.
            foreach (String key in new[] { "1_0", "2_0", "3_0", "3_1" })
                segments.Add(key, new ClockFit(key));
        }

        static LlseFit Fit(double chi2)
        {
            // Every fit here has the same line and point count, so chi-square is the only value
            // that changes.
            return new LlseFit(1, 0) { NumPoints = 10, ChiSquare = chi2 };
        }

        [Fact]
        public void BetterFitRefusesFitsOverHighChi()
        {
            Assert.False(reconstruction.BetterFit("2_0", "1_0", Fit(Constants.HIGH_CHI + 1)));
            // A chi-square equal to HIGH_CHI still passes, so the bound includes HIGH_CHI itself.
            Assert.True(reconstruction.BetterFit("2_0", "1_0", Fit(Constants.HIGH_CHI)));
        }

        [Fact]
        public void LowerChiSquareWins()
        {
            // 2_0 now holds a fit with chi-square 5, so a new candidate must come in below 5.
            reconstruction.UpdateFit("2_0", "1_0", Fit(5));
            Assert.True(reconstruction.BetterFit("2_0", "3_0", Fit(4)));
            Assert.False(reconstruction.BetterFit("2_0", "3_0", Fit(6)));
        }

        [Fact]
        public void ParentDescendedFromTheChildIsRefused()
        {
            reconstruction.UpdateFit("2_0", "1_0", Fit(5));
            reconstruction.UpdateFit("3_0", "2_0", Fit(5));
            // 3_0 descends from 2_0, so making it 2_0's parent would form a loop; the test expects
            // a refusal even at chi-square 1.
            Assert.False(reconstruction.BetterFit("2_0", "3_0", Fit(1)));
        }

        [Fact]
        public void PathAndAncestorsFollowTheParent()
        {
            reconstruction.UpdateFit("2_0", "1_0", Fit(5));
            reconstruction.UpdateFit("3_0", "2_0", Fit(5));
            Assert.Equal("1_0 2_0 3_0", segments["3_0"].Path);
            Assert.Equal("2_0", segments["3_0"].ParentSegment);
            Assert.True(segments["3_0"].HasAncestor("1_0"));

            // A new parent replaces the old chain.
            reconstruction.UpdateFit("3_0", "1_0", Fit(1));
            Assert.Equal("1_0 3_0", segments["3_0"].Path);
            Assert.False(segments["3_0"].HasAncestor("2_0"));
            // HasAncestor is expected to count the segment itself.
            Assert.True(segments["3_0"].HasAncestor("3_0"));
        }

        [Fact]
        public void SegmentsNeedNoFitFromThemselvesOrForGpsNodes()
        {
            Assert.True(reconstruction.SegmentDoesNotNeedFit("2_0", "2_0"));
            Assert.True(reconstruction.SegmentDoesNotNeedFit("2_0", "-1_0"));
            Assert.False(reconstruction.SegmentDoesNotNeedFit("2_0", "3_1"));
        }

        [Fact]
        public void KeyGreaterComparesNodesAsNumbers()
        {
            // Node numbers are compared as numbers, so 12 beats 3, although the string "12" sorts
            // before "3".
            Assert.True(Utils.KeyGreater("12_0", "3_5"));
            Assert.False(Utils.KeyGreater("3_5", "12_0"));
            // Keys on the same node are not greater in either direction.
            Assert.False(Utils.KeyGreater("3_1", "3_0"));
            Assert.False(Utils.KeyGreater("3_0", "3_1"));
        }
    }
}
