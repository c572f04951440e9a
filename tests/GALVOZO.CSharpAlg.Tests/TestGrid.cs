using System.Collections.Generic;
using GALVOZO.CSharp.DataStruct;
using GALVOZO.CSharpAlg;

namespace GALVOZO.CSharpAlg.Tests
{
    /// <summary>
    /// Grid sets as the program builds them: one map, full-size (mat[0] = mat[5] = PixelSizeXY) or
    /// down-sampled (twice that).
    /// </summary>
    internal static class TestGrid
    {
        public static QTINGPOINTSET Set(double[,] raw, int downSample = 1)
        {
            double[] mat = QTINGCOORD.GetMCS().matrix;
            mat[0] = mat[5] = downSample * PointCloudProc.PixelSizeXY;
            return new QTINGPOINTSET(new GALVOZOGridMapList(new List<GALVOZOGridMap> { new GALVOZOGridMap(raw, mat) }));
        }

        /// <summary>
        /// rows x cols cells, each value(row, col).
        /// </summary>
        public static double[,] Make(int rows, int cols, System.Func<int, int, double> value)
        {
            double[,] raw = new double[rows, cols];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    raw[i, j] = value(i, j);
                }
            }
            return raw;
        }

        public static double[,] Raw(QTINGPOINTSET set)
        {
            return set.MapList.GridMapList[0].RawData;
        }

        /// <summary>
        /// The four corners of a box in image pixels, listed around it.
        /// </summary>
        public static List<QTINGPOINT> Box(double left, double top, double right, double bottom)
        {
            return new List<QTINGPOINT> { new QTINGPOINT(left, top, 0), new QTINGPOINT(right, top, 0), new QTINGPOINT(right, bottom, 0), new QTINGPOINT(left, bottom, 0) };
        }
    }
}
