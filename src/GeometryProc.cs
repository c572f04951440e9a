/*
 * Wraps native plane fitting and signed point-to-plane distance, and computes the angle between
 * two planes in managed code. GetMaxHist finds a histogram peak by treating a value array as a
 * one-row grid for PointCloudProc.GetStatisticPoint. Arrays go to the native side as a reference
 * to their first element plus an explicit element count.
 */
using System;
using System.Runtime.InteropServices;
using GALVOZO.CSharp.DataStruct;
using GALVOZO.CSharpAlg;

namespace GALVOZO.InterfaceStruct
{
    /// <summary>
    /// 几何计算: 平面拟合, 点到平面距离, 平面夹角
    /// </summary>
    public static class GeometryProc
    {
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "FitPlane", CallingConvention = CallingConvention.Cdecl)]
        private static extern Geom3D_Error FitPlane(ref QTINGPOINT pointsIn, int length, ref GALVOZOPlane planeOut);

        /// <summary>
        /// 点到平面的有符号距离
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetDistancePoints2Plane", CallingConvention = CallingConvention.Cdecl)]
        public static extern Geom3D_Error GetDistancePoints2Plane(ref QTINGPOINT pointsIn, int length, GALVOZOPlane plane, ref double distanceOut);

        /// <summary>
        /// 最小二乘拟合平面, 至少 3 个点
        /// </summary>
        public static Geom3D_Error FitPlane(QTINGPOINT[] points, ref GALVOZOPlane plane)
        {
            // With fewer than 3 points, or none, it returns before calling native code, which also
            // keeps points[0] from throwing on an empty array.
            if (points == null || points.Length < 3)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
            }
            return FitPlane(ref points[0], points.Length, ref plane);
        }

        /// <summary>
        /// 两平面法向量的夹角 (0..π), isRadian 为 false 时输出角度
        /// </summary>
        public static Geom3D_Error GetAngle2Planes(GALVOZOPlane plane1, GALVOZOPlane plane2, bool isRadian, ref GALVOZOAngle angle)
        {
            GALVOZOVector n1 = plane1.GetVector();
            GALVOZOVector n2 = plane2.GetVector();
            if (n1.IsZero() || n2.IsZero())
            {
                return Geom3D_Error.GEOM3D_ERROR_VECTOR_ZERO;
            }
            n1 = n1.Unit();
            n2 = n2.Unit();
            // Rounding can push the dot product of two unit vectors just past ±1, where Math.Acos
            // returns NaN, so it is clamped. Normals (0, 0, 1) and (0, 1, 1) give cos 0.707 and
            // 45°; opposite normals give 180°, not 0.
            double cos = Math.Max(-1, Math.Min(1, n1.i * n2.i + n1.j * n2.j + n1.k * n2.k));
            angle.angle = isRadian ? Math.Acos(cos) : Math.Acos(cos) * 180 / Math.PI;
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }
    }

    /// <summary>
    /// 统计取点
    /// </summary>
    public static class PointPicker
    {
        /// <summary>
        /// 以 interval 为组距统计直方图, peak 为最多组前后 window 组内数值的平均值
        /// </summary>
        public static Geom3D_Error GetMaxHist(double[] values, int window, double interval, out double peak)
        {
            // peak is an out parameter, so it needs a value before the early return.
            peak = 0;
            if (values == null || values.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
            }
            // The values as one grid row, every one of them above the base.
            GALVOZOGridMapParam param = new GALVOZOGridMapParam { Row = 1, Col = values.Length, Mat = QTINGCOORD.GetMCS().matrix };
            // With the identity matrix each value is its cell's height unchanged; the length check
            // above makes values[0] valid to pass.
            return PointCloudProc.GetStatisticPoint(ref values[0], param, double.NegativeInfinity, window, interval, ref peak);
        }
    }
}
