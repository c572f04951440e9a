/*
 * Checks the point-set jobs of PointCloudProc on hand-built data. These cover outlier removal and
 * RANSAC line filtering on plain arrays and grids, pixel profiles turned into physical points
 * measured from a plane, and extreme-point picking per slice or after skipping top points. Plain
 * arrays are expected back in input order. Grid results either mark cells 9999 or skip them. The
 * last test lists the error code each job returns for empty, too small or bad input.
 */
using System.Collections.Generic;
using System.Linq;
using GALVOZO.CSharp.DataStruct;
using GALVOZO.InterfaceStruct;
using Xunit;

namespace GALVOZO.CSharpAlg.Tests
{
    public class PointSetTests
    {
        private static readonly double Pixel = PointCloudProc.PixelSizeXY;

        [Fact]
        public void RemoveOutliers_DropsFarPointFromClusterAndFarCellFromGrid()
        {
            List<QTINGPOINT> cluster = new List<QTINGPOINT>();
            for (int k = 0; k < 9; k++)
            {
                // k % 3 and k / 3 put 9 points on a 3 × 3 unit lattice at z = 0; the tenth point,
                // (100, 100, 100), is far from all of them.
                cluster.Add(new QTINGPOINT(k % 3, k / 3, 0));
            }
            QTINGPOINT[] points = cluster.Concat(new[] { new QTINGPOINT(100, 100, 100) }).ToArray();

            int kept = PointCloudProc.RemoveOutliers(new QTINGPOINTSET(points), 3, 1, out QTINGPOINTSET pointsOut);

            // Only the lattice survives, in its original order.
            Assert.Equal(9, kept);
            Assert.Equal(cluster, pointsOut.Points);

            double[,] raw = TestGrid.Make(5, 5, (i, j) => 0);
            raw[2, 3] = 50;
            // On a grid the spike cell is set to 9999 rather than removed, so the map keeps its 5
            // × 5 shape and 24 cells count as kept.
            int keptCells = PointCloudProc.RemoveOutliers(TestGrid.Set(raw), 4, 1, out QTINGPOINTSET mapOut);

            Assert.Equal(24, keptCells);
            double[,] expected = TestGrid.Make(5, 5, (i, j) => i == 2 && j == 3 ? 9999 : 0);
            Assert.Equal(expected, TestGrid.Raw(mapOut));
        }

        [Fact]
        public void RansacFilterLinePoints_KeepsLinePointsAndDropsNoDataCells()
        {
            List<QTINGPOINT> line = Enumerable.Range(0, 10).Select(t => new QTINGPOINT(t, 2 * t, 1)).ToList();
            // (3, 0, 1) is off the line y = 2x, and (5, 10, 4) sits above it in z, so with
            // threshold 0.1 only the ten line points remain.
            QTINGPOINT[] points = line.Concat(new[] { new QTINGPOINT(3, 0, 1), new QTINGPOINT(5, 10, 4) }).ToArray();

            Geom3D_Error ret = PointCloudProc.RansacFilterLinePoints(new QTINGPOINTSET(points), 0.1, out QTINGPOINTSET inliers);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            Assert.Equal(line, inliers.Points);

            double[,] raw = TestGrid.Make(1, 8, (i, j) => j == 2 || j == 5 ? 9999 : 0);
            ret = PointCloudProc.RansacFilterLinePoints(TestGrid.Set(raw), 0.1, out QTINGPOINTSET cells);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            // Dividing x by p recovers column indices: columns 2 and 5 held 9999 and are gone.
            Assert.Equal(new double[] { 0, 1, 3, 4, 6, 7 }, cells.Points.Select(p => p.x / Pixel));
            Assert.All(cells.Points, p => Assert.Equal(0, p.z));
        }

        [Fact]
        public void GetCorrectedDistPoints_GivesPhysicalLinePointsWithDistanceToPlane()
        {
            // A profile at height 0.01 (10 after scaling), a spike at 0.1 that the outlier filter
            // drops, and a point at LimitZ or above that is never used.
            List<QTINGPOINT> pixels = Enumerable.Range(0, 10).Select(x => new QTINGPOINT(x, 0, 0.01)).ToList();
            pixels.Add(new QTINGPOINT(4.5, 0, 0.1));
            pixels.Add(new QTINGPOINT(5, 0, 60));
            GALVOZOPlane plane = new GALVOZOPlane(new QTINGPOINT(0, 0, 4), new GALVOZOVector(0, 0, 2));

            // Expected x is k + 2 pixels and y is 16 = 20 − 1 − 3 pixels. z is the scaled height
            // 10 minus 4, the distance to the plane through z = 4 whose normal (0, 0, 2) has unit
            // form (0, 0, 1).
            Geom3D_Error ret = PointCloudProc.GetCorrectedDistPoints(new QTINGPOINTSET(pixels.ToArray()), plane, 2, 3, 20, 5, 10, out QTINGPOINTSET pointsOut);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            // Ten points remain, so the spike and the point at 60 are both absent.
            Assert.Equal(10, pointsOut.Length);
            for (int k = 0; k < 10; k++)
            {
                Assert.Equal((k + 2) * Pixel, pointsOut.Points[k].x, 9);
                Assert.Equal(16 * Pixel, pointsOut.Points[k].y, 9);
                Assert.Equal(6, pointsOut.Points[k].z, 9);
            }
        }

