/*
 * Exercises the grid measures of PointCloudProc (area share, tilt angle, volume, coplanarity and
 * height), plus the normal filter and masked cropping. Each case uses a small synthetic height map
 * whose answers can be worked out by hand. Each measure gets a box spanning the whole map and the
 * map's row count, and its results are compared with the hand values. The last test covers empty
 * sets, too few cells and percentiles in the wrong order.
 */
using System;
using System.Linq;
using GALVOZO.CSharp.DataStruct;
using GALVOZO.InterfaceStruct;
using Xunit;

namespace GALVOZO.CSharpAlg.Tests
{
    public class GridMeasureTests
    {
        private static readonly double Pixel = PointCloudProc.PixelSizeXY;

        /// <summary>
        /// 10 x 10 cells at 0 with a 4 x 4 block (rows 2..5, columns 3..6) at blockHeight.
        /// </summary>
        private static double[,] Block(double blockHeight)
        {
            return TestGrid.Make(10, 10, (i, j) => i >= 2 && i <= 5 && j >= 3 && j <= 6 ? blockHeight : 0);
        }

        [Fact]
        public void ComputeAreaPercent_GivesBlockShareCellsAndPhysicalCorners()
        {
            // 4 and 6 lie on either side of the block height 5. The asserts expect the 16 block
            // cells kept at 5 and the other 84 set to 9999, so the share is 16 / 100 = 0.16. The
            // third vertex is box corner (9, 9) scaled to (9p, 9p, 0).
            PointCloudProc.ComputeAreaPercentWithPlaneCorrection(TestGrid.Set(Block(5)), TestGrid.Box(0, 0, 9, 9), 0, 0, 10, 4, 6, 0,
                out string errorMsg, out double areaPercent, out QTINGPOINTSET limited, out QTINGPOINTSET vertexPoints);

            Assert.Equal(string.Empty, errorMsg);
            Assert.Equal(0.16, areaPercent, 9);
            Assert.Equal(16, limited.Points.Count(p => p.z == 5));
            Assert.Equal(84, limited.Points.Count(p => p.z == 9999));
            Assert.Equal(new QTINGPOINT(9 * Pixel, 9 * Pixel, 0), vertexPoints.Points[2]);
        }

        [Fact]
        public void CoplanarityAngle_GivesTiltOfPlaneInDegrees()
        {
            // Heights rise by tan(30°) per unit of physical X.
            double rise = Pixel * Math.Tan(30 * Math.PI / 180);
            // Each column step moves x by p and z by p·tan 30°, so the slope is tan 30° whatever p
            // is.
            QTINGPOINTSET set = TestGrid.Set(TestGrid.Make(8, 8, (i, j) => j * rise));

            PointCloudProc.CoplanarityAngleWithPlaneCorrection(set, TestGrid.Box(0, 0, 7, 7), 0, 0, 8, 0, out string errorMsg, out double angle, out BOUNDINGBOX box);

            Assert.Equal(string.Empty, errorMsg);
            // Columns 0..7 make the box 7p long and 7·rise high.
            Assert.Equal(30, angle, 6);
            Assert.Equal(7 * Pixel, box.Length, 9);
            Assert.Equal(7 * rise, box.Height, 9);
        }

        [Fact]
        public void ComputeVolume_SumsHeightsTimesCellArea()
        {
            // Block(2) gives 16 cells 2 high; marking one corner 9999 leaves 99 valid cells, which
            // lengthOut reports.
            double[,] raw = Block(2);
            raw[9, 9] = 9999;

            PointCloudProc.ComputeVolumeWithPlaneCorrection(TestGrid.Set(raw), TestGrid.Box(0, 0, 9, 9), 0, 0, 10, 10, out string errorMsg,
                out int lengthOut, out double volume, out BOUNDINGBOX box, out QTINGPOINTSET limited);

            Assert.Equal(string.Empty, errorMsg);
            // Each block cell adds height × p², giving 16 · 2 · p²; the expected value is rounded
            // to 2 decimals because the result is compared exactly.
            Assert.Equal(Math.Round(16 * 2 * Pixel * Pixel, 2), volume);
            Assert.Equal(99, lengthOut);
            Assert.Equal(2, box.Height);
            Assert.Equal(16, limited.Points.Count(p => p.z == 2));
        }

