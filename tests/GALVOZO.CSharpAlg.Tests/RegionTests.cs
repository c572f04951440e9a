/*
 * Exercises PointCloudProc's region routines on small synthetic grids built with TestGrid: merging
 * two FOV height buffers onto one canvas, picking a cell height, measuring flatness over ROIs,
 * masking a raised region, and reporting bad input. Each test builds its input, makes one call,
 * then checks the return code, the error text and the output buffers. The Flatness helper builds
 * the shared flatness scene for three tests, and its referenceCount parameter lets the error test
 * drop points. The save test writes to a fixed directory and removes it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GALVOZO.CSharp.DataStruct;
using GALVOZO.InterfaceStruct;
using Xunit;

namespace GALVOZO.CSharpAlg.Tests
{
    public class RegionTests
    {
        [Fact]
        public unsafe void MergeFovData_ShiftsLowerAndHigherFovOntoContinuousSlope()
        {
            // One surface s(x, y) = 1 + 0.1x + 0.3y seen by two 4 x 6 FOVs at x = 0 and x = 4; the
            // second reads 0.5 low, then 0.5 high. They overlap in columns 4 and 5.
            Func<int, int, float> surface = (x, y) => 1 + 0.1f * x + 0.3f * y;
            // Each offset runs a full, independent merge, so a FOV reading low and one reading
            // high must both land back on the true surface.
            foreach (float offset in new[] { -0.5f, 0.5f })
            {
                // 24 = 4 rows x 6 columns per FOV; the canvas is 4 x 10 because the second FOV
                // starts at column 4 and ends at column 9.
                float[] fov0 = new float[24], fov1 = new float[24], canvas = new float[40];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 6; c++)
                    {
                        fov0[r * 6 + c] = surface(c, r);
                        // FOV column c lands on canvas column 4 + c, so FOV columns 0 and 1 are
                        // the overlap.
                        fov1[r * 6 + c] = surface(4 + c, r) + offset;
                    }
                }
                // Five of the second FOV's eight overlap cells hold no height.
                foreach (int empty in new[] { 0, 1, 6, 7, 12 })
                {
                    // Indices 0, 1, 6, 7 and 12 are (row 0, col 0), (0, 1), (1, 0), (1, 1) and (2,
                    // 0), which leaves only (2, 1), (3, 0) and (3, 1) to carry the offset.
                    fov1[empty] = 0;
                }
                int ret;
                string errorMsg;
                // The pointers are valid only inside this block while the arrays are pinned, so
                // the call must run here.
                fixed (float* p0 = fov0, p1 = fov1, merged = canvas)
                {
                    ret = PointCloudProc.MergeFovData(new List<IntPtr> { (IntPtr)p0, (IntPtr)p1 },
                        new List<PointCloudProc.PT> { new PointCloudProc.PT(0, 0), new PointCloudProc.PT(4, 0) }, 4, 6, (IntPtr)merged, 4, 10, out errorMsg);
                }

                Assert.Equal(0, ret);
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 10; c++)
                    {
                        // Four decimal places: for row 3, column 9 the canvas must hold 1 + 0.9 +
                        // 0.9 = 2.8, and a leftover offset of 0.5 fails the check.
                        Assert.Equal(surface(c, r), canvas[r * 10 + c], 4);
                    }
                }
            }
        }

        [Fact]
        public void AutoComputeCellHeight_GivesMostFrequentHeightAboveBase()
        {
            // Base cells at 0 and cells at 20 (map units), a few at 25; PixelSizeZ is 3.
            double[,] raw = TestGrid.Make(10, 10, (i, j) => i < 4 ? 0 : (i == 9 && j < 3 ? 25 : 20));

            // 40 cells sit at 0 (rows 0 to 3), 57 at 20 and 3 at 25, so 20 is the most frequent
            // height above the base.
            PointCloudProc.AutoComputeCellHeight(TestGrid.Set(raw), out string errorMsg, out double cellHeight);

            Assert.Equal(string.Empty, errorMsg);
            // The expected 60 is 20 map units times the PixelSizeZ of 3 from the comment above.
            Assert.Equal(20 * 3, cellHeight, 9);
        }

        /// <summary>
        /// 60 x 60 grid; each reference point's ROI (+-7 cells) is flat at a tilted plane's height
        /// at its centre plus a saddle of +-1; the first point's ROI has no data.
        /// </summary>
        private static Geom3D_Error Flatness(double[] compensate, bool saveResult, out double flatness, out string errorMsg, int referenceCount = 5)
        {
            // The saddle adds nothing overall: the x moment is 15 - 45 - 15 + 45 = 0, and the y
            // moment is also 0.
            double[] saddle = { 0, 1, -1, -1, 1 };
            int[,] centres = { { 30, 30 }, { 15, 15 }, { 45, 15 }, { 15, 45 }, { 45, 45 } };
            double[,] raw = TestGrid.Make(60, 60, (i, j) => 0);
            List<QTINGPOINT> pointList = new List<QTINGPOINT>();
            for (int k = 0; k < referenceCount; k++)
            {
                // Image y is flipped into the grid row. For example, y 15 becomes row 44, and the
                // plane height uses that row.
                int col = centres[k, 0], row = 59 - centres[k, 1];
                // A block of ±7 around centres between 15 and 45 covers 15 x 15 cells from 8 to
                // 52, inside the 60-cell grid.
                for (int i = row - 7; i <= row + 7; i++)
                {
                    for (int j = col - 7; j <= col + 7; j++)
                    {
                        // The first ROI gets 9999, the value the summary above describes as no
                        // data.
                        raw[i, j] = k == 0 ? 9999 : 10 + 0.05 * col + 0.02 * row + saddle[k];
                    }
                }
                // The reference point keeps its unflipped image coordinates.
                pointList.Add(new QTINGPOINT(centres[k, 0], centres[k, 1], 0));
            }
            List<int> sizes = Enumerable.Repeat(14, referenceCount).ToList();
            // Compensation is switched on only when an array is passed.
            return PointCloudProc.ComputeFlatness(TestGrid.Set(raw), pointList, out flatness, out errorMsg, compensate, sizes, sizes.ToList(),
                out _, out _, compensate != null, saveResult);
        }

        [Fact]
        public void ComputeFlatness_GivesSpreadOfRoiDistancesToTheirPlane()
        {
            // The saddle is orthogonal to the tilt, so the fitted plane is the tilt and the
            // distances are +-1 times the cosine of the tilt.
            double cosine = 1 / Math.Sqrt(1 + Math.Pow(0.05 / PointCloudProc.PixelSizeXY, 2) + Math.Pow(0.02 / PointCloudProc.PixelSizeXY, 2));

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, Flatness(null, false, out double flatness, out string errorMsg));
            // The four ROIs sit at +1, -1, -1 and +1 from the plane. Their spread is 2 vertically,
            // which is 2 times the cosine along the plane normal.
            Assert.Equal(2 * cosine, flatness, 9);

            // The compensation is taken by original box: box 0 is dropped, box 1 gets 0.5.
            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, Flatness(new[] { 100, 0.5, 0, 0, 0 }, false, out flatness, out errorMsg));
            // Box 1 is the +1 ROI, so its distance becomes cosine + 0.5 and the spread grows by
            // exactly 0.5.
            Assert.Equal(2 * cosine + 0.5, flatness, 9);
        }

        [Fact]
        public void ComputeFlatness_SaveResultWritesGridRoisAndPoints()
        {
            string dir = @"D:\Flatness\";
            try
            {
                Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, Flatness(null, true, out _, out _));

                string[] grid = File.ReadAllLines(dir + "points.grid");
                Assert.Equal("60 60", grid[0]);
                // That is the "60 60" header plus 61 further lines.
                Assert.Equal(62, grid.Length);
                // The no-data ROI 0 produces no file.
                Assert.False(File.Exists(dir + "0_ROI.grid"));
                string[] roi = File.ReadAllLines(dir + "1_ROI.grid");
                Assert.Equal("15 15", roi[0]);
                // "15 15" matches the 15 x 15 block around each centre.
                Assert.Equal(17, roi.Length);
                string[] points = File.ReadAllLines(dir + "flatnessPoints.csv");
                Assert.Equal(5, points.Length);
                Assert.Equal(15 * PointCloudProc.PixelSizeXY, double.Parse(points[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture), 9);
            }
            finally
            {
                // 0_ROI.grid is left out because the test asserts that it is never written.
                foreach (string file in new[] { "points.grid", "1_ROI.grid", "2_ROI.grid", "3_ROI.grid", "4_ROI.grid", "flatnessPoints.csv" })
                {
                    File.Delete(dir + file);
                }
                Directory.Delete(dir);
            }
        }

        [Fact]
        public void GetCellRegion_MasksRaisedSquareAndPaintsItsBorder()
        {
            // Grid rows 2..5, columns 3..6 raised to 100 (300 in caller units), one raised speck at
            // (8, 0). From offset (2, 1) with rows flipped, the square covers pixels rows 5..8,
            // columns 5..8.
            double[,] raw = TestGrid.Make(10, 10, (i, j) => i >= 2 && i <= 5 && j >= 3 && j <= 6 || i == 8 && j == 0 ? 100 : 0);
            // The image is 12 rows x 14 columns x 3 bytes per pixel.
            byte[] image = new byte[12 * 14 * 3];
            // Pinning keeps the address passed to GetCellRegion fixed for the length of the call.
            GCHandle handle = GCHandle.Alloc(image, GCHandleType.Pinned);
            string errorMsg;
            byte[] mask;
            try
            {
                PointCloudProc.GetCellRegion(TestGrid.Set(raw), handle.AddrOfPinnedObject(), 2, 1, 12, 14, out errorMsg, out mask, 200, 3, true);
            }
            finally
            {
                handle.Free();
            }

            Assert.Equal(string.Empty, errorMsg);
            for (int y = 0; y < 12; y++)
            {
                for (int x = 0; x < 14; x++)
                {
                    // The single speck at grid (8, 0) must not appear in the mask.
                    bool inside = y >= 5 && y <= 8 && x >= 5 && x <= 8;
                    Assert.Equal(inside ? 255 : 0, mask[y * 14 + x]);
                }
            }
            // Byte offset 3 * (5 * 14 + 6) = 228 is pixel (row 5, column 6) on the square's top
            // edge, and it is painted (255, 0, 0). The inside pixel one row down stays black.
            Assert.Equal(new byte[] { 255, 0, 0 }, image[(3 * (5 * 14 + 6))..(3 * (5 * 14 + 6) + 3)]);
            Assert.Equal(new byte[] { 0, 0, 0 }, image[(3 * (6 * 14 + 6))..(3 * (6 * 14 + 6) + 3)]);
        }

        [Fact]
        public void RegionJobs_ReportMissingDataAndTooFewRois()
        {
            PointCloudProc.AutoComputeCellHeight(new QTINGPOINTSET(), out string errorMsg, out _);
            Assert.Equal("输入点云无效或长度错误!", errorMsg);

            // A uniform 3 x 3 grid should give the base-point failure message.
            PointCloudProc.AutoComputeCellHeight(TestGrid.Set(TestGrid.Make(3, 3, (i, j) => 1)), out errorMsg, out _);
            Assert.Equal("计算基准点失败!", errorMsg);

            // A zero image pointer is rejected when the final save argument is true.
            PointCloudProc.GetCellRegion(TestGrid.Set(TestGrid.Make(3, 3, (i, j) => 1)), IntPtr.Zero, 0, 0, 3, 3, out errorMsg, out _, 200, 3, true);
            Assert.Equal("设置保存轮廓图像时,图像数据不能为空!", errorMsg);

            // With only 4 points, and point 0 holding no data, 3 ROIs remain, fewer than the 4
            // required.
            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_ROI_POINT_NOT_ENOUGH, Flatness(null, false, out double flatness, out errorMsg, 4));
            Assert.Equal("提取ROI后,点数小于4,无法进行平面度计算!", errorMsg);
        }
    }
}
