/*
 * Builds a 20 by 20 height map with a raised block and wraps it as a one-map grid point set. The
 * set's matrix scales columns and rows by PointCloudProc.PixelSizeXY. Three measures then run over
 * the same point set and the same box of image pixels, and each prints its results followed by the
 * error text it wrote into errorMsg.
 */
using System;
using System.Collections.Generic;
using GALVOZO.CSharp.DataStruct;
using GALVOZO.CSharpAlg;

namespace GALVOZO.CSharpAlg.Example
{
    /// <summary>
    /// Measures a raised block on a small flat height map.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // 20 x 20 cells at height 1, with a 6 x 6 block (rows 7..12, columns 5..10) at height 3.
            double[,] raw = new double[20, 20];
            for (int i = 0; i < 20; i++)
            {
                for (int j = 0; j < 20; j++)
                {
                    // Rows 7..12 and columns 5..10 give a 6 × 6 = 36-cell block standing 2 above
                    // the base; the 10 × 10 box below holds those 36 cells plus 64 base cells.
                    raw[i, j] = i >= 7 && i <= 12 && j >= 5 && j <= 10 ? 3 : 1;
                }
            }
            double[] mat = QTINGCOORD.GetMCS().matrix;
            // GetMCS returns a fresh identity array, so only this map gets the scale. Indices 0
            // and 5 scale the column and row index, so row 7, column 5 at height 3 becomes (5p,
            // 7p, 3) with p = PixelSizeXY.
            mat[0] = mat[5] = PointCloudProc.PixelSizeXY;
            QTINGPOINTSET points = new QTINGPOINTSET(new GALVOZOGridMapList(new List<GALVOZOGridMap> { new GALVOZOGridMap(raw, mat) }));

            // A box around the block, in image pixels, corners listed around it.
            List<QTINGPOINT> box = new List<QTINGPOINT>
            {
                new QTINGPOINT(3, 5, 0), new QTINGPOINT(12, 5, 0), new QTINGPOINT(12, 14, 0), new QTINGPOINT(3, 14, 0)
            };

            // The fifth argument, 20, matches the map's row count, as in every grid measure in the
            // tests. Box rows 5..14 are symmetric in a 20-row map, so they cover the same cells
            // whether rows count from the top or the bottom.
            PointCloudProc.ComputeHeight(points, box, 0, 0, 20, 0, out string errorMsg, 0, 100,
                out double averHeight, out QTINGPOINT minPoint, out QTINGPOINT maxPoint, out BOUNDINGBOX heightBox);
            Console.WriteLine($"ComputeHeight: height {heightBox.Height}, mean {averHeight:F3}, min point ({minPoint.x:F2}, {minPoint.y:F2}, {minPoint.z}), max point ({maxPoint.x:F2}, {maxPoint.y:F2}, {maxPoint.z}) {errorMsg}");

            PointCloudProc.ComputeVolumeWithPlaneCorrection(points, box, 0, 0, 20, 10, out errorMsg,
                out int cellCount, out double volume, out BOUNDINGBOX volumeBox, out QTINGPOINTSET limited);
            Console.WriteLine($"ComputeVolumeWithPlaneCorrection: volume {volume} over {cellCount} cells, box {volumeBox.Length:F2} x {volumeBox.Width:F2} {errorMsg}");

            double coplanarity = PointCloudProc.CoplanarityWithPlaneCorrection(points, box, 0, 0, 20, 0, out errorMsg,
                out QTINGPOINTSET distances, out BOUNDINGBOX planeBox);
            // The printed range is the box centre z minus and plus half its height; in the
            // coplanarity test, residuals from −2 to +2 come with a box 4 high.
            Console.WriteLine($"CoplanarityWithPlaneCorrection: {coplanarity} (distances from {planeBox.CenterPoint.z - planeBox.Height / 2:F3} to {planeBox.CenterPoint.z + planeBox.Height / 2:F3}) {errorMsg}");
        }
    }
}
