/*
 * Holds return codes shared with the native algorithms, and a switch between taking maximum or
 * minimum extremes.
 */
namespace GALVOZO.InterfaceStruct
{
    /// <summary>
    /// 三维几何算法返回码 (与 C 代码共用, 0 表示成功)
    /// </summary>
    public enum Geom3D_Error
    {
        /// <summary>
        /// The numbers have to match the native side's codes.
        /// </summary>
        GEOM3D_SOLVE_OK = 0,
        GEOM3D_ERROR_INPUT_PARAM = 1,
        GEOM3D_ERROR_NO_3D_POINTSET = 2,
        GEOM3D_ERROR_POINTS_NOT_ENOUGH = 3,
        GEOM3D_ERROR_VECTOR_ZERO = 4,
        GEOM3D_ERROR_POINTS_NULL = 5,
        GEOM3D_ERROR_CROP_RECT_OUT_RANGE = 6,
        GEOM3D_ERROR_ROI_POINT_NOT_ENOUGH = 7
    }

    /// <summary>
    /// 取极大值或极小值
    /// </summary>
    public enum MaxMin
    {
        Max = 0,
        Min = 1
    }
}
