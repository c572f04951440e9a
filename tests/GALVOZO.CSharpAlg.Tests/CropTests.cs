/*
 * Checks RemoveNaNValue and CropCorrectedPoints on small grids whose cell values encode their row
 * and column, so each assertion shows which cells were kept.
 */
using GALVOZO.CSharp.DataStruct;
using GALVOZO.InterfaceStruct;
using Xunit;

namespace GALVOZO.CSharpAlg.Tests
{
    public class CropTests
    {
        [Fact]
        public void RemoveNaNValue_DropsNaNAndNoDataPointsInOrder()
        {
            QTINGPOINT[] points =
            {
                new QTINGPOINT(1, 2, 3), new QTINGPOINT(double.NaN, 0, 0), new QTINGPOINT(4, 5, 9999),
                new QTINGPOINT(0, 0, double.NaN), new QTINGPOINT(6, 7, 8)
            };

            // A point is dropped when any coordinate is NaN or z is 9999; survivors keep their
            // order.
            QTINGPOINT[] kept = PointCloudProc.RemoveNaNValue(points);

            Assert.Equal(new[] { new QTINGPOINT(1, 2, 3), new QTINGPOINT(6, 7, 8) }, kept);
        }

        [Fact]
        public void CropCorrectedPoints_ReturnsMirroredBoxWithMovedMatrix()
        {
            // 4 x 5 grid, cell (i, j) = 10i + j. Image rows 0..1 are map rows 2..3 (stored flipped).
            QTINGPOINTSET set = TestGrid.Set(TestGrid.Make(4, 5, (i, j) => 10 * i + j));

            // The arguments are image x, image y, rows and columns: 2 rows by 3 columns from
            // column 1. Image rows 0..1 of a 4-row map are map rows 4 − 1 − 1 = 2 and 4 − 1 − 0 =
            // 3.
            Geom3D_Error ret = PointCloudProc.CropCorrectedPoints(set, 1, 0, 2, 3, out string errorMsg, out QTINGPOINTSET cropped);

            Assert.Equal(Geom3D_Error.GEOM3D_SOLVE_OK, ret);
            Assert.Equal(new double[,] { { 21, 22, 23 }, { 31, 32, 33 } }, TestGrid.Raw(cropped));
            double[] mat = cropped.MapList.GridMapList[0].Param.Mat;
            // The crop's first cell (row 2, column 1) moves into the translation, so its first
            // point is (1·p, 2·p, 21).
            Assert.Equal(1 * PointCloudProc.PixelSizeXY, mat[3], 9);
            Assert.Equal(2 * PointCloudProc.PixelSizeXY, mat[7], 9);
            Assert.Equal(new QTINGPOINT(PointCloudProc.PixelSizeXY, 2 * PointCloudProc.PixelSizeXY, 21), cropped.Points[0]);
        }

        [Fact]
        public void CropCorrectedPoints_BoxRightOfGridIsInputError()
        {
            QTINGPOINTSET set = TestGrid.Set(TestGrid.Make(4, 5, (i, j) => 1));

            // Column 5 lies past column 4, the last column of a 5-column grid.
            Geom3D_Error ret = PointCloudProc.CropCorrectedPoints(set, 5, 0, 2, 2, out string errorMsg, out QTINGPOINTSET cropped);

            Assert.Equal(Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM, ret);
            Assert.Equal("选框X方向超出边界", errorMsg);
            Assert.False(cropped.IsValid);
        }
    }
}