        [Fact]
        public void Coplanarity_GivesPeakToValleyAboveTiltedPlane()
        {
            // A tilted plane with +2 at two opposite corners and -2 at the other two: the fitted
            // plane is the tilt itself, so the residuals run from -2 to +2.
            double[,] raw = TestGrid.Make(4, 4, (i, j) => 0.5 * j + 0.25 * i + 10);
            // The offsets +2, +2, −2, −2 sum to zero, and so do their sums weighted by i (0 + 6 +
            // 0 − 6) and by j (0 + 6 − 6 + 0). They therefore add no tilt or shift to a
            // least-squares plane through the cells.
            raw[0, 0] += 2;
            raw[3, 3] += 2;
            raw[0, 3] -= 2;
            raw[3, 0] -= 2;

            double result = PointCloudProc.CoplanarityWithPlaneCorrection(TestGrid.Set(raw), TestGrid.Box(0, 0, 3, 3), 0, 0, 4, 0,
                out string errorMsg, out QTINGPOINTSET distances, out BOUNDINGBOX box);

            Assert.Equal(string.Empty, errorMsg);
            // Peak to valley is 2 − (−2) = 4; cell [1, 2] carries no offset, so its distance is 0.
            Assert.Equal(4, result);
            Assert.Equal(2, TestGrid.Raw(distances)[0, 0], 9);
            Assert.Equal(-2, TestGrid.Raw(distances)[3, 0], 9);
            Assert.Equal(0, TestGrid.Raw(distances)[1, 2], 9);
            Assert.Equal(4, box.Height, 9);
        }

        [Fact]
        public void ComputeHeight_GivesBlockHeightAndItsMinMaxPoints()
        {
            // With percentiles 0 and 100 the expected mean, 16 · 5 / 100 = 0.8, runs over all 100
            // cells. The lowest point is the zero cell at (0, 0). The highest is the first block
            // cell in row order, row 2 column 3, at (3p, 2p, 5).
            Geom3D_Error ret = PointCloudProc.ComputeHeight(TestGrid.Set(Block(5)), TestGrid.Box(0, 0, 9, 9), 0, 0, 10, 0, out string errorMsg, 0, 100,
                out double averHeight, out QTINGPOINT minPoint, out QTINGPOINT maxPoint, out BOUNDINGBOX box);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            Assert.Equal(5, box.Height);
            Assert.Equal(16 * 5 / 100.0, averHeight, 9);
            Assert.Equal(new QTINGPOINT(0, 0, 0), minPoint);
            Assert.Equal(new QTINGPOINT(3 * Pixel, 2 * Pixel, 5), maxPoint);
        }

        [Fact]
        public void NormalFilterDouble_RemovesCellsSteeperThanAngle()
        {
            double[] data = { 0, 0, 0, 10, 10 };
            double[] output = new double[5];

            // The two cells on either side of the 0-to-10 step become 9999 and the other three
            // remain, so the count is 3.
            int kept = PointCloudProc.NormalFilterDouble(ref data[0], 1, 5, 45, ref output[0]);

            Assert.Equal(3, kept);
            Assert.Equal(new double[] { 0, 0, 9999, 9999, 10 }, output);
        }

