using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GALVOZO.CSharp.DataStruct;
using Xunit;

namespace GALVOZO.CSharpAlg.Tests
{
    /// <summary>
    /// A test that needs OpenCvSharp's native runtime, which is served for linux-x64 only.
    /// </summary>
    public sealed class X64FactAttribute : FactAttribute
    {
        public X64FactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                Skip = "OpenCvSharp's native runtime is served for linux-x64 only";
            }
        }
    }

    public class CorrectPlaneTests
    {
        /// <summary>
        /// Runs GetCorrectPlane on a rows x cols float height map (mm) that rises by slopeX per
        /// column and slopeY per row, with its last 5 rows raised by 0.1, the board corners at
        /// 1/8 and 3/4 of the map, and an image whose pixels all hold their row index.
        /// </summary>
        private static unsafe string Run(int rows, int cols, double slopeX, double slopeY, byte[] imageOut,
            out QTINGPOINTSET boardPoints, out GALVOZOPlane plane)
        {
            float[] heights = new float[rows * cols];
            byte[] image = new byte[rows * cols * 3];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    heights[i * cols + j] = (float)(slopeX * j + slopeY * i + (i >= rows - 5 ? 0.1 : 0));
                    image[3 * (i * cols + j)] = image[3 * (i * cols + j) + 1] = image[3 * (i * cols + j) + 2] = (byte)i;
                }
            }
            List<QTINGPOINT> corners = TestGrid.Box(cols / 8, rows / 8, cols * 3 / 4, rows * 3 / 4);
            string errorMsg;
            fixed (float* heightPtr = heights)
            fixed (byte* imagePtr = image)
            fixed (byte* imageOutPtr = imageOut)
            {
                PointCloudProc.GetCorrectPlane((IntPtr)heightPtr, (IntPtr)imagePtr, corners, 0, rows, cols, 0, 1, out errorMsg, true,
                    out boardPoints, out plane, (IntPtr)imageOutPtr);
            }
            return errorMsg;
        }

        private static void AssertNormal(GALVOZOPlane plane, double slopeX, double slopeY)
        {
            // z (µm) = 1000 * slope per pixel of PixelSizeXY µm; y runs against the rows (flipped).
            GALVOZOVector expected = new GALVOZOVector(-slopeX * 1000 / PointCloudProc.PixelSizeXY, slopeY * 1000 / PointCloudProc.PixelSizeXY, 1).Unit();
            GALVOZOVector normal = plane.GetVector().Unit();
            Assert.True(normal.k > 0);
            Assert.Equal(expected.i, normal.i, 5);
            Assert.Equal(expected.j, normal.j, 5);
        }

        [X64Fact]
        public void GetCorrectPlane_LevelsTiltedMapOnBoardAndFlipsImage()
        {
            byte[] imageOut = new byte[40 * 40 * 3];

            string errorMsg = Run(40, 40, 0.0002, 0.0001, imageOut, out QTINGPOINTSET boardPoints, out GALVOZOPlane plane);

            Assert.Equal(string.Empty, errorMsg);
            AssertNormal(plane, 0.0002, 0.0001);
            // Grid row r holds image row 39 - r.
            QTINGPOINT[] points = boardPoints.Points;
            Assert.Equal(0, points[24 * 40 + 15].z, 3);
            Assert.Equal(100, points[2 * 40 + 15].z, 0);
            Assert.Equal(new byte[] { 39, 39, 39 }, imageOut[0..3]);
            Assert.Equal(new byte[] { 0, 255, 0 }, imageOut[(3 * (24 * 40 + 15))..(3 * (24 * 40 + 15) + 3)]);

            errorMsg = Run(40, 40, 0, 0, null, out _, out _);
            Assert.Equal("Height map pointer or img pointer is null!", errorMsg);
        }

        [X64Fact]
        public void GetCorrectPlane_HalvesMapsAboveFourMillionCells()
        {
            byte[] imageOut = new byte[2002 * 2002 * 3];

            string errorMsg = Run(2002, 2002, 0.000005, 0.0000025, imageOut, out QTINGPOINTSET boardPoints, out GALVOZOPlane plane);

            Assert.Equal(string.Empty, errorMsg);
            AssertNormal(plane, 0.000005, 0.0000025);
            GALVOZOGridMap map = boardPoints.MapList.GridMapList[0];
            Assert.Equal(1001, map.Param.Row);
            Assert.Equal(2 * PointCloudProc.PixelSizeXY, map.Param.Mat[0]);
        }
    }
}