        [Fact]
        public void PointCloudExtremePoints_GivesOneExtremePointPerSlice()
        {
            double[] z = { 1, 5, 2, 7, 3, 0, 4, 6, 9, 8 };
            QTINGPOINT[] points = Enumerable.Range(0, 10).Select(x => new QTINGPOINT(x, 0, z[x])).ToArray();
            QTINGPOINT[] pointsOut = new QTINGPOINT[10];
            int lengthOut = 0;

            // Slices 2.5 wide from x = 0 to 10 hold x 0–2, 3–4, 5–7 and 8–9. Their greatest z
            // values (5, 7, 6, 9) sit at x = 1, 3, 7 and 8.
            Geom3D_Error ret = PointCloudProc.PointCloudExtremePoints(ref points[0], points.Length, new QTINGPOINT(0, 0, 0), new QTINGPOINT(10, 0, 0),
                new GALVOZOVector(1, 0, 0), new GALVOZOVector(0, 0, 1), MaxMin.Max, 2.5, ref pointsOut[0], ref lengthOut);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            Assert.Equal(new[] { 1.0, 3, 7, 8 }, pointsOut.Take(lengthOut).Select(p => p.x));
        }

        [Fact]
        public void GetExtremePointFromPoints_SkipsRemovedAndAveragesNext()
        {
            QTINGPOINT[] points = Enumerable.Range(1, 5).Select(k => new QTINGPOINT(k, 0, k)).ToArray();
            QTINGPOINT pointO = new QTINGPOINT();

            // Along (0, 0, 1) with Max, the top point z = 5 is skipped and the next two, z = 4 and
            // 3, are averaged to (3.5, 0, 3.5).
            Geom3D_Error ret = PointCloudProc.GetExtremePointFromPoints(ref points[0], 5, new GALVOZOVector(0, 0, 1), MaxMin.Max, 1, 2, ref pointO);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            Assert.Equal(new QTINGPOINT(3.5, 0, 3.5), pointO);
        }

        [Fact]
        public void PointSetJobs_ReportTooFewPointsAndBadArguments()
        {
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET, PointCloudProc.RansacFilterLinePoints(new QTINGPOINTSET(), 1, out _));

            double[,] twoCells = TestGrid.Make(2, 2, (i, j) => i == j ? 0 : 9999);
            // Only two of the four cells are valid, and this is reported as POINTS_NULL rather
            // than NO_3D_POINTSET.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_POINTS_NULL, PointCloudProc.RansacFilterLinePoints(TestGrid.Set(twoCells), 1, out _));

            QTINGPOINT[] pixels = { new QTINGPOINT(0, 0, 0.01), new QTINGPOINT(1, 0, 0.01), new QTINGPOINT(2, 0, 50) };
            GALVOZOPlane plane = new GALVOZOPlane(new QTINGPOINT(0, 0, 0), new GALVOZOVector(0, 0, 1));
            // Two low pixels and one at 50 give NO_3D_POINTSET.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET, PointCloudProc.GetCorrectedDistPoints(new QTINGPOINTSET(pixels), plane, 0, 0, 10, 10, 10, out _));

            QTINGPOINT[] points = { new QTINGPOINT(0, 0, 0), new QTINGPOINT(1, 0, 0), new QTINGPOINT(2, 0, 0) };
            QTINGPOINT pointO = new QTINGPOINT();
            // Skipping 2 and averaging 2 needs 4 points, but only 3 are given.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH,
                PointCloudProc.GetExtremePointFromPoints(ref points[0], 3, new GALVOZOVector(1, 0, 0), MaxMin.Min, 2, 2, ref pointO));
            // A zero direction is refused as VECTOR_ZERO.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_VECTOR_ZERO,
                PointCloudProc.GetExtremePointFromPoints(ref points[0], 3, new GALVOZOVector(0, 0, 0), MaxMin.Min, 0, 1, ref pointO));

            QTINGPOINT[] pointsOut = new QTINGPOINT[3];
            int lengthOut = 0;
            // A slice width of 0 is refused as INPUT_PARAM.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM, PointCloudProc.PointCloudExtremePoints(ref points[0], 3, points[0], points[2],
                new GALVOZOVector(1, 0, 0), new GALVOZOVector(0, 0, 1), MaxMin.Max, 0, ref pointsOut[0], ref lengthOut));
        }
    }
}