        [Fact]
        public void CropWithMask_SetsExactlyTheMaskCellsToNoData()
        {
            // Crop image box (2, 1) of 8 x 7 = map rows 1..8, columns 2..8. The mask at (5, 2) of
            // 4 x 3 is map rows 4..7, columns 5..7: rows 3..6, columns 3..5 of the crop.
            QTINGPOINTSET set = TestGrid.Set(TestGrid.Make(10, 10, (i, j) => 1));

            Geom3D_Error ret = PointCloudProc.CropCorrectedPointsWithMask(set, 2, 1, 8, 7, true, 5, 2, 4, 3, out string errorMsg, out QTINGPOINTSET cropped);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            double[,] raw = TestGrid.Raw(cropped);
            Assert.Equal(8, raw.GetLength(0));
            Assert.Equal(7, raw.GetLength(1));
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 7; j++)
                {
                    // The mask covers 4 × 3 = 12 cells; every other cell keeps its value 1.
                    bool masked = i >= 3 && i <= 6 && j >= 3 && j <= 5;
                    Assert.Equal(masked ? 9999 : 1, raw[i, j]);
                }
            }

            // A down-sampled map takes box and mask in full-size pixels, both halved: box (2, 1) of
            // 3 x 4 = map rows 6..8, columns 2..5; mask (3, 2) of 1 x 2 = cells 703 and 704.
            QTINGPOINTSET downSampled = TestGrid.Set(TestGrid.Make(10, 8, (i, j) => 100 * i + j), 2);

            // Image rows 1..3 of the 10-row map are rows 10 − 1 − 3 = 6 to 10 − 1 − 1 = 8. The
            // mask's image row 2 is map row 7, which is why 703 and 704 turn to 9999.
            ret = PointCloudProc.CropCorrectedPointsWithMask(downSampled, 4, 2, 6, 8, true, 6, 4, 2, 4, out errorMsg, out cropped);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            Assert.Equal(new double[,] { { 602, 603, 604, 605 }, { 702, 9999, 9999, 705 }, { 802, 803, 804, 805 } }, TestGrid.Raw(cropped));
        }

        [Fact]
        public void GridMeasures_ReportEmptySetsAndTooFewCells()
        {
            QTINGPOINTSET empty = new QTINGPOINTSET();
            string noSet = Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET.ToString();

            // On an empty set each measure writes the code name GEOM3D_ERROR_NO_3D_POINTSET into
            // its message.
            PointCloudProc.ComputeAreaPercentWithPlaneCorrection(empty, TestGrid.Box(0, 0, 1, 1), 0, 0, 2, 0, 1, 0, out string areaMsg, out _, out _, out _);
            PointCloudProc.CoplanarityAngleWithPlaneCorrection(empty, TestGrid.Box(0, 0, 1, 1), 0, 0, 2, 0, out string angleMsg, out _, out _);
            PointCloudProc.ComputeVolumeWithPlaneCorrection(empty, TestGrid.Box(0, 0, 1, 1), 0, 0, 2, 1, out string volumeMsg, out _, out _, out _, out _);
            Geom3D_Error heightRet = PointCloudProc.ComputeHeight(empty, TestGrid.Box(0, 0, 1, 1), 0, 0, 2, 0, out string heightMsg, 0, 100, out _, out _, out _, out _);
            Assert.Equal(new[] { noSet, noSet, noSet, noSet }, new[] { areaMsg, angleMsg, volumeMsg, heightMsg });
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET, heightRet);

            // Two valid cells cannot define a plane.
            double[,] raw = TestGrid.Make(3, 3, (i, j) => 9999);
            // Only two cells are valid; two points fix no plane, so coplanarity is NaN with
            // POINTS_NOT_ENOUGH.
            raw[0, 0] = raw[1, 1] = 1;
            double result = PointCloudProc.CoplanarityWithPlaneCorrection(TestGrid.Set(raw), TestGrid.Box(0, 0, 2, 2), 0, 0, 3, 0, out string coplanarMsg, out _, out _);
            Assert.True(double.IsNaN(result));
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH.ToString(), coplanarMsg);

            // Percentiles in the wrong order.
            Geom3D_Error percentileRet = PointCloudProc.ComputeHeight(TestGrid.Set(Block(5)), TestGrid.Box(0, 0, 9, 9), 0, 0, 10, 0, out _, 90, 10, out _, out _, out _, out _);
            // A lower percentile above the upper one is rejected as INPUT_PARAM.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM, percentileRet);
        }
    }
}
