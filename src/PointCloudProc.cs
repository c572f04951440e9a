/*
 * Wraps a native point-cloud library so height maps and grid point sets can be corrected,
 * measured, cropped, filtered and merged from managed code. GetCorrectPlane turns a raw float
 * height map into a plane-corrected grid point set. The measurement and crop methods take such a
 * grid-backed set and unwrap its first map with pc_to_map. When the map's matrix shows
 * down-sampling, they divide box coordinates by DownSampleSize, then run a native routine on the
 * row-major buffer and wrap the result with map_to_pc. The static PixelSizeXY, LimitZ and the 9999
 * sentinel hold across all calls, and the two MergeFovData overloads stitch several field-of-view
 * height maps into one canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using GALVOZO.InterfaceStruct;
using GALVOZO.CSharp.DataStruct;

using OpenCvSharp;

namespace GALVOZO.CSharpAlg
{
    /// <summary>
    /// 点云处理类
    /// </summary>
    public class PointCloudProc
    {
        /// <summary>
        /// Sentinel depth that marks a grid cell as holding no point. RemoveNaNValue, CropPoints,
        /// GetCorrectPlane and the overlap-difference loop compare against it exactly, while
        /// RemoveInvalidValue treats any value of 9999 or more as empty. Mask and crop code writes
        /// it into cells to blank them, and ComputeFlatness also leaves it in flatness when it
        /// fails.
        /// </summary>
        private const int invalid_val = 9999;

        #region c代码
        //提取位于某平面上下一定范围内的点
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetPointsByLimitPlane", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetPointsByLimitPlane(ref double pData, GALVOZOGridMapParam paramIn, GALVOZOPlane plane, double minDist, double maxDist, ref IntPtr pSubGrid, ref GALVOZOGridMapParam paramOut);

        // 根据上述平面标定结果，对点集进行校正并提取有效区域
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetPointsLimitWithPlaneCorrection", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetPointsLimitWithPlaneCorrection(ref double pData, GALVOZOGridMapParam paramIn, double minDist, double maxDist, ref double pDataLimited, ref int totalValidCount, ref int limitedLength);


        /// <summary>
        /// The native entry points here take arrays as a ref to their first element. For a
        /// double[,] the runtime pins the array and passes a pointer to its contiguous row-major
        /// storage, so native code sees Row*Col doubles with Col as the stride. Output buffers are
        /// allocated by the managed caller at full size, and the native side reports how many
        /// entries it filled through a ref length.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "PointCloudExtremePoints", CallingConvention = CallingConvention.Cdecl)]
        public static extern Geom3D_Error PointCloudExtremePoints(ref QTINGPOINT pointsIn, int lengthI,
            QTINGPOINT startP, QTINGPOINT endP, GALVOZOVector vectSlice, GALVOZOVector vectExtreme, MaxMin max, double sliceWidth,
            ref QTINGPOINT pointsO, ref int lengthO);

        /// <summary>
        /// GetCorrectPlane calls this with the full grid as data_in and a separate buffer of the
        /// same shape as data_out. It acts only on valid_count afterwards, and treats zero as no
        /// board left after the distance filter.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "filter_points_by_plane_gpu", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int filter_points_by_plane_gpu(ref double data_in, GALVOZOGridMapParam param_in, GALVOZOPlane plane_in,
                   double dist_threshold, ref double data_out, ref int valid_count);
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetCornerPointsOut", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void GetCornerPointsOut(ref double pData, GALVOZOGridMapParam paramIn, double angle, ref QTINGPOINT centerPoint, ref QTINGPOINT minPtX, ref QTINGPOINT maxPtX,
                                                  ref QTINGPOINT minPtY, ref QTINGPOINT maxPtY, ref double length, ref double width, ref double rad);

        /// <summary>
        /// Works on pdata in place over rows*cols cells. GetCorrectPlane passes prHigh * ZFactor as
        /// the threshold after prHigh has already been multiplied by 100.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "filter_by_height", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int filter_by_height(ref double pdata, int rows, int cols, double height_threshold);

        /// <summary>
        /// ComputeVolumeWithPlaneCorrection reads volume_out as a summed height over the limited
        /// grid and multiplies it by PixelSizeXY squared to get the volume. minHeight and maxHeight
        /// give the vertical extent used for the box height.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetHeightSum", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetHeightSum(ref double pData, GALVOZOGridMapParam paramIn, ref double minHeight, ref double maxHeight, ref double volume_out);

        /// <summary>
        /// No output buffer is passed, so as GetCorrectPlane uses it the corrected depths come back
        /// in pData itself. The grid is then rewrapped and returned as boardPoints.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetCorrectPointsWithPlane2", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetCorrectPointsWithPlane2(ref double pData, GALVOZOGridMapParam paramIn, GALVOZOPlane plane);

        /// <summary>
        /// Like the grid variant, this writes its results back into the same point array.
        /// GetCorrectedDistPoints returns the error code of this call as its own result.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetCorrectPointsWithPlane3", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetCorrectPointsWithPlane3(ref QTINGPOINT pointsIn, int length, GALVOZOPlane plane);


        // 获取深度数据的最大和最小值
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetMinMax", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetMinMax(ref double pData, GALVOZOGridMapParam paramIn,
                                                   ref double minHeight, ref double maxHeight);

        /// <summary>
        /// ptr receives one byte per image pixel. GetCellRegion allocates masker as imgRows*imgCols
        /// bytes before the call, and the down-sample flag and threshold are worked out on the
        /// managed side.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "ExtractCellRegion", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error ExtractCellRegion(ref double pData, IntPtr imgData, int imgRows, int imgCols, int offsetX, int OffsetY, bool is_down_sample, double threshold, int kernelSize,
            GALVOZOGridMapParam paramIn, bool isSaveImg, ref byte ptr);

        /// <summary>
        /// 获取平均值
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetStatisticPoint", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetStatisticPoint(ref double pData, GALVOZOGridMapParam paramIn, double baseHeight, int window, double step, ref double heightOut);

        // 获取选框内校正后的点云数据 (调节选框时使用)
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetCropPointsWithPlaneCorrection", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetCropPointsWithPlaneCorrection(ref double pData, GALVOZOGridMapParam paramIn, ref double minDepth, ref double maxDepth, ref double maxDepthDiff);

        /// <summary>
        /// Frees a buffer that the native side allocated. GridMapGenerate calls it right after
        /// copying the sub-grid that GetPointsByLimitPlane handed back through pSubGrid, so that
        /// buffer never outlives the copy.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "ReleaseMemorydouble", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ReleaseMemorydouble(ref IntPtr data);

        /// <summary>
        /// Computes a center straight from a grid buffer. GetCenter is the only caller, and
        /// GetPointsCenter(QTINGPOINTSET, ref) uses that path when the set holds exactly one grid
        /// map.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetPointsCenter", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetPointsCenter(ref double pData, GALVOZOGridMapParam paramIn, ref QTINGPOINT center);

        /// <summary>
        /// GetCorrectPlane passes a QTINGPOINT buffer sized for the full rows*cols image, and
        /// countOut tells how many board points were written into it.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetBoardPoints", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetBoardPoints(ref double pData, GALVOZOGridMapParam paramIn, int parentCols,
            bool isShowBoard, IntPtr imgPtr, double zval, double halfRange, ref QTINGPOINT pointOut, ref int countOut);

        /// <summary>
        /// Writes the max and min corners of the grid's extent. CropPoints uses them for the box it
        /// shrinks, and the GetBoundingBox overload uses them directly when angle is zero.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetBox3DCorrect", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetBox3DCorrect(ref double pData, GALVOZOGridMapParam paramIn, ref QTINGPOINT max, ref QTINGPOINT min);

        // 插值补全点云深度值 无数据点标1, 区域内无值填充9999
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "InterpolationGPU", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error InterpolationGPU(ref double pData, ref int refIdx, int invalidCount, GALVOZOGridMapParam paramIn, int windowSize, bool isZeroValid);

        /// <summary>
        /// Raw byte copy with no type handling, so callers pass byte counts. rows*cols*4 is used
        /// for float height maps and rows*cols*3 for 8-bit three-channel images.
        /// </summary>
        [DllImport("Kernel32.dll")]
        internal static extern void CopyMemory(IntPtr dest, IntPtr source, uint size);

        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "CopyDiffTypeMeomery", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CopyDiffTypeMeomery(IntPtr srcData, IntPtr dstData, uint dataCount);

        // 根据高度图数据获取校正后的三维数据
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetPointsFromHeightMap", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetPointsFromHeightMap(IntPtr heightMapPtr, ref QTINGPOINT vertexPointList, int vertexCount,
                                                        double angle, double threshold, double prLow, double prHigh, int pcRows, int pcCols, int parentCols,
                                                        int contructMode, double zLimit, ref double rawData, double zFactor, ref int validCount, ref double boardDataOut);


        /// <summary>
        /// ComputeVolumeWithPlaneCorrection passes separate input and output buffers with 70 as the
        /// angle. ComputeFlatness passes the same buffer for both with 30, so the routine is used
        /// both in place and out of place.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "NormalFilterDouble", CallingConvention = CallingConvention.Cdecl)]
        public static extern int NormalFilterDouble(ref double data_in, int rows, int cols, double filter_angle, ref double data_out);


        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "CopyDiffTypeMeomery2", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CopyDiffTypeMeomery2(IntPtr srcData, IntPtr dstData, uint dataCount);


        /// <summary>
        /// matrix is read as 16 doubles. The GetBoundingBox overload passes a matrix whose
        /// upper-left 2x2 block holds a rotation about Z, and pointsOut must hold length points.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetPointSetTransform", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetPointSetTransform(ref QTINGPOINT pointsIn, int length, ref double matrix, ref QTINGPOINT pointsOut);

        /// <summary>
        /// removeCount and avgCount are counts of points, and the managed wrapper below rejects
        /// sets where their sum exceeds the set length. ComputeFlatness calls this directly with
        /// 10% of the ROI points for each.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetExtremePointFromPoints", CallingConvention = CallingConvention.Cdecl)]
        public static extern Geom3D_Error GetExtremePointFromPoints(ref QTINGPOINT pointsIn, int length,
            GALVOZOVector tzVector, MaxMin maxMin, int removeCount, int avgCount, ref QTINGPOINT pointO);


        /// <summary>
        /// Filters the grid in place over rows*cols cells. CoplanarityAngleWithPlaneCorrection runs
        /// it on the input map before the map is turned into points and a plane is fitted.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "StaticSticFilterDouble", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int StaticSticFilterDouble(ref double pData, int rows, int cols);

        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetExtremePointSimple", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void GetExtremePointSimple(ref double pointsIn, int length, MaxMin maxMin, int removeCount, int avgCount, ref double extremeZ);

        #endregion

        /// <summary>
        /// Shared static state for every call. It feeds PixelSizeZ and ZFactor, the matrix scales
        /// and offsets set in GetPointsFromHeightMap and the crop methods, and the down-sample test
        /// |Mat[0] - PixelSizeXY| &gt; 2. It must be set before processing. A value under 0.5
        /// rounds PixelSizeZ to zero, which the cell-height and cell-region methods reject.
        /// </summary>
        public static double PixelSizeXY { get; set; } = 3.15;

        /// <summary>
        /// Forwarded as zLimit to the native height-map conversion. GetCorrectedDistPoints drops
        /// every point whose z is at or above it.
        /// </summary>
        public static double LimitZ { get; set; } = 50.0; // 默认数据有效最大深度为50um;

        /// <summary>
        /// Factor between full-resolution and down-sampled grids. Box coordinates and sizes are
        /// divided by it in down-sampled mode, and translation offsets are multiplied by it so they
        /// stay in full-resolution units.
        /// </summary>
        private static int DownSampleSize { get; } = 2;

        /// <summary>
        /// Cell count above which GetCorrectPlane halves the output grid. For example 2448 x 2048 =
        /// 5,013,504 cells exceeds it, so the grid is built at 1224 x 1024.
        /// </summary>
        static int downSampleThreshold = 4000000;



        /// <summary>
        /// max comes before min in this signature, and GenPointsLimitByPlane passes them in that
        /// order. length is a cell count and lengthOut returns how many were kept.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint ="GetPointsLimitByPlane",CallingConvention =CallingConvention.Cdecl)]
        internal static extern void GetPointsLimitByPlane(ref double source, ref double destination, int length, ref int lengthOut, double max, double min);



        /// <summary>
        /// ComputeHeight forwards pr_low, pr_high and heightThreshold unchanged. The min and max
        /// depths come back with their points and are also used to size the returned bounding box.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint ="GetMinMaxWithPoint",CallingConvention =CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetMinMaxWithPoint(ref double pData, GALVOZOGridMapParam paramIn,
           ref double minHeight, ref double maxHeight, ref double averHeight, double pr_low, double pr_high, ref QTINGPOINT minPoint, ref QTINGPOINT maxPoint, double heightThreshold);


        /// <summary>
        /// pDataOut must hold rows*cols doubles. The crop methods pass the corner after the
        /// vertical mirror step, so offsetY counts from the top of the stored grid.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll",EntryPoint ="CropDepthDataByRectangle",CallingConvention =CallingConvention.Cdecl)]
        internal static extern int CropDepthDataByRectangle(ref double pData, GALVOZOGridMapParam paramIn, int offsetX,
                                           int offsetY, int rows, int cols, ref double pDataOut);

        /// <summary>
        /// 去除离群点 
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess2.dll", EntryPoint = "RemoveOutlier", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error RemoveOutlier(ref QTINGPOINT pointsIn, int length, int nearestN, double stddev_mult,
            ref QTINGPOINT pointsOut, ref int lengthO);

        /// <summary>
        /// 去除离群点 
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess2.dll", EntryPoint = "RemoveOutlier2D", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error RemoveOutlier2D(ref double pointsIn, int row, int col, ref double pmat, int nearestN, double stddev_mult,
            ref double pointsOut, ref int lengthO);

        #region RANSAC滤波
        /// <summary>
        /// RANSAC滤除点
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="length"></param>
        /// <param name="disThreshold"></param>
        /// <param name="filterFlag"></param>
        /// <param name="points0"></param>
        /// <returns></returns>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess2.dll", EntryPoint = "RansacFilterPoints", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error RansacFilterPoints(ref QTINGPOINT pointsIn, int length, double disThreshold, int filterFlag, ref QTINGPOINT points0, ref int lengthOut);

        /// <summary>
        /// RANSAC提取内点
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="length"></param>
        /// <param name="sigma"></param>
        /// <param name="pointsOut"></param>
        /// <param name="lengthOut"></param>
        /// <returns></returns>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess2.dll", EntryPoint = "RansacFilterLinePoints", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error RansacFilterLinePoints(ref QTINGPOINT pointsIn, int length, double sigma, ref QTINGPOINT pointsOut, ref int lengthOut);

        #endregion



        #region 平面度

        /// <summary>
        /// Each per-ROI argument is a parallel array with refPointNum entries. roiDataOut is one
        /// flat buffer of refPointNum fixed-size pieces. roiPieceLength gives each piece's
        /// capacity, and roiPieceLengthOut gives how much was filled, with zero meaning the ROI
        /// produced nothing.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint = "GetFlatnessPoints", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Geom3D_Error GetFlatnessPoints(
            ref double pData, GALVOZOGridMapParam paramIn,
            ref QTINGPOINT refPointList, int refPointNum,
            ref int roiWidthList, ref int roiHeightList,
            ref double roiDataOut, ref int roiPieceLength, ref int roiPieceLengthOut,
            ref int roiRowOut, ref int roiColOut,
            ref int startRowOut, ref int startColOut,
            ref QTINGPOINT pointsOut);
        #endregion

        #region 图像拼接
        /// <summary>
        /// corner_points is a flat array of x,y pairs and corner_points_num counts points, not
        /// numbers. MergeFovData passes four corners as eight uints.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint ="CropROI",CallingConvention =CallingConvention.Cdecl)]
        internal static extern int CropROI(IntPtr img_src_data, IntPtr img_dest_data, uint rows, uint cols, ref uint corner_points, int corner_points_num);



        /// <summary>
        /// Places one float source image into the destination canvas with its top-left at
        /// (start_row, start_col), using diff as the height offset for that source. MergeFovData
        /// passes 0 for the first FOV and the estimated offsets for the rest.
        /// </summary>
        [DllImport(@"AlgBase\GALVOZO.AlgProcess.dll", EntryPoint ="MergeROI",CallingConvention =CallingConvention.Cdecl)]
        internal static extern int MergeROI(IntPtr img_src_data, uint start_row, uint start_col, uint src_rows, uint src_cols, float diff, IntPtr img_dest_data, uint dest_rows, uint dest_cols);


        #endregion
        #region function
        /// <summary>
        /// 剔除包含NAN的点
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <returns></returns>
        public static QTINGPOINT[] RemoveNaNValue(QTINGPOINT[] pointsIn)
        {
            // Keeps every point whose three coordinates are numbers and whose z is not exactly the
            // sentinel, in input order. An empty input yields an empty array, not null.
            List<QTINGPOINT> points = new List<QTINGPOINT>();
            for (int i = 0; i < pointsIn.Length; i++)
            {
                if (!double.IsNaN(pointsIn[i].x) && !double.IsNaN(pointsIn[i].y) && !double.IsNaN(pointsIn[i].z) && pointsIn[i].z != invalid_val)
                {
                    points.Add(pointsIn[i]);
                }
            }
            return points.ToArray();
        }
        /// <summary>
        /// Walks the first grid map in row-major order with one counter that indexes both the grid
        /// and Points. This requires Points to list one entry per grid cell in that same order.
        /// Cells at or above the sentinel are skipped but still advance the counter.
        /// </summary>
        internal static QTINGPOINT[] RemoveInvalidValue(QTINGPOINTSET pointsIn)
        {
            double[,] rawData = pointsIn.MapList.GridMapList[0].RawData;
            QTINGPOINT[] points = pointsIn.Points;
            int rows = pointsIn.MapList.GridMapList[0].Param.Row;
            int cols = pointsIn.MapList.GridMapList[0].Param.Col;
            List<QTINGPOINT> pointList = new List<QTINGPOINT>();
            int pointId = 0;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (rawData[i, j] >= invalid_val)
                    {
                        pointId++;
                    }
                    else
                    {
                        pointList.Add(points[pointId]);
                        pointId++;
                    }
                }
            }
            // Fewer than three surviving points is reported as null, not an empty array. The
            // RANSAC wrapper and ComputeFlatness test for null to skip sets too small for a fit.
            if (pointList.Count < 3)
            {
                return null;
            }
            return pointList.ToArray();
        }
        #endregion

        #region 垂直矫正+梯形拉伸高度图  输入：高度图数据指针，输出：垂直矫正后的三维点云

        /// <summary>
        /// 像素尺寸
        /// </summary>
        static int PixelSizeZ { get { return Convert.ToInt32(Math.Round(PixelSizeXY)); } }

        /// <summary>
        /// zfactor 保证Z向和XY向量纲一致，PIXEL_SIZE_XY * ZFACTOR 可认为是一个体素的体积
        /// </summary>
        private static double ZFactor { get { return 1000.0 / PixelSizeZ; } }

        /// <summary>
        /// Calls the native height-map conversion into a managed pcRows x pcCols grid, then builds
        /// that grid's matrix from the scan position and pixel size. A null pointer, a negative
        /// native result or any exception from the call gives -1 with errorMsg set and mapOut left
        /// null. Success returns 0.
        /// </summary>
        private static int GetPointsFromHeightMap(IntPtr heightMapPtr, List<QTINGPOINT> vertexPointList, double angle, double prLow, double prHigh, int leftTopPosX, int leftTopPosY, int pcRows, int pcCols,
            int parentCols, int contructMode, double zLimit,
            out GALVOZOGridMap mapOut, out string errorMsg, out int validCount, out double[,] boardDataOut)
        {
            mapOut = null;
            errorMsg = string.Empty;
            validCount = 0;
            // boardDataOut is allocated before the pointer check, so the caller always gets an
            // array of the requested shape, even on failure.
            boardDataOut = new double[pcRows, pcCols];

            if (heightMapPtr == IntPtr.Zero)
            {
                errorMsg = "输入高度图数据指针为空!";
                return -1;
            }

            double[,] rawDataOut = new double[pcRows, pcCols];

            try
            {
                // ZFactor is 1000 / PixelSizeZ. At the default 3.15 that is 1000 / 3 ≈ 333.33, so
                // the threshold is about 66.67.
                double threshold = 0.2 * ZFactor;
                // ToArray makes a temporary array whose first element is pinned for the call, and
                // vertexPointList.Count tells the native side how many vertices follow.
                int iRet = GetPointsFromHeightMap(heightMapPtr, ref vertexPointList.ToArray()[0], vertexPointList.Count, angle, threshold, prLow,
                    prHigh, pcRows, pcCols, parentCols, contructMode, LimitZ, ref rawDataOut[0, 0], ZFactor, ref validCount, ref boardDataOut[0, 0]);
                if (iRet < 0)
                {
                    errorMsg = "GetPointsFromHeightMap error!";
                    return -1;
                }
            }
            catch (Exception)
            {
                errorMsg = "GetPointsFromHeightMap error!";
                return -1;
            }

            // The matrix maps (col, row, z) to space as x = m0*col + m1*row + m2*z + m3 and y =
            // m4*col + m5*row + m6*z + m7. Here m0 and m5 become the pixel pitch and m3 and m7 the
            // scan offset.
            double[] mat = QTINGCOORD.GetMCS().matrix;


            // Equal column counts mean the grid was built at full resolution. Otherwise it is
            // down-sampled, and pitch and offsets grow by DownSampleSize. For example, a unit m0
            // becomes 3.15 or 6.3, and leftTopPosX = 100 gives m3 = 315 or 630.
            if (pcCols == parentCols)
            {
                mat[3] = leftTopPosX * PixelSizeXY;
                mat[7] = leftTopPosY * PixelSizeXY;
                mat[0] = mat[0] * PixelSizeXY;
                mat[5] = mat[5] * PixelSizeXY;
            }
            else
            {
                mat[3] = leftTopPosX * PixelSizeXY * DownSampleSize;
                mat[7] = leftTopPosY * PixelSizeXY * DownSampleSize;
                mat[0] = mat[0] * PixelSizeXY * DownSampleSize;
                mat[5] = mat[5] * PixelSizeXY * DownSampleSize;
            }
            // The z scale uses the rounded PixelSizeZ, not PixelSizeXY, matching the ZFactor
            // scaling applied to heights on the native side.
            mat[10] = mat[10] * PixelSizeZ;

            mapOut = new GALVOZOGridMap(rawDataOut, mat);
            return 0;
        }

        #endregion

        /// <summary>
        /// Validates before the native call: an invalid set, a zero direction vector, or more
        /// trimmed and averaged points than the set holds each return their own error code.
        /// </summary>
        internal static Geom3D_Error GetExtremePointFromPoints(QTINGPOINTSET pointsIn, GALVOZOVector vector, MaxMin maxMin, int removeCount, int avgCount, ref QTINGPOINT pointO)
        {
            if (!pointsIn.IsValid)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }
            if (vector.IsZero())
            {
                return Geom3D_Error.GEOM3D_ERROR_VECTOR_ZERO;
            }
            var points = pointsIn.Points;
            // For example, 10 points with removeCount 3 and avgCount 8 need 11 points and fail.
            // removeCount 3 with avgCount 7 is accepted.
            if (avgCount + removeCount > points.Length)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
            }
            return GetExtremePointFromPoints(ref points[0], points.Length, vector, maxMin, removeCount,
               avgCount, ref pointO);
        }

        //通过数列直方图统计出现最多的高度来获取统计值点
        internal static Geom3D_Error GetHistPointFromPoint(QTINGPOINTSET pointsIn, int window, GALVOZOVector histVector, out QTINGPOINT pointOut)
        {
            // Measures each point's signed distance to a plane through the origin with histVector
            // as normal, finds the most frequent distance with a histogram, and returns the center
            // of the points near that distance. The center call's own result is not checked, so
            // pointOut stays default if it fails.
            pointOut = new QTINGPOINT();
            if (histVector.IsZero())
            {
                return Geom3D_Error.GEOM3D_ERROR_VECTOR_ZERO;
            }
            if (pointsIn.Points == null || pointsIn.Points.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
            }
            double[] distanceArray = new double[pointsIn.Length];
            GALVOZOPlane planeTemp = new GALVOZOPlane(new QTINGPOINT(0, 0, 0), histVector);
            GeometryProc.GetDistancePoints2Plane(ref pointsIn.Points[0], pointsIn.Length, planeTemp, ref distanceArray[0]);
            double realZ = 0;
            // The histogram bin width. Together with window it also sets the band kept around the
            // peak.
            double interval = 0.005; //根据数据精度调整间隔本例使用5um间隔
            PointPicker.GetMaxHist(distanceArray, window, interval, out realZ);
            var histPointList = new List<QTINGPOINT>();

            for (int i = 0; i < pointsIn.Length; i++)
            {
                // The band is open on both sides, ±window*interval around the peak. With window 10
                // it is ±0.05, so a point exactly 0.05 away is excluded.
                if (distanceArray[i] < realZ + window * interval && distanceArray[i] > realZ - window * interval)
                {
                    histPointList.Add(pointsIn.Points[i]);
                }
            }
            GetPointsCenter(new QTINGPOINTSET(histPointList.ToArray()), ref pointOut);
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// Chooses how to find the center. A set holding exactly one grid map goes to the native
        /// grid routine, which works on the raw buffer. Any other set with points uses the
        /// arithmetic mean of Points, and an empty one returns an error.
        /// </summary>
        internal static Geom3D_Error GetPointsCenter(QTINGPOINTSET pointsIn, ref QTINGPOINT point)
        {
            if (!pointsIn.IsValid)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }
            if (pointsIn.MyType == QTINGPOINTSET.PointSetType.GridMapList && pointsIn.MapList.GridMapList.Count == 1)
            {
                GetCenter(pointsIn.MapList.GridMapList[0], ref point);
                return Geom3D_Error.GEOM3D_SOLVE_OK;
            }
            if (pointsIn.Points.Length != 0)
            {
                point = GetPointsCenter(pointsIn);
                return Geom3D_Error.GEOM3D_SOLVE_OK;
            }

            return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
        }

        /// <summary>
        /// 剔除离群点
        /// 离群点是指一个目标周围没有足够多的邻居。找到一个近邻点的最小数目，以及考虑一个阈值，该阈值是一个与均值的距离值，高于该阈值的点将被标记为局外人
        /// </summary>
        /// <returns>输出去除离群点后的点个数</returns>
        public static int RemoveOutliers(QTINGPOINTSET pointsIn, int nearestK, double sigma, out QTINGPOINTSET pointsOut)
        {
            // Sends an unordered set to the point-based native filter, and a grid set to the grid
            // variant along with the first map's matrix. The return value is the count reported by
            // the native side. The output keeps the input's form: a trimmed point array, or a grid
            // with the input's shape and matrix.
            pointsOut = new QTINGPOINTSET();
            int lengthOut = 0;

            // 无序点云
            if (pointsIn.MyType == QTINGPOINTSET.PointSetType.Points)
            {
                // The output buffer is sized to the input, because the filter can only remove
                // points. It is then trimmed to the reported length.
                QTINGPOINT[] points = new QTINGPOINT[pointsIn.Length];
                RemoveOutlier(ref pointsIn.Points[0], pointsIn.Length, nearestK, sigma, ref points[0], ref lengthOut);
                Array.Resize(ref points, lengthOut);
                pointsOut = new QTINGPOINTSET(points);
            }
            // 有序点云
            else
            {
                // Only the first grid map is filtered, and the result keeps the input's
                // dimensions, so the map can still be addressed by row and column.
                GALVOZOGridMap mapIn = pointsIn.MapList.GridMapList[0];
                double[,] mapTo = new double[mapIn.Param.Row, mapIn.Param.Col];
                RemoveOutlier2D(ref mapIn.RawData[0, 0], mapIn.Param.Row, mapIn.Param.Col, ref mapIn.Param.Mat[0], nearestK, sigma, ref mapTo[0, 0], ref lengthOut);
                GALVOZOGridMap mapOut = new GALVOZOGridMap(mapTo, mapIn.Param.Mat);
                var tmp = new List<GALVOZOGridMap>();
                tmp.Add(mapOut);
                pointsOut = new QTINGPOINTSET(new GALVOZOGridMapList(tmp));
            }
            return lengthOut;
        }

        /// <summary>
        /// 安全平顶坐标值为正数算法
        /// </summary>
        /// <param name="vertex_point_list"></param>
        /// <param name="offset_rows"></param>
        /// <param name="offset_cols"></param>
        /// <param name="vertex_point_list_out"></param>
        private static void reset_box_row_col(List<QTINGPOINT> vertex_point_list, int offset_rows, int offset_cols, out List<QTINGPOINT> vertex_point_list_out)
        {
            // Shifts vertices left or up only when the matching offset is negative, and sets z to
            // 0 on every output point. For example offsetCols = -5 moves x = 12 to 7, while a
            // positive offset leaves x unchanged. The output is a new list, so later in-place
            // edits do not touch the caller's vertices.
            vertex_point_list_out = new List<QTINGPOINT>();
            double x = 0.0;
            double y = 0.0;
            for (int i = 0; i < vertex_point_list.Count; i++)
            {
                x = vertex_point_list[i].x;
                y = vertex_point_list[i].y;
                if (offset_cols < 0)
                {
                    x += offset_cols;
                }
                if (offset_rows < 0)
                {
                    y += offset_rows;
                }
                vertex_point_list_out.Add(new QTINGPOINT(x, y, 0));
            }
        }

        /// <summary>
        /// 计算选框范围内实体占比
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="vertexPointList"></param>
        /// <param name="offsetRows"></param>
        /// <param name="offsetCols"></param>
        /// <param name="lastRows"></param>
        /// <param name="heightMin"></param>
        /// <param name="heightMax"></param>
        /// <param name="angle"></param>
        /// <param name="errorMsg"></param>
        /// <param name="areaPercent"></param>
        /// <param name="limitedPointsOut"></param>
        /// <param name="vertexPoints"></param>
        public static void ComputeAreaPercentWithPlaneCorrection(QTINGPOINTSET pointsIn, List<QTINGPOINT> vertexPointList,
            int offsetRows, int offsetCols, int lastRows, double heightMin, double heightMax, double angle, out string errorMsg,
            out double areaPercent, out QTINGPOINTSET limitedPointsOut, out QTINGPOINTSET vertexPoints)
        {
            // Computes the share of valid cells inside a height band after plane correction, and
            // returns the limited grid and the box vertices mapped into space. On any failure
            // errorMsg is set and the outputs keep their empty defaults.
            errorMsg = string.Empty;
            areaPercent = 0;
            int validCount = 0;
            limitedPointsOut = new QTINGPOINTSET();
            vertexPoints = new QTINGPOINTSET();
            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                errorMsg = Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET.ToString();
                return;
            }

            GALVOZOGridMapParam param = pointsIn.MapList.GridMapList[0].Param;
            int rows = param.Row;
            int cols = param.Col;

            // 1.进行选框角点坐标重置 因为C++里面船进来的是int型参数，传double型坐标时，拉伸时校正后点云会与加框前的bin文件对不上
            reset_box_row_col(vertexPointList, offsetRows, offsetCols, out List<QTINGPOINT> vertex_point_list_reset);

            // Down-sampled mode is recognised from the map's x pitch. With PixelSizeXY 3.15 a
            // full-resolution map has Mat[0] = 3.15 (difference 0) and a down-sampled one 6.3
            // (difference 3.15 > 2). The test only separates the two while PixelSizeXY *
            // (DownSampleSize - 1) exceeds 2.
            if (Math.Abs(param.Mat[0] - PixelSizeXY) > 2) //downsize模式 所有原始传进来的选框坐标都需要除以 2
            {
                offsetRows = offsetRows / DownSampleSize;
                offsetCols = offsetCols / DownSampleSize;
                lastRows = lastRows / DownSampleSize;
                for (int i = 0; i < vertex_point_list_reset.Count; i++)
                {
                    // Vertex coordinates are doubles, so the halving keeps fractions: x = 7
                    // becomes 3.5. The integer offsets above are truncated instead, so 7 becomes
                    // 3.
                    double x = vertex_point_list_reset[i].x / DownSampleSize;
                    double y = vertex_point_list_reset[i].y / DownSampleSize;
                    vertex_point_list_reset[i] = new QTINGPOINT(x, y, vertex_point_list_reset[i].z);
                }
            }
            // The limited grid has the same shape and matrix as the input. Cells outside the band
            // are handled by the native routine rather than dropped, so row and column positions
            // survive.
            double[,] pDataLimited = new double[rows, cols];

            int iTotalCount = 0;
            Geom3D_Error retVal = GetPointsLimitWithPlaneCorrection(ref pointsIn.MapList.GridMapList[0].RawData[0, 0], param, heightMin, heightMax, ref pDataLimited[0, 0], ref iTotalCount, ref validCount);
            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = retVal.ToString();
                return;
            }
            // The area share is the number of points inside the height band over all valid points.
            // It is clamped to 1 in case the native counts overlap. A zero total gives 0.
            areaPercent = iTotalCount > 0 ? (double)validCount / iTotalCount : 0;
            if (areaPercent > 1.0)
                areaPercent = 1.0;
            GALVOZOGridMap mapLimited = new GALVOZOGridMap(pDataLimited, param.Mat);

            var vertexTemp = new List<QTINGPOINT>();
            double[] transMat = pointsIn.MapList.GridMapList[0].Param.Mat;
            for (int i = 0; i < vertex_point_list_reset.Count; i++)
            {
                // Each vertex is mapped with the grid's matrix as if it were a cell at (col = x,
                // row = y, depth = z). z is 0 after the reset, so only the translation and the x
                // and y scale terms matter here.
                double x = vertex_point_list_reset[i].x * transMat[0] + vertex_point_list_reset[i].y * transMat[1] + vertex_point_list_reset[i].z * transMat[2] + transMat[3];
                double y = vertex_point_list_reset[i].x * transMat[4] + vertex_point_list_reset[i].y * transMat[5] + vertex_point_list_reset[i].z * transMat[6] + transMat[7];
                double z = vertex_point_list_reset[i].x * transMat[8] + vertex_point_list_reset[i].y * transMat[9] + vertex_point_list_reset[i].z * transMat[10] + transMat[11];

                vertexTemp.Add(new QTINGPOINT(x, y, z));
            }
            map_to_pc(mapLimited, out limitedPointsOut);

            vertexPoints = new QTINGPOINTSET(vertexTemp.ToArray());
        }




        /// <summary>
        /// 共面度计算
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="vertexPointList"></param>
        /// <param name="offsetRows"></param>
        /// <param name="offsetCols"></param>
        /// <param name="lastRows"></param>
        /// <param name="angle"></param>
        /// <param name="errorMsg"></param>
        /// <param name="angleOut"></param>
        /// <param name="boundingBoxOut"></param>
        public static void CoplanarityAngleWithPlaneCorrection(QTINGPOINTSET pointsIn, List<QTINGPOINT> vertexPointList,
            int offsetRows, int offsetCols, int lastRows, double angle, out string errorMsg, out double angleOut, out BOUNDINGBOX boundingBoxOut)
        {
            // Fits a plane to the valid cells of the filtered grid, reports its tilt against the
            // XY plane in degrees within 0 to 90, and sizes a bounding box from the box vertices
            // and the grid's depth range.
            errorMsg = string.Empty;
            angleOut = 0;
            boundingBoxOut = new BOUNDINGBOX();
            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                errorMsg = Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET.ToString();
                return;
            }
            GALVOZOGridMap mapIn;
            pc_to_map(pointsIn, out mapIn);

            // 1.进行选框角点坐标重置 因为C++里面船进来的是int型参数，传double型坐标时，拉伸时校正后点云会与加框前的bin文件对不上
            reset_box_row_col(vertexPointList, offsetRows, offsetCols, out List<QTINGPOINT> vertex_point_list_reset);


            // The statistical filter works in place on the map's own buffer before any points are
            // built from it.
            StaticSticFilterDouble(ref mapIn.RawData[0, 0], mapIn.Param.Row, mapIn.Param.Col);

            QTINGPOINTSET pointSetTemp;
            map_to_pc(mapIn, out pointSetTemp);
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2) //downsize模式 所有原始传进来的选框坐标都需要除以 2
            {
                offsetRows = offsetRows / DownSampleSize;
                offsetCols = offsetCols / DownSampleSize;
                lastRows = lastRows / DownSampleSize;
                for (int i = 0; i < vertex_point_list_reset.Count; i++)
                {
                    double x = vertex_point_list_reset[i].x / DownSampleSize;
                    double y = vertex_point_list_reset[i].y / DownSampleSize;
                    vertex_point_list_reset[i] = new QTINGPOINT(x, y, vertex_point_list_reset[i].z);
                }
            }

            // RemoveInvalidValue can return null for fewer than three points. That result goes
            // straight to FitPlane, whose returned code decides whether the method continues.
            var points = RemoveInvalidValue(pointSetTemp);
            GALVOZOPlane plane0 = new GALVOZOPlane();
            Geom3D_Error retVal = GeometryProc.FitPlane(points, ref plane0);
            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = retVal.ToString();
                return;
            }
            // The reference is the horizontal plane through the origin, so the angle between the
            // two planes is the tilt of the fitted surface.
            GALVOZOPlane plane1 = new GALVOZOPlane(new QTINGPOINT(0, 0, 0), new GALVOZOVector(0, 0, 1));
            GALVOZOAngle planeAngle = new GALVOZOAngle();
            GeometryProc.GetAngle2Planes(plane0, plane1, true, ref planeAngle);
            angleOut = planeAngle.angle * 180 / Math.PI;
            // Folds an obtuse angle onto its acute supplement, so a plane whose normal points down
            // reads the same as one pointing up. For example 178 becomes 2, while 30 stays 30.
            angleOut = angleOut > 90 ? (180 - angleOut) : angleOut;
            double minDepth = 0, maxDepth = 0;
            // The depth range of the filtered grid sets the box height, and its midpoint is the z
            // at which the vertices are mapped.
            GetMinMax(ref mapIn.RawData[0, 0], mapIn.Param, ref minDepth, ref maxDepth);

            GetBoundingBox(vertex_point_list_reset, mapIn.Param.Mat, minDepth, maxDepth, out boundingBoxOut);

        }

        /// <summary>
        /// 选框内火山锥体积计算
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="vertexPointList"></param>
        /// <param name="offsetRows"></param>
        /// <param name="offsetCols"></param>
        /// <param name="lastRows"></param>
        /// <param name="heightMax"></param>
        /// <param name="errorMsg"></param>
        /// <param name="volumeOut"></param>
        /// <param name="boundingBoxOut"></param>
        /// <param name="limitedPointsOut"></param>
        public static void ComputeVolumeWithPlaneCorrection(QTINGPOINTSET pointsIn, List<QTINGPOINT> vertexPointList, int offsetRows
            , int offsetCols, int lastRows, double heightMax, out string errorMsg,
           out int lengthOut, out double volumeOut, out BOUNDINGBOX boundingBoxOut, out QTINGPOINTSET limitedPointsOut)
        {
            // Computes the volume inside a box: normal-filters the grid, keeps cells below
            // heightMax after plane correction, sums their heights natively, and scales the sum by
            // the pixel area. lengthOut is the count of cells kept in the band.
            errorMsg = string.Empty;
            volumeOut = 0;
            lengthOut = 0;
            boundingBoxOut = new BOUNDINGBOX();
            limitedPointsOut = new QTINGPOINTSET();

            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                errorMsg = Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET.ToString();
                return;
            }

            GALVOZOGridMapParam param = pointsIn.MapList.GridMapList[0].Param;

            // 1.进行选框角点坐标重置 因为C++里面船进来的是int型参数，传double型坐标时，拉伸时校正后点云会与加框前的bin文件对不上
            reset_box_row_col(vertexPointList, offsetRows, offsetCols, out List<QTINGPOINT> vertex_point_list_reset);


            if (Math.Abs(param.Mat[0] - PixelSizeXY) > 2) //downsize模式 所有原始传进来的选框坐标都需要除以 2
            {
                offsetRows = offsetRows / DownSampleSize;
                offsetCols = offsetCols / DownSampleSize;
                lastRows = lastRows / DownSampleSize;
                for (int i = 0; i < vertex_point_list_reset.Count; i++)
                {
                    double x = vertex_point_list_reset[i].x / DownSampleSize;
                    double y = vertex_point_list_reset[i].y / DownSampleSize;
                    vertex_point_list_reset[i] = new QTINGPOINT(x, y, vertex_point_list_reset[i].z);
                }
            }
            int rows = param.Row;
            int cols = param.Col;
            double[,] pDataLimited = new double[rows, cols];

            // A fixed lower bound of -1000, so for any cell above -1000 the band is set by
            // heightMax alone.
            double heightMin = -1000;
            int iTotalCount = 0;


            GALVOZOGridMap mapIn = pointsIn.MapList.GridMapList[0];
            double[,] mapTemp = new double[mapIn.Param.Row, mapIn.Param.Col];
            // The filter writes into a separate buffer, so the caller's grid is left untouched and
            // only mapTemp feeds the band extraction.
            NormalFilterDouble(ref mapIn.RawData[0, 0], mapIn.Param.Row, mapIn.Param.Col, 70, ref mapTemp[0, 0]);


            Geom3D_Error retVal = GetPointsLimitWithPlaneCorrection(ref mapTemp[0, 0], param, heightMin, heightMax, ref pDataLimited[0, 0], ref iTotalCount, ref lengthOut);
            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = retVal.ToString();
                return;
            }

            double area = 0;
            double minZ = 0;
            double maxZ = 0;
            retVal = GetHeightSum(ref pDataLimited[0, 0], param, ref minZ, ref maxZ, ref area);
            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = retVal.ToString();
                return;
            }

            var pointTemp = new List<QTINGPOINT>();
            double[] mat = pointsIn.MapList.GridMapList[0].Param.Mat;

            double xTotal = 0;
            double yTotal = 0;
            // The box vertices are mapped at the mid-height of the limited data, so the returned
            // vertices sit halfway up the volume.
            double z = (minZ + maxZ) / 2;
            for (int i = 0; i < vertex_point_list_reset.Count; i++)
            {
                double x = vertex_point_list_reset[i].x * mat[0] + vertex_point_list_reset[i].y * mat[1] + z * mat[2] + mat[3];
                double y = vertex_point_list_reset[i].x * mat[4] + vertex_point_list_reset[i].y * mat[5] + z * mat[6] + mat[7];
                double z1 = vertex_point_list_reset[i].x * mat[8] + vertex_point_list_reset[i].y * mat[9] + z * mat[10] + mat[11];

                pointTemp.Add(new QTINGPOINT(x, y, z1));
                xTotal += x;
                yTotal += y;
            }

            // Length is the edge from the first to the second vertex, and width the edge from the
            // first to the last vertex, both measured in the XY plane.
            GALVOZOVector vectTemp = new GALVOZOVector(pointTemp[0], pointTemp[pointTemp.Count - 1]);
            GALVOZOVector vectTemp1 = new GALVOZOVector(pointTemp[0], pointTemp[1]);
            boundingBoxOut.Length = vectTemp1.GetLength2D();
            boundingBoxOut.Width = vectTemp.GetLength2D();
            boundingBoxOut.Height = maxZ - minZ;
            // The centre divides by four instead of the vertex count, so it is the vertex mean
            // only when exactly four vertices are given.
            boundingBoxOut.CenterPoint = new QTINGPOINT(xTotal * 0.25, yTotal * 0.25, (minZ + maxZ) * 0.5);
            // rad is the angle of the width edge to the X axis, from 0 to π. A width edge along +Y
            // gives i = 0 and rad = π/2.
            boundingBoxOut.rad = Math.Acos(vectTemp.Unit().i);
            // The summed height times the area of one pixel, rounded to two decimals. For example
            // a sum of 1000 at PixelSizeXY 3.15 gives 1000 × 9.9225 = 9922.5.
            volumeOut = Math.Round(area * PixelSizeXY * PixelSizeXY, 2);
            GALVOZOGridMap mapLimited = new GALVOZOGridMap(pDataLimited, param.Mat);
            map_to_pc(mapLimited, out limitedPointsOut);
        }

        /// <summary>
        /// 根据点云计算选框范围内的平整度数值(输入为校正之后的点云数据,返回距离拟合平面的距离值数组)
        /// </summary>
        /// <param name="pointsIn">点云数据(校正之后的)</param>
        /// <param name="vertexPointList">坐标点</param>
        /// <param name="offsetRows">左上角偏移x</param>
        /// <param name="offsetCols">左上角偏移y</param>
        /// <param name="lastRows">数据点行数</param>
        /// <param name="angle"></param>
        /// <param name="errorMsg">错误码信息</param>
        /// <param name="pointsOut">输出选框内的点云数据</param>
        /// <param name="boundingBoxOut">相对X轴的矩形框点云信息</param>
        public static double CoplanarityWithPlaneCorrection(QTINGPOINTSET pointsIn, List<QTINGPOINT> vertexPointList,
            int offsetRows, int offsetCols, int lastRows, double angle, out string errorMsg, out QTINGPOINTSET pointsOut, out BOUNDINGBOX boundingBoxOut)
        {
            // Runs the native crop-and-correct routine on the box grid and returns the depth
            // spread it reports, rounded to two decimals, or NaN on failure. It also sizes a
            // bounding box from the depth range and returns the processed grid as pointsOut.
            errorMsg = string.Empty;
            double outZ = 0;
            pointsOut = new QTINGPOINTSET();
            boundingBoxOut = new BOUNDINGBOX();

            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                errorMsg = Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET.ToString();
                return double.NaN;
            }
            GALVOZOGridMap mapIn;
            pc_to_map(pointsIn, out mapIn);

            // 1.进行选框角点坐标重置 因为C++里面船进来的是int型参数，传double型坐标时，拉伸时校正后点云会与加框前的bin文件对不上
            reset_box_row_col(vertexPointList, offsetRows, offsetCols, out List<QTINGPOINT> vertex_point_list_reset);
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2) //downsize模式 所有原始传进来的选框坐标都需要除以 2
            {
                offsetRows = offsetRows / DownSampleSize;
                offsetCols = offsetCols / DownSampleSize;
                lastRows = lastRows / DownSampleSize;
                for (int i = 0; i < vertex_point_list_reset.Count; i++)
                {
                    double x = vertex_point_list_reset[i].x / DownSampleSize;
                    double y = vertex_point_list_reset[i].y / DownSampleSize;
                    vertex_point_list_reset[i] = new QTINGPOINT(x, y, vertex_point_list_reset[i].z);
                }
            }
            double minDepth = 0;
            double maxDepth = 0;

            // The native call corrects mapIn's buffer and returns the min and max depth and the
            // maximum depth difference. outZ becomes the returned flatness value.
            Geom3D_Error retVal = GetCropPointsWithPlaneCorrection(ref mapIn.RawData[0, 0], mapIn.Param, ref minDepth, ref maxDepth, ref outZ);
            GetBoundingBox(vertex_point_list_reset, mapIn.Param.Mat, minDepth, maxDepth, out boundingBoxOut);

            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = retVal.ToString();
                return double.NaN;
            }

            map_to_pc(mapIn, out pointsOut);

            return Math.Round(outZ, 2);
        }

        /// <summary>
        /// 计算选框内的高度
        /// </summary>
        public static Geom3D_Error ComputeHeight(QTINGPOINTSET pointsIn, List<QTINGPOINT> vertexPointList,
            int offsetRows, int offsetCols, int lastRows, double angle, out string errorMsg, double prLow, double prHigh,
            out double averHeight, out QTINGPOINT minPoint, out QTINGPOINT maxPoint, out BOUNDINGBOX boundingBoxOut, double heightThreshold = 999999)
        {
            // Reports the average, minimum and maximum heights of the box grid, with the points
            // where the extremes occur, limited by the percentile bounds and heightThreshold. The
            // bounding box is built from the same min and max depths, and the native error code is
            // returned as-is.
            errorMsg = string.Empty;
            averHeight = 0;
            minPoint = new QTINGPOINT();
            maxPoint = new QTINGPOINT();
            boundingBoxOut = new BOUNDINGBOX();

            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                errorMsg = Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET.ToString();
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }
            GALVOZOGridMap mapIn;
            pc_to_map(pointsIn, out mapIn);

            reset_box_row_col(vertexPointList, offsetRows, offsetCols, out List<QTINGPOINT> vertex_point_list_reset);
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2) //downsize模式 所有原始传进来的选框坐标都需要除以 2
            {
                offsetRows = offsetRows / DownSampleSize;
                offsetCols = offsetCols / DownSampleSize;
                lastRows = lastRows / DownSampleSize;
                for (int i = 0; i < vertex_point_list_reset.Count; i++)
                {
                    double x = vertex_point_list_reset[i].x / DownSampleSize;
                    double y = vertex_point_list_reset[i].y / DownSampleSize;
                    vertex_point_list_reset[i] = new QTINGPOINT(x, y, vertex_point_list_reset[i].z);
                }
            }
            double minDepth = 0;
            double maxDepth = 0;

            Geom3D_Error retVal = GetMinMaxWithPoint(ref mapIn.RawData[0, 0], mapIn.Param, ref minDepth, ref maxDepth, ref averHeight,
                prLow, prHigh, ref minPoint, ref maxPoint, heightThreshold);
            GetBoundingBox(vertex_point_list_reset, mapIn.Param.Mat, minDepth, maxDepth, out boundingBoxOut);
            return retVal;
        }

        /// <summary>
        /// ※※※选框相对坐标系X轴的矩形框计算※※※
        /// Offsets： 矩形相对点云左上角原点的偏移值
        /// T矩阵来自点云转相对坐标系(X轴变换后的坐标系)
        /// </summary>
        /// <param name="vertexPointList"></param>
        /// <param name="transMat"></param>
        /// <param name="minDepth"></param>
        /// <param name="maxDepth"></param>
        /// <param name="boundingBoxOut"></param>
        private static void GetBoundingBox(List<QTINGPOINT> vertexPointList, double[] transMat, double
                                         minDepth, double maxDepth, out BOUNDINGBOX boundingBoxOut)
        {
            // Maps the box vertices into space at the mid-depth and derives length, width, height,
            // centre and rotation from them. It reads index 1 and the last vertex, so at least two
            // vertices are required, and the 0.25 centre factor assumes four.
            boundingBoxOut = new BOUNDINGBOX();
            var vertexTemp = new List<QTINGPOINT>();
            double xTotal = 0, yTotal = 0;

            // All vertices share one depth, the midpoint of the range, so the mapped box lies in a
            // single horizontal slice.
            double zIn = (minDepth + maxDepth) * 0.5;
            for (int i = 0; i < vertexPointList.Count; i++)
            {
                double x = vertexPointList[i].x * transMat[0] + vertexPointList[i].y * transMat[1] + zIn * transMat[2] + transMat[3];
                double y = vertexPointList[i].x * transMat[4] + vertexPointList[i].y * transMat[5] + zIn * transMat[6] + transMat[7];
                double z = vertexPointList[i].x * transMat[8] + vertexPointList[i].y * transMat[9] + zIn * transMat[10] + transMat[11];

                vertexTemp.Add(new QTINGPOINT(x, y, z));
                xTotal += x;
                yTotal += y;
            }

            GALVOZOVector vectTemp = new GALVOZOVector(vertexTemp[0], vertexTemp[vertexTemp.Count - 1]);
            GALVOZOVector vectTemp1 = new GALVOZOVector(vertexTemp[0], vertexTemp[1]);
            boundingBoxOut.Length = vectTemp1.GetLength2D();
            boundingBoxOut.Width = vectTemp.GetLength2D();
            boundingBoxOut.Height = maxDepth - minDepth;
            boundingBoxOut.CenterPoint = new QTINGPOINT(xTotal * 0.25, yTotal * 0.25, (minDepth + maxDepth) * 0.5);
            boundingBoxOut.rad = Math.Acos(vectTemp.Unit().i);
        }

        /// <summary>
        /// 判断重设位置是否超出边界
        /// </summary>
        /// <param name="fatherRows">原图行数</param>
        /// <param name="fatherCols">原图列数</param> 
        /// <param name="leftTopPosX">ROI左上角顶点x值</param>
        /// <param name="leftTopPosY">ROI左上角顶点y值</param>
        /// <param name="rows">ROI高度</param>
        /// <param name="cols">ROI宽度</param>
        /// <param name="errorMsg"></param>
        private static void boundary_protect(int fatherRows, int fatherCols,
            ref int leftTopPosX, ref int leftTopPosY, ref int rows, ref int cols,
            out string errorMsg)
        {
            // Clips a box whose corner is left of or above the image by shortening it and moving
            // the corner to zero. It reports failure only through errorMsg, and the caller must
            // check that errorMsg is empty.
            errorMsg = string.Empty;
            //确保左上角顶点在图像之内
            if (leftTopPosX < 0)
            {
                // For example leftTopPosX = -10 with cols = 50 becomes leftTopPosX = 0 with cols =
                // 40, keeping the box's right edge where it was.
                cols = cols + leftTopPosX;
                leftTopPosX = 0;
            }
            if (leftTopPosX > fatherCols - 1)
            {
                errorMsg = "选框X方向超出边界";
                return;
            }
            if (leftTopPosY < 0)
            {
                rows = rows + leftTopPosY;
                leftTopPosY = 0;
            }
            if (leftTopPosY > fatherRows - 1)
            {
                errorMsg = "选框Y方向超出边界";
                return;
            }
            // A box that lay entirely off the image to the left or top ends up with a non-positive
            // size after clipping and is rejected here.
            if (rows < 1 || cols < 1)
            {
                errorMsg = "选框的行或列长度小于1";
                return;
            }
        }

        /// <summary>
        /// 处理有镜像需求的boundary
        /// </summary>
        /// <param name="fatherRows">原图行数</param>
        /// <param name="fatherCols">原图列数</param>
        /// <param name="leftTopPosX">ROI左上角顶点x值</param>
        /// <param name="leftTopPosY">ROI左上角顶点y值</param>
        /// <param name="rows">ROI高度</param>
        /// <param name="cols">ROI宽度</param>
        /// <param name="errorMsg"></param>
        /// <param name="left_top_new_x"></param>
        /// <param name="left_top_new_y"></param>
        /// <returns></returns>
        private static void boundary_mirror_process(int fatherRows, int fatherCols, int leftTopPosX, int leftTopPosY, ref int rows, ref int cols,
                                           out string errorMsg, out int left_top_new_x, out int left_top_new_y)
        {
            // Converts a box given with the first row at the image top into the corner of the same
            // box in the vertically mirrored grid, and clamps its size to the image. Errors are
            // reported through errorMsg only.
            errorMsg = string.Empty;

            int left_top_x_temp = leftTopPosX;
            int left_top_y_temp = leftTopPosY + rows - 1;

            left_top_new_x = left_top_x_temp;
            // The box's bottom row becomes the mirrored top row. With fatherRows = 100, top y = 10
            // and rows = 20, the bottom row is 29 and the new top is 100 - 1 - 29 = 70, covering
            // rows 70 to 89.
            left_top_new_y = fatherRows - 1 - left_top_y_temp;

            if (left_top_new_x < 0)
            {
                left_top_new_x = 0;

            }
            else if (left_top_new_x > fatherCols - 1)
            {
                errorMsg = "Rect is out of range!";
            }

            // A box running past the right edge is cut to fit. For example x = 90 and cols = 20 in
            // a 100-wide image leave cols = 10.
            if ((left_top_new_x + cols - 1) > (fatherCols - 1))
            {
                cols = fatherCols - left_top_new_x;
            }

            if (left_top_new_y < 0)
            {
                left_top_new_y = 0;
            }
            else if (left_top_new_y > fatherRows - 1)
            {
                errorMsg = "Rect is out of range!";

            }
            if ((left_top_new_y + rows - 1) > (fatherRows - 1))
            {
                rows = fatherRows - left_top_new_y;
            }
        }
        /// <summary>
        /// 校正数据中仅取选框内的数据并设置成9999
        /// </summary>
        public static Geom3D_Error CropCorrectedPointsWithMask(QTINGPOINTSET pointsCorrected,
        int leftTopPosX, int leftTopPosY, int rows, int cols, bool isMask, int maskLeftTopPosX, int maskLeftTopPosY, int maskRows, int maskCols, out string errorMsg, out QTINGPOINTSET pointsCroped)
        {
            // Crops the corrected grid to a box and, when isMask is set, blanks a second rectangle
            // inside the crop with the sentinel. Both boxes are clipped, scaled for down-sampling
            // and mirrored in the same way. The output matrix is shifted by the crop corner so the
            // kept cells keep their positions in space.
            errorMsg = string.Empty;
            pointsCroped = new QTINGPOINTSET();

            if (!pointsCorrected.IsValid || pointsCorrected.Length < 1)
            {
                errorMsg = "Input points is null";
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }

            GALVOZOGridMap mapIn;
            pc_to_map(pointsCorrected, out mapIn);

            int rows_temp = mapIn.Param.Row;
            int cols_temp = mapIn.Param.Col;


            //确保左上角顶点在图像之内 
            boundary_protect(rows_temp, cols_temp, ref leftTopPosX, ref leftTopPosY, ref rows, ref cols, out errorMsg);
            // Clipping is done in the caller's full-resolution coordinates, before down-sampling
            // and mirroring.
            if (errorMsg != string.Empty)
            {
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }

            int left_top_mask_new_x = 0;
            int left_top_mask_new_y = 0;

            // The mask gets the same clipping as the crop box, so its corner and size are valid
            // image coordinates before they are scaled.
            if (isMask)
            {
                boundary_protect(rows_temp, cols_temp, ref maskLeftTopPosX, ref maskLeftTopPosY, ref maskRows, ref maskCols, out errorMsg);
                if (errorMsg != string.Empty)
                {
                    return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
                }
            }

            // Down-sampled input halves the box and mask coordinates. The mirror steps below must
            // then see the halved values, so this scaling has to come first.
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2)//如果图像传进来的时候就是 需要对点云/2 ；滤波进来的points，传过来的角点坐标是校正数据——》角点坐标需要除以2
            {
                leftTopPosX = leftTopPosX / DownSampleSize;
                leftTopPosY = leftTopPosY / DownSampleSize;
                rows = rows / DownSampleSize;
                cols = cols / DownSampleSize;
                maskLeftTopPosX = maskLeftTopPosX / DownSampleSize;
                maskLeftTopPosY = maskLeftTopPosY / DownSampleSize;
                maskRows = maskRows / DownSampleSize;
                maskCols = maskCols / DownSampleSize;
            }

            // The mask is mirrored with the same image height as the crop box, so both corners end
            // up in the stored grid's row order and can be subtracted from each other.
            if (isMask)
            {
                boundary_mirror_process(rows_temp, cols_temp, maskLeftTopPosX, maskLeftTopPosY, ref maskRows, ref maskCols, out errorMsg, out left_top_mask_new_x, out left_top_mask_new_y);
                if (errorMsg != string.Empty)
                {
                    return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
                }
            }

            int left_top_new_x = 0;
            int left_top_new_y = 0;
            // The mirror step can shrink rows and cols. The crop buffer below is allocated after
            // it, so its size matches what the native crop will write.
            boundary_mirror_process(rows_temp, cols_temp, leftTopPosX, leftTopPosY, ref rows, ref cols,
                out errorMsg, out left_top_new_x, out left_top_new_y);
            if (errorMsg != string.Empty)
            {
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }
            double[,] pDataLimited = new double[rows, cols];
            CropDepthDataByRectangle(ref mapIn.RawData[0, 0], mapIn.Param, left_top_new_x,
                                      left_top_new_y, rows, cols, ref pDataLimited[0, 0]);

            if (isMask)
            {
                // The mirrored mask corner is converted to coordinates relative to the cropped
                // rectangle, so it can index pDataLimited; the loops cover the mask's own cells.
                int left_top_x_temp = left_top_mask_new_x - left_top_new_x;
                int left_top_y_temp = left_top_mask_new_y - left_top_new_y;

                boundary_protect(rows, cols, ref left_top_x_temp, ref left_top_y_temp, ref maskRows, ref maskCols, out errorMsg);
                if (errorMsg != string.Empty)
                {
                    return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
                }

                // Blanking only runs when the mask corner lies inside the crop and has a positive
                // size. The loop bounds are also cut at the crop's edges, so a mask reaching past
                // the crop only blanks the overlap.
                if (left_top_x_temp < cols && left_top_y_temp < rows && maskRows > 0 && maskCols > 0)
                    for (int i = left_top_y_temp; i < Math.Min(left_top_y_temp + maskRows, rows); i++)
                        for (int j = left_top_x_temp; j < Math.Min(left_top_x_temp + maskCols, cols); j++)
                        {
                            pDataLimited[i, j] = invalid_val;
                        }
            }

            // 变换矩阵是从相机坐标系到对象坐标系的转换
            double[] mat = QTINGCOORD.GetMCS().matrix;
            // Every entry is overwritten from the input map's matrix, so only the length is taken
            // from the GetMCS result. The pitch terms are kept and only the translation moves.
            for (int i = 0; i < mat.Length; i++)
                mat[i] = mapIn.Param.Mat[i];
            // The offset is in full-resolution units. A down-sampled corner of 40 adds 40 × 3.15 ×
            // 2 = 252 to mat[3], and a full-resolution corner of 40 adds 126.
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2)
            {
                mat[3] = mat[3] + left_top_new_x * PixelSizeXY * DownSampleSize;
                mat[7] = mat[7] + left_top_new_y * PixelSizeXY * DownSampleSize;
            }
            else
            {
                mat[3] = mat[3] + left_top_new_x * PixelSizeXY;
                mat[7] = mat[7] + left_top_new_y * PixelSizeXY;
            }

            GALVOZOGridMap mapOut = new GALVOZOGridMap(pDataLimited, mat);
            map_to_pc(mapOut, out pointsCroped);
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// 校正数据中仅取选框内的数据
        /// 輸出點云屬性是完整的
        /// </summary>
        public static Geom3D_Error CropCorrectedPoints(QTINGPOINTSET pointsCorrected,
        int leftTopPosX, int leftTopPosY, int rows, int cols, out string errorMsg, out QTINGPOINTSET pointsCroped)
        {
            // The same crop as CropCorrectedPointsWithMask without the mask step, with the
            // clipping and mirroring written out inline. The out-of-range cases after mirroring
            // return GEOM3D_ERROR_CROP_RECT_OUT_RANGE, and errors in the input box return
            // GEOM3D_ERROR_INPUT_PARAM.
            errorMsg = string.Empty;
            pointsCroped = new QTINGPOINTSET();

            if (!pointsCorrected.IsValid || pointsCorrected.Length < 1)
            {
                errorMsg = "Input points is null";
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }

            GALVOZOGridMap mapIn;
            pc_to_map(pointsCorrected, out mapIn);

            // The input box is clipped before it is scaled for down-sampling, so all checks here
            // use the caller's full-resolution coordinates.
            if (leftTopPosX < 0) //确保左上角顶点在图像之内
            {
                cols = cols + leftTopPosX;
                leftTopPosX = 0;
            }
            if (leftTopPosX > mapIn.Param.Col - 1)
            {
                errorMsg = "选框X方向超出边界";
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }
            if (leftTopPosY < 0)
            {
                rows = rows + leftTopPosY;
                leftTopPosY = 0;
            }
            if (leftTopPosY > mapIn.Param.Row - 1)
            {
                errorMsg = "选框Y方向超出边界";
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }
            if (rows < 1 || cols < 1)
            {
                errorMsg = "选框的行或列长度小于1";
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2)//如果图像传进来的时候就是 需要对点云/2 ；滤波进来的points，传过来的角点坐标是校正数据——》角点坐标需要除以2
            {
                leftTopPosX = leftTopPosX / DownSampleSize;
                leftTopPosY = leftTopPosY / DownSampleSize;
                rows = rows / DownSampleSize;
                cols = cols / DownSampleSize;
            }
            int rows_temp = mapIn.Param.Row;
            int cols_temp = mapIn.Param.Col;

            int left_top_x_temp = leftTopPosX;
            int left_top_y_temp = leftTopPosY + rows - 1;

            int left_top_new_x = left_top_x_temp;
            // For example, with 1000 rows, top y 100 and 200 rows, the bottom row 299 maps to 1000
            // - 1 - 299 = 700. Since 700 + 199 = 899 still fits, rows stays 200.
            int left_top_new_y = rows_temp - 1 - left_top_y_temp;

            if (left_top_new_x < 0)
            {
                left_top_new_x = 0;
            }
            else if (left_top_new_x > cols_temp - 1)
            {
                errorMsg = "Rect is out of range!";
                return Geom3D_Error.GEOM3D_ERROR_CROP_RECT_OUT_RANGE;
            }

            if ((left_top_new_x + cols - 1) > (cols_temp - 1))
            {
                cols = cols_temp - left_top_new_x;
            }

            if (left_top_new_y < 0)
            {
                left_top_new_y = 0;
            }
            else if (left_top_new_y > rows_temp - 1)
            {
                errorMsg = "Rect is out of range!";
                return Geom3D_Error.GEOM3D_ERROR_CROP_RECT_OUT_RANGE;
            }
            if ((left_top_new_y + rows - 1) > (rows_temp - 1))
            {
                rows = rows_temp - left_top_new_y;
            }
            // Allocated after the size clamps, so the native crop writes exactly rows*cols cells.
            double[,] pDataLimited = new double[rows, cols];
            CropDepthDataByRectangle(ref mapIn.RawData[0, 0], mapIn.Param, left_top_new_x,
                                      left_top_new_y, rows, cols, ref pDataLimited[0, 0]);

            // 变换矩阵是从相机坐标系到对象坐标系的转换
            double[] mat = QTINGCOORD.GetMCS().matrix;
            for (int i = 0; i < mat.Length; i++)
                mat[i] = mapIn.Param.Mat[i];
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2)
            {
                mat[3] = mat[3] + left_top_new_x * PixelSizeXY * DownSampleSize;
                mat[7] = mat[7] + left_top_new_y * PixelSizeXY * DownSampleSize;
            }
            else
            {
                mat[3] = mat[3] + left_top_new_x * PixelSizeXY;
                mat[7] = mat[7] + left_top_new_y * PixelSizeXY;
            }

            GALVOZOGridMap mapOut = new GALVOZOGridMap(pDataLimited, mat);
            map_to_pc(mapOut, out pointsCroped);
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// 获取选框内点到拟合平面的距离信息
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="plane"></param>
        /// <param name="leftTopPosX"></param>
        /// <param name="leftTopPosY"></param>
        /// <param name="lastRows"></param>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        /// <param name="pointsOut"></param>
        public static Geom3D_Error GetCorrectedDistPoints(QTINGPOINTSET pointsIn, GALVOZOPlane plane,
            int leftTopPosX, int leftTopPosY, int lastRows, int rows, int cols, out QTINGPOINTSET pointsOut, double distThreshold = 15)
        {
            // Turns box-relative pixel points into spatial points, removes outliers and keeps a
            // RANSAC line from the upper band. It then corrects the kept points against the plane
            // in place, and any failing step's error code is returned.
            pointsOut = new QTINGPOINTSET();
            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }

            List<QTINGPOINT> points_temp = new List<QTINGPOINT>();
            QTINGPOINT point_t = new QTINGPOINT();
            for (int i = 0; i < pointsIn.Length; i++)
            {
                // Points at or above LimitZ (default 50) are left out before scaling. Because the
                // test uses >=, a point exactly at the limit is dropped.
                if (pointsIn.Points[i].z >= LimitZ)
                {
                    continue;
                }

                // x is shifted by the box corner and scaled to space, and y is mirrored against
                // lastRows. With x = 10, leftTopPosX = 5 and y = 10, leftTopPosY = 5, lastRows =
                // 100, this gives x = 47.25 and y = 84 × 3.15 = 264.6. z is multiplied by 1000.
                point_t.x = (pointsIn.Points[i].x + leftTopPosX) * PixelSizeXY;
                point_t.y = (lastRows - 1 - pointsIn.Points[i].y - leftTopPosY) * PixelSizeXY;
                point_t.z = pointsIn.Points[i].z * 1000;

                points_temp.Add(point_t);
            }

            if (points_temp.Count < 3)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }
            // Outlier filter with 5 neighbours and a 1.5 standard-deviation multiplier, a 25-unit
            // band below the highest z, then RANSAC with distance 100.
            Geom3D_Error retVal = FilterDistPoints(points_temp.ToArray(), 1.5, 5, 100, 25, out pointsOut);
            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                return retVal;
            }

            return GetCorrectPointsWithPlane3(ref pointsOut.Points[0], pointsOut.Length, plane);
        }

        /// <summary>
        /// Finds the overlap of two axis-aligned rectangles and returns its size and its top-left
        /// corner relative to each rectangle. All values are unsigned, and right and bottom edges
        /// are one past the last cell.
        /// </summary>
        private static bool IsHasRepeatRegion(PT p1, PT p2,
            uint width1, uint height1, uint width2, uint height2,
            out PT p1_reg_left_top, out PT p2_reg_left_top,
            out uint reg_width, out uint reg_height)
        {
            p1_reg_left_top = new PT();
            p2_reg_left_top = new PT();
            reg_width = 0;
            reg_height = 0;

            uint left_top_x1 = p1.X;
            uint left_top_y1 = p1.Y;
            uint right_bottom_x1 = p1.X + width1;
            uint right_bottom_y1 = p1.Y + height1;

            uint left_top_x2 = p2.X;
            uint left_top_y2 = p2.Y;
            uint right_bottom_x2 = p2.X + width2;
            uint right_bottom_y2 = p2.Y + height2;

            // Twice the distance between centres is compared with the summed sizes, which is the
            // usual overlap test without halving. With x1 = 0, w1 = 100 and x2 = 90, w2 = 100: |0
            // + 100 - 90 - 190| = 180 ≤ 200, so they overlap, and the shared width is min(100,
            // 190) - max(0, 90) = 10.
            uint x_dist = (uint)Math.Abs((long)left_top_x1 + right_bottom_x1 - left_top_x2 - right_bottom_x2);
            uint x_total_len = width1 + width2;
            uint y_dist = (uint)Math.Abs((long)left_top_y1 + right_bottom_y1 - left_top_y2 - right_bottom_y2);
            uint y_total_len = height1 + height2;

            bool has_reg_flag = false;
            // Rectangles that only touch satisfy the <= test with a shared size of zero. The
            // caller then collects no differences and returns 0.
            if (x_dist <= x_total_len && y_dist <= y_total_len)
            {
                has_reg_flag = true;

                uint left_x = Math.Max(left_top_x1, left_top_x2);
                uint right_x = Math.Min(right_bottom_x1, right_bottom_x2);

                uint top_y = Math.Max(left_top_y1, left_top_y2);
                uint bottom_y = Math.Min(right_bottom_y1, right_bottom_y2);

                // The right and bottom edges are left + size, one past the last cell, so the
                // shared span is their difference.
                reg_width = right_x - left_x;
                reg_height = bottom_y - top_y;

                p1_reg_left_top.X = left_x - left_top_x1;
                p1_reg_left_top.Y = top_y - left_top_y1;
                p2_reg_left_top.X = left_x - left_top_x2;
                p2_reg_left_top.Y = top_y - left_top_y2;
            }

            return has_reg_flag;
        }

        ///
        /// <summary>
        /// 计算两幅高度图重叠区域的高度差异值
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="width1"></param>
        /// <param name="height1"></param>
        /// <param name="width2"></param>
        /// <param name="height2"></param>
        /// <param name="heightData1"></param>
        /// <param name="heightData2"></param>
        /// <returns></returns>
        /// 
        /// 
        private unsafe static float ComputeRepeatRegionHeightDiff(PT p1, PT p2,
       uint width1, uint height1, uint width2, uint height2,
       IntPtr heightData1, IntPtr heightData2)
        {
            // Estimates the height offset between two float height maps as the median of h1 - h2
            // over overlapping cells where both are valid. It returns 0 when there is no overlap
            // or no usable cell, so 0 also means no estimate.
            float return_value = 0;

            PT p1_reg_left_top;
            PT p2_reg_left_top;
            uint reg_width;
            uint reg_height;

            if (!IsHasRepeatRegion(p1, p2, width1, height1, width2, height2,
                out p1_reg_left_top, out p2_reg_left_top,
                out reg_width, out reg_height))
            {
                return_value = 0;
            }
            else
            {
                // Sized for every overlapping cell. Only the first diff_index slots are filled,
                // because cells where either map is invalid are skipped.
                float[] diff = new float[reg_width * reg_height];
                int diff_index = 0;

                // Both buffers are read as row-major float32 with their own width as the row
                // stride. Each must hold at least width*height floats for the offsets below to
                // stay in range.
                float* pheight_1 = (float*)heightData1;
                float* pheight_2 = (float*)heightData2;
                //计算高度差异
                for (uint i = 0; i < reg_height; i++)
                {
                    uint height_reg_row1 = p1_reg_left_top.Y + i;
                    uint height_reg_row2 = p2_reg_left_top.Y + i;

                    uint height_reg_col1 = p1_reg_left_top.X;
                    uint height_reg_col2 = p2_reg_left_top.X;
                    for (uint j = 0; j < reg_width; j++)
                    {
                        // Each map's overlap corner is added to its own row and column, so the
                        // same (i, j) points at the same spatial cell in both maps.
                        uint offset1 = height_reg_row1 * width1 + height_reg_col1 + j;
                        uint offset2 = height_reg_row2 * width2 + height_reg_col2 + j;

                        // A cell is skipped when either map holds exactly 0 or the sentinel there,
                        // so holes on either side do not bias the median.
                        if (*(pheight_1 + offset1) == 0 || *(pheight_2 + offset2) == 0
                            || *(pheight_1 + offset1) == invalid_val || *(pheight_2 + offset2) == invalid_val)
                        {
                            continue;
                        }

                        diff[diff_index++] = *(pheight_1 + offset1) - *(pheight_2 + offset2);
                    }
                }

                if (diff_index > 0)
                {
                    Array.Sort(diff, 0, diff_index);
                    // The median of the differences collected; the unused slots past diff_index stay out.
                    return_value = diff[diff_index / 2];
                }
            }

            return return_value;
        }

        /// <summary>
        ///
        ///  FOV融合
        /// </summary>
        /// <param name="idealVertexPointList"></param>
        /// <param name="realVertexPointList"></param>
        /// <param name="heightMapPtrList"></param>
        /// <param name="widthList"></param>
        /// <param name="heightList"></param>
        /// <param name="heightMapPtrOut"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static int MergeFovData(
            List<PT> idealVertexPointList, List<PT> realVertexPointList,
           List<IntPtr> heightMapPtrList, List<uint> widthList, List<uint> heightList,
            IntPtr heightMapPtrOut, out string errorMsg)
        {
            // Builds a canvas spanning the real box corners, places one to four FOV height maps on
            // it with offsets from their overlaps, and crops the box from it into heightMapPtrOut.
            // Every FOV list must have the same count, the box must have exactly four corners, and
            // all pointers must be non-null.
            errorMsg = string.Empty;
            if (idealVertexPointList.Count != heightMapPtrList.Count ||
                idealVertexPointList.Count != widthList.Count ||
                widthList.Count != heightList.Count || idealVertexPointList.Count < 1)
            {
                errorMsg = "FOV输入参数个数不匹配或者FOV个数小于1";
                return -1;
            }

            if (realVertexPointList.Count != 4)
            {
                errorMsg = "选框角点坐标数量不为4!";
                return -1;
            }

            if (heightMapPtrOut == IntPtr.Zero)
            {
                errorMsg = "融合数据指针为空";
                return -1;
            }
            for (int i = 0; i < heightMapPtrList.Count; i++)
            {
                if (IntPtr.Zero == heightMapPtrList[i])
                {
                    errorMsg = "第" + (i + 1).ToString() + "个FOV高度图数据为空!";
                    return -1;
                }
            }

            // Starting min at uint.MaxValue and max at 0 lets the first corner set both, and the
            // rest widen the range.
            PT min_point = new PT(uint.MaxValue, uint.MaxValue);
            PT max_point = new PT(0, 0);

            for (int i = 0; i < realVertexPointList.Count; i++)
            {
                PT p = realVertexPointList[i];
                if (min_point.X > p.X)
                {
                    min_point.X = p.X;
                }
                if (min_point.Y > p.Y)
                {
                    min_point.Y = p.Y;
                }

                if (max_point.X < p.X)
                {
                    max_point.X = p.X;
                }
                if (max_point.Y < p.Y)
                {
                    max_point.Y = p.Y;
                }
            }

            // The +1 makes the size inclusive of both edge pixels. Corners with x from 100 to 899
            // give 800 columns.
            uint merge_rows = max_point.Y - min_point.Y + 1;
            uint merge_cols = max_point.X - min_point.X + 1;


            // The temporary canvas is unmanaged memory, one float a cell, and must be freed on every
            // return path. The early error exits below free it explicitly.
            IntPtr tmp = Marshal.AllocHGlobal((IntPtr)(merge_rows * merge_cols * sizeof(float)));

            // Tolerance in pixels for treating FOV positions as lying on one line. When every
            // neighbouring pair differs by less than this along one axis, the offsets are chained
            // pair by pair; otherwise each FOV is compared with FOV 0 or through a neighbour.
            uint select_width = 3;
            if (idealVertexPointList.Count == 1)
            {
                // A single FOV is copied straight into the canvas as width*height floats, with no
                // offset. A zero size frees the canvas and fails before any copy.
                uint copySize = Convert.ToUInt32(widthList[0] * heightList[0] * sizeof(float));
                if (0 == copySize)
                {
                    Marshal.FreeHGlobal(tmp);
                    tmp = IntPtr.Zero;
                    errorMsg = "输入长或宽为0!";
                    return -1;
                }
                CopyMemory(tmp, heightMapPtrList[0], copySize);
            }

            if (idealVertexPointList.Count == 2)
            {
                float diff = ComputeRepeatRegionHeightDiff(idealVertexPointList[0], idealVertexPointList[1],
                    widthList[0], heightList[0], widthList[1], heightList[1],
                    heightMapPtrList[0], heightMapPtrList[1]);


                // FOV 0 is the height reference and goes in with offset 0. FOV 1 then gets diff,
                // the median of h0 - h1 over their overlap.
                MergeROI(heightMapPtrList[0], idealVertexPointList[0].Y, idealVertexPointList[0].X, heightList[0],
                    widthList[0], 0, tmp, merge_rows, merge_cols);

                MergeROI(heightMapPtrList[1], idealVertexPointList[1].Y, idealVertexPointList[1].X, heightList[1],
                    widthList[1], diff, tmp, merge_rows, merge_cols);



            }
            if (idealVertexPointList.Count == 3)
            {
                int diff_x0_x1 = Math.Abs(Convert.ToInt32(idealVertexPointList[0].X - idealVertexPointList[1].X));
                int diff_x1_x2 = Math.Abs(Convert.ToInt32(idealVertexPointList[1].X - idealVertexPointList[2].X));
                int diff_y0_y1 = Math.Abs(Convert.ToInt32(idealVertexPointList[0].Y - idealVertexPointList[1].Y));
                int diff_y1_y2 = Math.Abs(Convert.ToInt32(idealVertexPointList[1].Y - idealVertexPointList[2].Y));

                float diff10 = ComputeRepeatRegionHeightDiff(idealVertexPointList[0], idealVertexPointList[1],
                    widthList[0], heightList[0], widthList[1], heightList[1],
                    heightMapPtrList[0], heightMapPtrList[1]);

                float diff20 = 0;

                // For three FOVs in a row or column, offsets are chained: diff20 = (h0 - h1) + (h1
                // - h2) = h0 - h2. Otherwise FOV 2 is compared with FOV 0 directly.
                if ((Math.Abs(diff_x0_x1) < select_width && Math.Abs(diff_x1_x2) < select_width) ||
                    (Math.Abs(diff_y0_y1) < select_width && Math.Abs(diff_y1_y2) < select_width))
                {
                    diff20 = diff10 + ComputeRepeatRegionHeightDiff(idealVertexPointList[1], idealVertexPointList[2],
                       widthList[1], heightList[1], widthList[2], heightList[2],
                       heightMapPtrList[1], heightMapPtrList[2]);
                }
                else
                {
                    diff20 = ComputeRepeatRegionHeightDiff(idealVertexPointList[0], idealVertexPointList[2],
                       widthList[0], heightList[0], widthList[2], heightList[2],
                       heightMapPtrList[0], heightMapPtrList[2]);
                }

                MergeROI(heightMapPtrList[0], idealVertexPointList[0].Y, idealVertexPointList[0].X, heightList[0],
                    widthList[0], 0, tmp, merge_rows, merge_cols);

                MergeROI(heightMapPtrList[1], idealVertexPointList[1].Y, idealVertexPointList[1].X, heightList[1],
                    widthList[1], diff10, tmp, merge_rows, merge_cols);

                MergeROI(heightMapPtrList[2], idealVertexPointList[2].Y, idealVertexPointList[2].X, heightList[2],
                    widthList[2], diff20, tmp, merge_rows, merge_cols);
            }

            if (idealVertexPointList.Count == 4)
            {
                int diff_x0_x1 = Math.Abs(Convert.ToInt32(idealVertexPointList[0].X - idealVertexPointList[1].X));
                int diff_x1_x2 = Math.Abs(Convert.ToInt32(idealVertexPointList[1].X - idealVertexPointList[2].X));
                int diff_x2_x3 = Math.Abs(Convert.ToInt32(idealVertexPointList[2].X - idealVertexPointList[3].X));
                int diff_y0_y1 = Math.Abs(Convert.ToInt32(idealVertexPointList[0].Y - idealVertexPointList[1].Y));
                int diff_y1_y2 = Math.Abs(Convert.ToInt32(idealVertexPointList[1].Y - idealVertexPointList[2].Y));
                int diff_y2_y3 = Math.Abs(Convert.ToInt32(idealVertexPointList[2].Y - idealVertexPointList[3].Y));

                float diff10 = ComputeRepeatRegionHeightDiff(idealVertexPointList[0], idealVertexPointList[1],
                    widthList[0], heightList[0], widthList[1], heightList[1],
                    heightMapPtrList[0], heightMapPtrList[1]);

                float diff20 = 0;
                float diff30 = 0;

                if ((Math.Abs(diff_x0_x1) < select_width && Math.Abs(diff_x1_x2) < select_width &&
                    Math.Abs(diff_x2_x3) < select_width)
                    || (Math.Abs(diff_y0_y1) < select_width && Math.Abs(diff_y1_y2) < select_width &&
                    Math.Abs(diff_y2_y3) < select_width))
                {
                    diff20 = diff10 +
                        ComputeRepeatRegionHeightDiff(idealVertexPointList[1], idealVertexPointList[2],
                       widthList[1], heightList[1], widthList[2], heightList[2],
                       heightMapPtrList[1], heightMapPtrList[2]);

                    diff30 = diff20 +
                        ComputeRepeatRegionHeightDiff(idealVertexPointList[2], idealVertexPointList[3],
                       widthList[2], heightList[2], widthList[3], heightList[3],
                       heightMapPtrList[2], heightMapPtrList[3]);
                }
                else
                {
                    diff20 = ComputeRepeatRegionHeightDiff(idealVertexPointList[0], idealVertexPointList[2],
                       widthList[0], heightList[0], widthList[2], heightList[2],
                       heightMapPtrList[0], heightMapPtrList[2]);

                    float diff21 = diff10 +
                        ComputeRepeatRegionHeightDiff(idealVertexPointList[1], idealVertexPointList[3],
                       widthList[1], heightList[1], widthList[3], heightList[3],
                       heightMapPtrList[1], heightMapPtrList[3]);

                    float diff22 = diff20 +
                        ComputeRepeatRegionHeightDiff(idealVertexPointList[2], idealVertexPointList[3],
                       widthList[2], heightList[2], widthList[3], heightList[3],
                       heightMapPtrList[2], heightMapPtrList[3]);

                    // In the two-by-two case FOV 3 is reached by two paths, through FOV 1 and
                    // through FOV 2, and the two estimates are averaged. With diff10 = 0.2, d13 =
                    // 0.1, diff20 = 0.4 and d23 = -0.05, the paths give 0.3 and 0.35, so diff30 =
                    // 0.325.
                    diff30 = (diff21 + diff22) * 0.5f;
                }

                MergeROI(heightMapPtrList[0], idealVertexPointList[0].Y, idealVertexPointList[0].X, heightList[0],
                    widthList[0], 0, tmp, merge_rows, merge_cols);

                MergeROI(heightMapPtrList[1], idealVertexPointList[1].Y, idealVertexPointList[1].X, heightList[1],
                    widthList[1], diff10, tmp, merge_rows, merge_cols);

                MergeROI(heightMapPtrList[2], idealVertexPointList[2].Y, idealVertexPointList[2].X, heightList[2],
                    widthList[2], diff20, tmp, merge_rows, merge_cols);

                MergeROI(heightMapPtrList[3], idealVertexPointList[3].Y, idealVertexPointList[3].X, heightList[3],
                    widthList[3], diff30, tmp, merge_rows, merge_cols);
            }


            // More than four FOVs is rejected only after the count-specific branches are skipped.
            // The canvas is freed here because no merge happened.
            if (idealVertexPointList.Count > 4)
            {
                Marshal.FreeHGlobal(tmp);
                tmp = IntPtr.Zero;
                errorMsg = "暂不支持4个以上FOV融合!";
                return -1;
            }


            // The four real corners are flattened into x,y pairs, in the order the caller gave,
            // for the native crop.
            uint[] select_points = new uint[8];
            select_points[0] = realVertexPointList[0].X;
            select_points[1] = realVertexPointList[0].Y;
            select_points[2] = realVertexPointList[1].X;
            select_points[3] = realVertexPointList[1].Y;
            select_points[4] = realVertexPointList[2].X;
            select_points[5] = realVertexPointList[2].Y;
            select_points[6] = realVertexPointList[3].X;
            select_points[7] = realVertexPointList[3].Y;

            // The canvas is freed right after the crop, so nothing but heightMapPtrOut holds the
            // merged data after a successful return.
            CropROI(tmp, heightMapPtrOut, merge_rows, merge_cols, ref select_points[0], realVertexPointList.Count);
            Marshal.FreeHGlobal(tmp);
            tmp = IntPtr.Zero;
            return 0;
        }

        /// <summary>
        /// 多个FOV图像融合
        /// </summary>
        /// <param name="imgDataList"></param>
        /// <param name="cornerPointList"></param>
        /// <param name="fovRow"></param>
        /// <param name="fovCol"></param>
        /// <param name="mergeDataOut"></param>
        /// <param name="mergeRow"></param>
        /// <param name="mergeCol"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int MergeFovData(List<IntPtr> imgDataList, List<PT> cornerPointList, uint fovRow, uint fovCol,
              IntPtr mergeDataOut, uint mergeRow, uint mergeCol, out string errorMsg)
        {
            // Merges same-sized FOV float height maps into a caller-allocated canvas at their
            // corner positions. Each FOV after the first gets an offset averaged over all earlier
            // FOVs it overlaps. The offsets are kept relative to FOV 0, so chains of overlaps add
            // up.
            errorMsg = string.Empty;
            if (cornerPointList.Count < 1 || fovRow < 1 || fovCol < 1 || mergeCol < 1 || mergeRow < 1)
            {
                errorMsg = "输入参数错误!";
                return -1;
            }

            for (int i = 0; i < imgDataList.Count; i++)
            {
                IntPtr fovPtr = imgDataList[i];
                if (IntPtr.Zero == fovPtr)
                {
                    errorMsg = "输入融合数据为空!";
                    return -1;
                }
            }


            // Entry i-1 holds FOV i's offset relative to FOV 0, and FOV 0 is implicitly 0. The
            // explicit zero fill matches the array's default.
            float[] fovHeightDiff = new float[imgDataList.Count - 1];

            for (int i = 0; i < fovHeightDiff.Length; i++)
            {
                fovHeightDiff[i] = 0;
            }


            /*先放进需要融合的点云，fov[0]-> (0,0),fov[1]->(,),fov[0] ->(,)*/
            MergeROI(imgDataList[0], cornerPointList[0].Y, cornerPointList[0].X, fovRow, fovCol, 0,
                mergeDataOut, mergeRow, mergeCol);

            for (int i = 1; i < cornerPointList.Count; i++)
            {
                float diff = 0;

                List<float> tempDiffList = new List<float>();
                List<int> tempIdList = new List<int>();

                // Every earlier FOV is tried as a neighbour, not just the previous one, so a FOV
                // overlapping several placed maps takes all of them into account.
                for (int j = 0; j <= i - 1; j++)
                {
                    float diff_temp = ComputeRepeatRegionHeightDiff(cornerPointList[j], cornerPointList[i],
                        fovCol, fovRow, fovCol, fovRow, imgDataList[j], imgDataList[i]);

                    // A neighbour whose overlap yields 0 (no overlap, or no common valid cells)
                    // adds nothing to the average; a negative median is a real difference.
                    if (diff_temp != 0)
                    {
                        tempDiffList.Add(diff_temp);
                        tempIdList.Add(j);
                    }
                }

                for (int k = 0; k < tempIdList.Count; k++)
                {
                    // A neighbour's offset is converted to the FOV 0 reference by adding that
                    // neighbour's own stored offset. For example, FOV 2 overlapping FOV 0 by 0.5
                    // and FOV 1 by 0.1, with FOV 1 stored at 0.3, gets (0.5 + 0.4) / 2 = 0.45.
                    float gap = tempDiffList[k] + (tempIdList[k] > 0 ? fovHeightDiff[tempIdList[k] - 1] : 0);
                    diff += gap;
                }

                if (tempIdList.Count > 0)
                {
                    diff /= tempIdList.Count;
                }
                // A FOV that overlaps no earlier one keeps offset 0 and is placed as is.
                fovHeightDiff[i - 1] = diff;

                MergeROI(imgDataList[i], cornerPointList[i].Y, cornerPointList[i].X, fovRow, fovCol, diff,
                    mergeDataOut, mergeRow, mergeCol);
            }

            return 0;
        }

        /// <summary>
        /// 获取校正平面，用于展示校正平面
        /// </summary>
        /// <param name="heightMapPtr">高度图数据指针</param>
        /// <param name="imgPtr">RGB图像</param>
        /// <param name="vertexPointList">4个坐标点</param>
        /// <param name="angle">相机安装角度【不用】</param>
        /// <param name="rows">数据点行数</param>
        /// <param name="cols">数据点列数</param>
        /// <param name="prLow">复测基准点低分位</param>
        /// <param name="prHigh">有效深度高分位</param>
        /// <param name="errorMsg">错误码</param>
        /// <param name="boardPoints">整体校正平面框内的有效校正点云数据</param>
        /// <param name="planeOut">整体校正平面</param>
        /// <param name="imgPtrOut">原始RGB图像指针</param>
        /// <param name="contructMode">高度图的构建方式</param>
        public static void GetCorrectPlane(IntPtr heightMapPtr, IntPtr imgPtr, List<QTINGPOINT> vertexPointList, double angle, int rows, int cols,
           double prLow, double prHigh, out string errorMsg, bool isShowBoard,
           out QTINGPOINTSET boardPoints, out GALVOZOPlane planeOut, IntPtr imgPtrOut, int contructMode = 1)
        {
            {
                // GetCorrectPlane copies and vertically flips the colour image, turns the height
                // map inside the four vertices into a grid, fits and filters a board plane, and
                // corrects the whole grid against it. Percentile inputs are given as fractions and
                // scaled by 100 here, so 0.05 becomes 5. prHigh keeps this scaled value for the
                // height filter at the end.
                prLow = prLow * 100;
                prHigh = prHigh * 100;

                errorMsg = string.Empty;

                boardPoints = new QTINGPOINTSET();
                planeOut = new GALVOZOPlane();
                if (imgPtr == IntPtr.Zero || heightMapPtr == IntPtr.Zero || imgPtrOut == IntPtr.Zero)
                {
                    errorMsg = "Height map pointer or img pointer is null!";
                    return;
                }
                double pixelPtrX = 0, pixelPtrY = 0;

                double zOffset = 0;
                List<QTINGPOINT> vertexPointList_Temp = new List<QTINGPOINT>();
                // Vertices are rounded to whole pixels and clamped into the image. For example x =
                // -3.4 becomes 0, and x = 2049.6 with 2048 columns rounds to 2050 and is clamped
                // to 2047.
                for (int i = 0; i < vertexPointList.Count; i++)
                {
                    pixelPtrX = Math.Round(vertexPointList[i].x, 0);
                    pixelPtrY = Math.Round(vertexPointList[i].y, 0);
                    if (pixelPtrX < 0) pixelPtrX = 0;
                    if (pixelPtrX > cols - 1) pixelPtrX = cols - 1;
                    if (pixelPtrY < 0) pixelPtrY = 0;
                    if (pixelPtrY > rows - 1) pixelPtrY = rows - 1;
                    vertexPointList_Temp.Add(new QTINGPOINT(pixelPtrX, pixelPtrY, 0));
                }
                int num = rows * cols;
                int rowsTemp = rows;
                int colsTemp = cols;

                if (num > downSampleThreshold)
                {
                    rowsTemp = Convert.ToInt32(Math.Round(rows * 0.5));
                    colsTemp = Convert.ToInt32(Math.Round(cols * 0.5));

                }

                // Byte count of an 8-bit three-channel image, three bytes per pixel.
                int iLen = (rows * cols * 3);

                // 图像数据
                if (imgPtr != IntPtr.Zero && imgPtrOut != IntPtr.Zero)
                {
                    try
                    {
                        CopyMemory(imgPtrOut, imgPtr, Convert.ToUInt32(iLen));
                    }
                    catch (System.Exception)
                    {
                        errorMsg = "Copy img data error!";
                        return;
                    }

                    using Mat imgMat = Mat.FromPixelData(rows, cols, OpenCvSharp.MatType.CV_8UC3, imgPtrOut);
                    // The Mat wraps the output buffer without its own copy, so the flip about the
                    // X axis reverses row order in imgPtrOut itself. This matches the bottom-up
                    // row order used for the grids.
                    Cv2.Flip(imgMat, imgMat, OpenCvSharp.FlipMode.X);
                }

                GALVOZOGridMap gridInfo = null;
                int validCount = 0;

                // The height map is copied into a private buffer of four bytes per cell, so the
                // native conversion never works on the caller's buffer. The copy is freed on every
                // return path below.
                IntPtr mapPtr = Marshal.AllocHGlobal((IntPtr)(rows * cols * 4));
                CopyMemory(mapPtr, heightMapPtr, Convert.ToUInt32(rows * cols * 4));


                double[,] boardDataOut = new double[rowsTemp, colsTemp];
                // parentCols is the full image width. The wrapper compares it with colsTemp to
                // decide whether to scale the matrix for down-sampling.
                int iRet = GetPointsFromHeightMap(mapPtr, vertexPointList_Temp, angle, prLow, prHigh, 0, 0, rowsTemp, colsTemp, cols,
                    contructMode, LimitZ, out gridInfo, out errorMsg, out validCount, out boardDataOut);
                if (iRet < 0)
                {
                    Marshal.FreeHGlobal(mapPtr);
                    mapPtr = IntPtr.Zero;
                    return;
                }

                QTINGPOINTSET boardPointOutTemp;

                map_to_pc(new GALVOZOGridMap(boardDataOut, gridInfo.Param.Mat), out boardPointOutTemp);

                //获取拟合校正平面所用数据
                List<QTINGPOINT> ptList = new List<QTINGPOINT>();
                double z = 0;
                double[] mat = gridInfo.Param.Mat;
                // Only board cells not marked with the sentinel are mapped to space with the
                // grid's matrix. The first plane is fitted from these points.
                for (int i = 0; i < rowsTemp; i++)
                {
                    for (int j = 0; j < colsTemp; j++)
                    {
                        z = boardDataOut[i, j];
                        if (z == invalid_val) continue;
                        double x0 = j * mat[0] + i * mat[1] + mat[2] * z + mat[3];
                        double y0 = j * mat[4] + i * mat[5] + mat[6] * z + mat[7];
                        double z0 = j * mat[8] + i * mat[9] + mat[10] * z + mat[11];
                        ptList.Add(new QTINGPOINT(x0, y0, z0));
                    }
                }

                GALVOZOPlane plane0 = new GALVOZOPlane();
                // More than four board points are needed before a plane is fitted and used to
                // filter the board. Otherwise validCount is forced to 0 and the level fallback
                // plane is used.
                if (ptList.Count > 4)
                {
                    GeometryProc.FitPlane(ptList.ToArray(), ref plane0);
                    double distThreshold = 30;//测试时计算得到的平面距离有20，该值偏小
                    filter_points_by_plane_gpu(ref gridInfo.RawData[0, 0], gridInfo.Param, plane0, distThreshold, ref boardDataOut[0, 0], ref validCount);
                }
                else
                {
                    validCount = 0;
                }

                // Half-range for the board point search, 0.02 × ZFactor, about 6.67 at the default
                // pixel size.
                double dist = 0.02 * ZFactor;
                // Sized for the full image so the native call can write as many board points as it
                // finds. It is trimmed to count after success.
                QTINGPOINT[] pointList = new QTINGPOINT[rows * cols];
                int count = 0;

                Geom3D_Error retVal = Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
                if (validCount > 0)
                {
                    retVal = GetBoardPoints(ref boardDataOut[0, 0], gridInfo.Param, colsTemp, isShowBoard, imgPtrOut, zOffset, dist, ref pointList[0], ref count);
                    // Fewer than three board points cannot define a plane, so this case falls back
                    // to the level plane like a native failure. Setting mapPtr to IntPtr.Zero
                    // keeps the later FreeHGlobal call harmless, since FreeHGlobal ignores a zero
                    // pointer.
                    if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK || count < 3)
                    {
                        Marshal.FreeHGlobal(mapPtr);     //释放高度图数据
                        mapPtr = IntPtr.Zero;
                        errorMsg = retVal.ToString();
                        planeOut = new GALVOZOPlane(new QTINGPOINT(0, 0, 0), new GALVOZOVector(0, 0, 1));//防止报错的输出数据
                    }
                    else
                    {
                        // 缩小并拟合平面
                        Array.Resize(ref pointList, count);
                        GeometryProc.FitPlane(pointList, ref planeOut);
                        // The normal's z component is forced non-negative, so the corrected grid
                        // is not turned upside down when the fit returns a downward normal.
                        planeOut = new GALVOZOPlane(planeOut.GetPoint(), new GALVOZOVector(planeOut.GetVector().i, planeOut.GetVector().j,
                                                                                     Math.Abs(planeOut.GetVector().k)));
                    }
                }
                else
                {
                    planeOut = new GALVOZOPlane(new QTINGPOINT(0, 0, 0), new GALVOZOVector(0, 0, 1));
                }
                // Correction runs on gridInfo's full grid, not just the board. Its return value is
                // not checked before the grid is wrapped and returned.
                retVal = GetCorrectPointsWithPlane2(ref gridInfo.RawData[0, 0], gridInfo.Param, planeOut);
                gridInfo = new GALVOZOGridMap(gridInfo.RawData, gridInfo.Param.Mat);
                map_to_pc(gridInfo, out boardPoints);                 //输出校正范围内的所有点

                Marshal.FreeHGlobal(mapPtr);     //释放高度图数据             
                mapPtr = IntPtr.Zero;

                // prHigh was multiplied by 100 at entry, so 0.95 here means 95 × ZFactor, about
                // 31,667 at the default pixel size.
                double maxV = prHigh * ZFactor;
                filter_by_height(ref gridInfo.RawData[0, 0], gridInfo.Param.Row, gridInfo.Param.Col, maxV);
            }
        }

        /// <summary>
        /// 计算选框内的填充高度
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="errorMsg"></param>
        /// <param name="cellHeight"></param>
        /// <param name="baseHeight"></param>
        public static void AutoComputeCellHeight(QTINGPOINTSET correctedPoints, out string errorMsg, out double cellHeight, double baseHeight = 35)
        {
            // Finds the base cell height of a corrected grid through a native statistic, working
            // in grid units and converting back with PixelSizeZ. A PixelSizeZ of zero is reported
            // as an error so no division by zero takes place.
            errorMsg = string.Empty;
            cellHeight = 0;

            if (!correctedPoints.IsValid || correctedPoints.Length < 1)
            {
                errorMsg = "输入点云无效或长度错误!";
                return;
            }

            GALVOZOGridMap mapIn;
            pc_to_map(correctedPoints, out mapIn);

            if (PixelSizeZ == 0)
            {
                errorMsg = "请先设置属性PixelXY";
                return;
            }

            // The base height is converted to grid units, for example 35 / 3 ≈ 11.67 at the
            // default pixel size.
            double base_height_temp = baseHeight / PixelSizeZ;
            double baseHeightOut = 0;
            int window = 10;
            double step = 0.005; //根据数据精度调整间隔本例使用5um间隔

            // Any nonzero result from the native call counts as failure and leaves cellHeight at
            // 0.
            if (GetStatisticPoint(ref mapIn.RawData[0, 0], mapIn.Param, base_height_temp, window, step, ref baseHeightOut) != 0)
            {
                errorMsg = "计算基准点失败!";
                return;
            }
            if (PixelSizeZ == 0)
            {
                errorMsg = "请先设置属性PixelXY";
                return;
            }
            // Converts back to the caller's units. For example, a native result of 12 gives 36 at
            // PixelSizeZ 3.
            cellHeight = baseHeightOut * PixelSizeZ;

        }


        /// <summary>
        /// Measures flatness over reference boxes: each box yields one high point taken along its
        /// own fitted normal, a plane is fitted through those points, and flatness is the spread of
        /// their distances to that plane, with optional per-point compensation. At least four boxes
        /// must survive, and failures leave flatness at the sentinel.
        /// </summary>
        public static Geom3D_Error ComputeFlatness(QTINGPOINTSET correctedPoints, List<QTINGPOINT> pointList, out double
            flatness, out string errorMsg, double[] compensateValue, List<int> roiWidthList, List<int> roiHeightList, out QTINGPOINT[] flatPointsOut, out double[] flatDistanceOut, bool isCompensate = false, bool saveResult = false)
        {
            flatness = invalid_val;
            errorMsg = string.Empty;
            flatDistanceOut = null;
            flatPointsOut = null;
            // At least four points in the cloud and four reference boxes are needed before any box
            // size is checked.
            if (!correctedPoints.IsValid || correctedPoints.Length < 4 || pointList.Count < 4)
            {
                errorMsg = "校准点云或参考点个数小于4个";
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }

            if (isCompensate && (compensateValue == null || (!(compensateValue.Length == pointList.Count))))
            {
                errorMsg = "启用了点集补偿功能,但补偿值个数和参考点个数不匹配!";
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }

            if (!((roiWidthList.Count == roiHeightList.Count) && (roiWidthList.Count >= 1) && (roiHeightList.Count >= 1))
                || (!(pointList.Count == roiWidthList.Count)))
            {
                errorMsg = "选框参数异常!";
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }

            // Input boxes under 7 pixels on a side are rejected outright, and boxes that shrink
            // below 7 after scaling are raised back to 7.
            int minimum_roi_length = 7;
            for (int i = 0; i < roiWidthList.Count; i++)
            {
                if (((roiWidthList[i] < minimum_roi_length) || (roiHeightList[i] < minimum_roi_length)))
                {
                    errorMsg = "框的高度、宽度均需需大于7个像素";
                    return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
                }
            }

            GALVOZOGridMap mapIn;
            pc_to_map(correctedPoints, out mapIn);

            List<QTINGPOINT> pointList_Temp = new List<QTINGPOINT>();   /*选框左上角坐标*/
            // Corners are divided by 1 or 2 depending on the mode, while sizes are divided by 2 or
            // 4. This suggests the native routine reads the sizes as half-extents around each
            // corner, which is consistent with the buffer sizing below.
            int divide_factor = 1;
            int multiplier = 2;  //相当于downSampleSize 
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2) //downSample模式 选框的x y坐标需要除以二
            {
                divide_factor = DownSampleSize;
                multiplier *= DownSampleSize;//水平向右为x的正方向，垂直向下为Y正方向,宽度访问rawdata矩阵的列数，从左向右访问，高度访问矩阵的行数，从水平访问
            }
            for (int i = 0; i < pointList.Count; i++)
            {
                double ptx = (pointList[i].x / divide_factor);
                double pty = (pointList[i].y / divide_factor);
                pointList_Temp.Add(new QTINGPOINT(ptx, pty, pointList[i].z));
            }

            // The sizes are scaled on copies, so the caller's lists keep the sizes it passed.
            roiWidthList = new List<int>(roiWidthList);
            roiHeightList = new List<int>(roiHeightList);
            for (int i = 0; i < roiWidthList.Count; i++)
            {
                // Integer division truncates. A width of 40 becomes 20 at full resolution and 10
                // when down-sampled, and 20 down-sampled becomes 5 and is then raised to 7.
                roiWidthList[i] = roiWidthList[i] / multiplier;
                roiHeightList[i] = roiHeightList[i] / multiplier;
            }

            int maxWidth = int.MinValue;
            int maxHeight = int.MinValue;

            for (int i = 0; i < roiWidthList.Count; i++)
            {
                int wid = roiWidthList[i];
                int hig = roiHeightList[i];
                if (wid < minimum_roi_length) roiWidthList[i] = minimum_roi_length;
                if (hig < minimum_roi_length) roiHeightList[i] = minimum_roi_length;
                if (roiWidthList[i] > maxWidth) maxWidth = roiWidthList[i];
                if (roiHeightList[i] > maxHeight) maxHeight = roiHeightList[i];
            }

            int pointListCount = pointList.Count;
            // Each box gets a piece of the same fixed size, big enough for the largest
            // half-extents. With maxWidth 20 and maxHeight 10 every piece holds 42 × 22 = 924
            // doubles.
            double[] roiMax = new double[pointListCount * (2 * maxWidth + 2) * (2 * maxHeight + 2)];

            int[] roiPieceLength = new int[pointListCount];
            for (int i = 0; i < pointListCount; i++)
            {
                roiPieceLength[i] = (2 * maxWidth + 2) * (2 * maxHeight + 2);
            }
            int[] roiPieceLengthOut = new int[pointListCount];
            int[] roiRows = new int[pointListCount];
            int[] roiCols = new int[pointListCount];
            int[] startRow = new int[pointListCount];
            int[] startCol = new int[pointListCount];
            QTINGPOINT[] pointsOut = new QTINGPOINT[pointListCount];
            for (int i = 0; i < pointListCount; i++)
            {
                roiPieceLengthOut[i] = 0;
                // The corner's y is mirrored into the stored grid's row order before it is handed
                // to the native routine.
                pointsOut[i] = new QTINGPOINT(pointList_Temp[i].x, mapIn.Param.Row - 1 - pointList_Temp[i].y, 0);
            }

            flatPointsOut = new QTINGPOINT[pointListCount];
            //输出所有的选框内的数据到ROIMaX,带变换矩阵的
            GetFlatnessPoints(ref mapIn.RawData[0, 0], mapIn.Param, ref pointsOut[0], pointList.Count, ref roiWidthList.ToArray()[0], ref roiHeightList.ToArray()[0],
                ref roiMax[0], ref roiPieceLength[0], ref roiPieceLengthOut[0], ref roiRows[0], ref roiCols[0],
                ref startRow[0], ref startCol[0], ref flatPointsOut[0]);

            string roiDir;
            //得到的ROI数据点已经经过了NormalFilter + 校正 + 变换矩阵
            int startPieceLen = 0;
            // startPieceLen moves by the fixed piece size for every box, including skipped ones,
            // so each box's data is always read from its own piece.
            for (int i = 0; i < pointListCount; i++)
            {
                if (roiPieceLengthOut[i] > 0)
                {
                    //得到变换之后的ROI矩阵数据
                    double[,] roiMaxGridMapT = new double[roiRows[i], roiCols[i]];
                    int pointcont = -1;
                    for (int row = 0; row < roiRows[i]; row++)
                    {
                        for (int col = 0; col < roiCols[i]; col++)
                        {
                            pointcont++;
                            // Only the first roiRows × roiCols values of the piece are filled, and
                            // they are read back in row-major order.
                            roiMaxGridMapT[row, col] = roiMax[startPieceLen + pointcont];
                        }
                    }
                    //得到变换矩阵
                    double filterAngle = 30;
                    // The filter runs in place, since the same buffer is passed as input and
                    // output.
                    NormalFilterDouble(ref roiMaxGridMapT[0, 0], roiRows[i], roiCols[i], filterAngle, ref roiMaxGridMapT[0, 0]);
                    double[] roiTrasMat = new double[16];
                    for (int kk = 0; kk < 16; kk++)
                    {
                        roiTrasMat[kk] = mapIn.Param.Mat[kk];
                    }
                    // The box's grid keeps the parent pitch and moves its origin to the box's
                    // start cell. For example startCol 50 with pitch 3.15 adds 157.5 to the x
                    // offset.
                    roiTrasMat[3] = roiTrasMat[3] + startCol[i] * roiTrasMat[0];
                    roiTrasMat[7] = roiTrasMat[7] + startRow[i] * roiTrasMat[5];
                    //带选框ID的ROI数据，可以输出后供客户端使用
                    GALVOZOGridMap roiGridMap = new GALVOZOGridMap(roiMaxGridMapT, roiTrasMat);

                    QTINGPOINTSET roiFlatPoints;
                    map_to_pc(roiGridMap, out roiFlatPoints);

                    // A box whose cells are all invalid, or that has fewer than three valid
                    // points, is marked empty through roiPieceLengthOut and left out of the final
                    // fit.
                    QTINGPOINT[] temp_Points = RemoveInvalidValue(roiFlatPoints);
                    if (temp_Points == null)
                    {
                        roiPieceLengthOut[i] = 0; //有可能选框内共面度的原数据都是无效值! 
                        startPieceLen += roiPieceLength[i];
                        continue;
                    }
                    GALVOZOPlane flatPlaneTemp = new GALVOZOPlane();
                    Geom3D_Error retVal = GeometryProc.FitPlane(temp_Points, ref flatPlaneTemp);
                    if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
                    {
                        roiPieceLengthOut[i] = 0;
                        startPieceLen += roiPieceLength[i];
                        continue;
                    }
                    GALVOZOVector normalVectTemp = flatPlaneTemp.GetVector();
                    // The normal is turned to point up, so the extreme point taken below is the
                    // highest one.
                    if (normalVectTemp.k < 0)
                    {
                        normalVectTemp = new GALVOZOVector(-normalVectTemp.i, -normalVectTemp.j, -normalVectTemp.k);
                    }
                    //获取输出点
                    QTINGPOINT flatPointOutTemp = new QTINGPOINT();
                    // 10% of the box's points go to each count. Convert.ToInt32 rounds halves to
                    // even, so 125 points give 12 and 135 give 14.
                    int topCount = Convert.ToInt32(temp_Points.Length * 0.1);
                    int bottomCount = Convert.ToInt32(temp_Points.Length * 0.1);
                    GetExtremePointFromPoints(ref temp_Points[0], temp_Points.Length, normalVectTemp, MaxMin.Max, topCount, bottomCount, ref flatPointOutTemp);
                    // x and y keep the native box position and only z comes from the extreme
                    // point, so every box is placed at its reference position with its measured
                    // height.
                    flatPointsOut[i] = new QTINGPOINT(flatPointsOut[i].x, flatPointsOut[i].y, flatPointOutTemp.z);
                }

                startPieceLen += roiPieceLength[i];
            }


            // Writes the corrected cloud, each non-empty box grid and the box points under a fixed
            // directory, rebuilding each box grid the same way as above, but from the unfiltered
            // buffer.
            if (saveResult)
            {
                roiDir = @"D:\Flatness\";
                if (!Directory.Exists(roiDir))
                {
                    Directory.CreateDirectory(roiDir);
                }
                string flatPointsFile = @"D:\Flatness\points.grid";
                DataIO.DataWriter.Write(correctedPoints.MapList, flatPointsFile);

                int startTmpPiece = 0;
                for (int i = 0; i < roiPieceLengthOut.Length; i++)
                {
                    if (roiPieceLengthOut[i] > 0)
                    {
                        double[,] roiMaxGridMapT = new double[roiRows[i], roiCols[i]];
                        double[] roiTrasMatT = new double[16];
                        for (int kk = 0; kk < 16; kk++)
                        {
                            roiTrasMatT[kk] = mapIn.Param.Mat[kk];
                        }
                        roiTrasMatT[3] = roiTrasMatT[3] + startCol[i] * roiTrasMatT[0];
                        roiTrasMatT[7] = roiTrasMatT[7] + startRow[i] * roiTrasMatT[5];
                        int pointcounttrans = -1;
                        for (int row = 0; row < roiRows[i]; row++)
                        {
                            for (int col = 0; col < roiCols[i]; col++)
                            {
                                pointcounttrans++;
                                roiMaxGridMapT[row, col] = roiMax[startTmpPiece + pointcounttrans];
                            }
                        }
                        GALVOZOGridMap roiGridMapTrasT = new GALVOZOGridMap(roiMaxGridMapT, roiTrasMatT);
                        QTINGPOINTSET pointSet_Temp;
                        map_to_pc(roiGridMapTrasT, out pointSet_Temp);
                        DataIO.DataWriter.Write(pointSet_Temp.MapList, roiDir + i + "_ROI.grid");
                    }
                    startTmpPiece += roiPieceLength[i];
                }
                DataIO.DataWriter.Write(flatPointsOut, roiDir + "flatnessPoints.csv");
            }

            // roiFlatPtIdListT records the original box index of each kept point, so compensation
            // values line up with the caller's reference list even after empty boxes are skipped.
            List<QTINGPOINT> tempPointList = new List<QTINGPOINT>();
            List<int> roiFlatPtIdListT = new List<int>();
            for (int i = 0; i < pointListCount; i++)
            {
                if (roiPieceLengthOut[i] < 1) continue;
                roiFlatPtIdListT.Add(i);
                tempPointList.Add(flatPointsOut[i]);
            }
            if (tempPointList.Count < 4)
            {
                errorMsg = "提取ROI后,点数小于4,无法进行平面度计算!";
                return Geom3D_Error.GEOM3D_ERROR_ROI_POINT_NOT_ENOUGH;
            }

            GALVOZOPlane tempPlane = new GALVOZOPlane();
            if (GeometryProc.FitPlane(tempPointList.ToArray(), ref tempPlane) != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = "拟合平面错误!";
                return Geom3D_Error.GEOM3D_ERROR_ROI_POINT_NOT_ENOUGH;
            }

            flatDistanceOut = new double[tempPointList.Count];

            for (int i = 0; i < flatDistanceOut.Length; i++)
            {
                flatDistanceOut[i] = invalid_val;
            }
            // Every entry is overwritten here, so the sentinel fill above only shows if the call
            // fails.
            Geom3D_Error retVa = GeometryProc.GetDistancePoints2Plane(ref tempPointList.ToArray()[0], tempPointList.Count, tempPlane, ref flatDistanceOut[0]);

            if (retVa != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                errorMsg = "计算点集到平面距离错误!";
                return Geom3D_Error.GEOM3D_ERROR_INPUT_PARAM;
            }
            if (isCompensate)
            {
                for (int i = 0; i < roiFlatPtIdListT.Count; i++)
                {
                    flatDistanceOut[i] += compensateValue[roiFlatPtIdListT[i]];
                }
            }
            double min1 = flatDistanceOut.Min();
            double max1 = flatDistanceOut.Max();
            // Flatness is the peak-to-valley of the distances. For example -0.8, 0.2, 1.1 and -0.1
            // give 1.1 - (-0.8) = 1.9.
            flatness = max1 - min1;
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// 获取单元格区域
        /// </summary>
        /// <param name="correctedPoints"></param>
        /// <param name="imgData"></param>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        /// <param name="imgRows"></param>
        /// <param name="imgCols"></param>
        /// <param name="errorMsg"></param>
        /// <param name="masker"></param>
        /// <param name="heightThreshold"></param>
        /// <param name="kernelSize"></param>
        /// <param name="isSaveImg"></param>
        public static void GetCellRegion(QTINGPOINTSET correctedPoints,
            IntPtr imgData, int offsetX, int offsetY, int imgRows, int imgCols,
            out string errorMsg, out byte[] masker, double heightThreshold = 200, int kernelSize = 10, bool isSaveImg = false)
        {

            // Builds a byte mask over the image from the corrected grid's heights through a native
            // routine. The height threshold is converted to grid units, and the down-sample flag
            // comes from the matrix pitch.
            errorMsg = string.Empty;
            masker = null;
            if (!correctedPoints.IsValid || correctedPoints.Length < 1)
            {
                errorMsg = "输入点云无效或长度错误!";
                return;
            }

            if (isSaveImg && imgData == IntPtr.Zero)
            {
                errorMsg = "设置保存轮廓图像时,图像数据不能为空!";
                return;
            }
            GALVOZOGridMap mapIn;
            pc_to_map(correctedPoints, out mapIn);


            // Allocated before the PixelSizeZ check, so the caller gets a zero-filled mask of the
            // image size even when that check fails.
            masker = new byte[imgRows * imgCols];

            if (PixelSizeZ == 0)
            {
                errorMsg = "请先设置属性PixelXY";
                return;
            }
            // For example the default 200 becomes 200 / 3 ≈ 66.67 grid units.
            double threshold = heightThreshold / PixelSizeZ;

            bool is_down_sample = false;
            if (Math.Abs(mapIn.Param.Mat[0] - PixelSizeXY) > 2)//downsize模式
            {
                is_down_sample = true;
            }

            ExtractCellRegion(ref mapIn.RawData[0, 0], imgData, imgRows, imgCols, offsetX, offsetY, is_down_sample, threshold,
                kernelSize, mapIn.Param, isSaveImg, ref masker[0]);
        }

        /// <summary>
        /// Removes statistical outliers, keeps points within zRange of the highest remaining z, and
        /// passes them to RANSAC line filtering. The outlier filter's return value is not used;
        /// only the emptiness of its output is checked.
        /// </summary>
        private static Geom3D_Error FilterDistPoints(QTINGPOINT[] linePoints, double sigma, int nearestK, double disThreshold, double zRange, out QTINGPOINTSET pointsOut)
        {
            pointsOut = new QTINGPOINTSET();
            if (linePoints == null || linePoints.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }

            // 滤波器去除方差之外的点
            QTINGPOINTSET linePointSet = new QTINGPOINTSET();
            int iRet = RemoveOutliers(new QTINGPOINTSET(linePoints), nearestK, sigma, out linePointSet);
            //iRet表示的是本函数处理得到的距离平均值小的点的个数
            if (!linePointSet.IsValid || linePointSet.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NULL;
            }

            // 去除到拟合线距离过大的点
            double ptMaxZ = double.MinValue;
            for (int i = 0; i < linePointSet.Length; i++)
            {
                if (linePointSet.Points[i].z > ptMaxZ)
                {
                    ptMaxZ = linePointSet.Points[i].z;
                }
            }
            List<QTINGPOINT> points = new List<QTINGPOINT>();
            // For example with the highest z at 120 and zRange 25, points with z of 95 or more are
            // kept.
            double thresholdZ = ptMaxZ - zRange;
            for (int i = 0; i < linePointSet.Length; i++)
            {
                if (linePointSet.Points[i].z >= thresholdZ)
                {
                    points.Add(linePointSet.Points[i]);
                }
            }

            if (linePointSet.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NULL;
            }
            return RansacFilterLinePoints(new QTINGPOINTSET(points.ToArray()), disThreshold, out pointsOut);
        }


        /// <summary>
        /// Needs at least two points. The output buffer is sized to the input and trimmed to the
        /// length the native filter reports, and native errors are passed through.
        /// </summary>
        internal static Geom3D_Error FilterPointsRansac(QTINGPOINTSET pointsIn, double disThreshold, int filterFlag, out QTINGPOINTSET pointsOut)
        {
            pointsOut = new QTINGPOINTSET();
            if (!pointsIn.IsValid || pointsIn.Length < 2)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }
            QTINGPOINT[] pointsT = new QTINGPOINT[pointsIn.Length];
            int lengthOut = 0;
            Geom3D_Error retVal = RansacFilterPoints(ref pointsIn.Points[0], pointsIn.Length, disThreshold, filterFlag, ref pointsT[0], ref lengthOut);
            if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
            {
                return retVal;
            }
            //返回的点集视频长度缩短，因此需要重新裁剪
            Array.Resize(ref pointsT, lengthOut);
            pointsOut = new QTINGPOINTSET(pointsT);
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// Ransac滤波获取内点
        /// </summary>
        public static Geom3D_Error RansacFilterLinePoints(QTINGPOINTSET pointsIn, double disThreshold, out QTINGPOINTSET pointsOut)
        {
            // Invalid cells or non-numeric points are removed first. Success is judged by
            // lengthOut rather than the native return code, and an empty result is reported as
            // GEOM3D_ERROR_POINTS_NULL.
            pointsOut = new QTINGPOINTSET();
            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_NO_3D_POINTSET;
            }
            QTINGPOINT[] linePoints = null;
            // Grid sets are cleaned by cell value, and point sets by NaN and the exact sentinel.
            if (pointsIn.MyType == QTINGPOINTSET.PointSetType.GridMapList)
            {
                linePoints = RemoveInvalidValue(pointsIn);
            }
            else
            {
                linePoints = RemoveNaNValue(pointsIn.Points);
            }

            if (linePoints == null)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NULL;
            }
            QTINGPOINT[] pointsT = new QTINGPOINT[linePoints.Length];
            int lengthOut = 0;
            Geom3D_Error retVal = RansacFilterLinePoints(ref linePoints[0], linePoints.Length, disThreshold, ref pointsT[0], ref lengthOut);
            if (lengthOut < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NULL;
            }
            //返回的点集视频长度缩短，因此需要重新裁剪
            Array.Resize(ref pointsT, lengthOut);
            pointsOut = new QTINGPOINTSET(pointsT);
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }
        /// <summary>
        /// Keeps the points whose signed distance to the plane lies within [minDist, maxDist]. An
        /// unordered set is filtered in managed code, and a grid set goes through the native
        /// sub-grid routine one map at a time.
        /// </summary>
        private static Geom3D_Error GetPointsLimitByPlane(QTINGPOINTSET pointsIn, GALVOZOPlane plane,
            double maxDist, double minDist, out QTINGPOINTSET pointsOut)
        {
            pointsOut = new QTINGPOINTSET();
            if (!pointsIn.IsValid)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
            }

            if (pointsIn.MyType == QTINGPOINTSET.PointSetType.Points)
            {
                double[] distanceArray = new double[pointsIn.Length];
                Geom3D_Error retVal = GeometryProc.GetDistancePoints2Plane(ref pointsIn.Points[0], pointsIn.Length, plane, ref distanceArray[0]);
                if (retVal != Geom3D_Error.GEOM3D_SOLVE_OK)
                {
                    return retVal;
                }
                List<QTINGPOINT> pointList = new List<QTINGPOINT>();
                for (int i = 0; i < pointsIn.Points.Length; i++)
                {
                    double nowDist = distanceArray[i];
                    // Both ends are inclusive, so a point exactly at maxDist or minDist is kept.
                    if (nowDist <= maxDist && nowDist >= minDist)
                    {
                        pointList.Add(pointsIn.Points[i]);
                    }
                }
                pointsOut = new QTINGPOINTSET(pointList.ToArray());
            }
            else
            {
                GALVOZOGridMapList mapTemp;
                GetPointsByLimitPlane(pointsIn.MapList, plane, maxDist, minDist, out mapTemp);
                pointsOut = new QTINGPOINTSET(mapTemp);
            }
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// Maps for which the native call keeps nothing give null and are left out, so the output
        /// list can have fewer maps than the input.
        /// </summary>
        private static Geom3D_Error GetPointsByLimitPlane(GALVOZOGridMapList mapListIn, GALVOZOPlane plane,
            double max, double min, out GALVOZOGridMapList mapListOut)
        {
            List<GALVOZOGridMap> mapTempSet = new List<GALVOZOGridMap>();
            GALVOZOGridMap mapTemp;
            foreach (GALVOZOGridMap mapInT in mapListIn.GridMapList)
            {
                GetPointsByLimitPlane(mapInT, plane, max, min, out mapTemp);
                if (null != mapTemp)
                {
                    mapTempSet.Add(mapTemp);
                }
            }
            mapListOut = new GALVOZOGridMapList(mapTempSet);
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// The native call returns the number of kept cells and, when that is positive, a newly
        /// allocated sub-grid with its own parameters. Copying through GridMapGenerate also
        /// releases that buffer. Zero or negative counts leave mapOut null, and the method still
        /// returns success.
        /// </summary>
        private static Geom3D_Error GetPointsByLimitPlane(GALVOZOGridMap mapIn, GALVOZOPlane plane,
            double max, double min, out GALVOZOGridMap mapOut)
        {
            IntPtr pSubGrid = IntPtr.Zero;
            GALVOZOGridMapParam paramT = new GALVOZOGridMapParam();
            mapOut = null;
            int lengthOut = GetPointsByLimitPlane(ref mapIn.RawData[0, 0], mapIn.Param, plane, min, max, ref pSubGrid, ref paramT);
            if (lengthOut > 0)
            {
                GridMapGenerate(ref pSubGrid, paramT, out mapOut);
            }
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }

        /// <summary>
        /// 生成栅格数据
        /// </summary>
        private unsafe static void GridMapGenerate(ref IntPtr ptr, GALVOZOGridMapParam param, out GALVOZOGridMap mapOut)
        {
            // Copies a native row-major buffer of Row*Col doubles into a managed grid, then
            // releases the native buffer. After this call ptr must not be read again.
            double[,] rawDataOut = new double[param.Row, param.Col];
            double* pDataTmp = (double*)ptr;
            for (int i = 0; i < param.Row; i++)
            {
                for (int j = 0; j < param.Col; j++)
                {
                    rawDataOut[i, j] = pDataTmp[i * param.Col + j];
                }
            }
            //释放局部范围内的栅格数据
            ReleaseMemorydouble(ref ptr);
            mapOut = new GALVOZOGridMap(rawDataOut, param.Mat);
        }

        /// <summary>
        /// 栅格点云转为无序点云
        /// </summary>
        /// <param name="map"></param>
        /// <param name="pointsOut"></param>
        public static void map_to_pc(GALVOZOGridMap map, out QTINGPOINTSET pointsOut)
        {
            // Wraps a single map into a grid-backed set, and this is how every method in this
            // class returns grid results.
            var tmp = new List<GALVOZOGridMap>();
            tmp.Add(map);
            pointsOut = new QTINGPOINTSET(new GALVOZOGridMapList(tmp));
        }

        /// <summary>
        /// 无序点云转为栅格点云
        /// </summary>
        /// <param name="pointsIn"></param>
        /// <param name="mapOut"></param>
        public static void pc_to_map(QTINGPOINTSET pointsIn, out GALVOZOGridMap mapOut)
        {
            // Only the first map of the set is returned. Any further maps are ignored by every
            // method that starts with this call.
            mapOut = pointsIn.MapList.GridMapList[0];
        }

        /// <summary>
        /// 计算点集中心
        /// </summary>
        private static QTINGPOINT GetPointsCenter(QTINGPOINTSET pointsIn)
        {
            // Arithmetic mean of Points. For an empty set the divisions are 0/0 and every
            // coordinate is NaN.
            double xTotal = 0;
            double yTotal = 0;
            double zTotal = 0;
            var ptCount = pointsIn.Length;
            for (int i = 0; i < ptCount; i++)
            {
                xTotal += pointsIn.Points[i].x;
                yTotal += pointsIn.Points[i].y;
                zTotal += pointsIn.Points[i].z;
            }
            return new QTINGPOINT(xTotal / ptCount, yTotal / ptCount, zTotal / ptCount);
        }

        /// <summary>
        /// Forwards the grid buffer to the native centre routine, whose status result is discarded.
        /// </summary>
        private static void GetCenter(GALVOZOGridMap mapIn, ref QTINGPOINT pointO1)
        {
            GetPointsCenter(ref mapIn.RawData[0, 0], mapIn.Param, ref pointO1);
        }

        /// <summary>
        /// 获取树的区域,scale表示
        /// </summary>
        /// <param name="pointsIn">输入点集</param>
        /// <param name="angle">树区域的角度</param>
        /// <param name="scale">区域中心至外接区域边沿的长度比，通常为0.9</param>
        /// <param name="pointsOut">输出点集</param>
        private static void CropPoints(QTINGPOINTSET pointsIn, double angle, double scale, out QTINGPOINTSET pointsOut)
        {
            // Keeps the central part of a grid seen in a frame rotated by angle degrees about Z.
            // It shrinks the box around the grid centre by scale and marks cells outside the box
            // with the sentinel, keeping the grid's shape. The returned grid carries the rotation
            // matrix q.
            pointsOut = new QTINGPOINTSET();
            //计算包含所有点的长方体尺寸
            double angleRad = angle * Math.PI / 180;
            // Only the upper-left 2x2 block is set to a rotation by angleRad about Z. The other
            // entries keep the values GetMCS returned.
            double[] q = QTINGCOORD.GetMCS().matrix;
            q[0] = Math.Cos(angleRad);
            q[1] = -Math.Sin(angleRad);
            q[4] = Math.Sin(angleRad);
            q[5] = Math.Cos(angleRad);
            QTINGCOORD coord = QTINGCOORD.GetMCS();
            coord.matrix = q;

            GALVOZOGridMap mapIn;
            pc_to_map(pointsIn, out mapIn);
            //输入点云从Map状态切换到无序点的状态

            double[,] inverRawData = mapIn.RawData;
            // The grid is read through the inverse of the rotation, so its cells are measured in
            // the rotated frame.
            double[] invMat = coord.GetInverseMatrix().matrix;
            GALVOZOGridMap gridMap = new GALVOZOGridMap(inverRawData, invMat);
            QTINGPOINT center = new QTINGPOINT();
            //计算出变换后的MapIn的中心点
            GetCenter(gridMap, ref center);

            QTINGPOINT boxMax = new QTINGPOINT();
            QTINGPOINT boxMin = new QTINGPOINT();

            GetBox3DCorrect(ref gridMap.RawData[0, 0], gridMap.Param, ref boxMax, ref boxMin);//得到外接矩形

            // Half the box size after scaling. With a width of 100 and scale 0.9, x must lie
            // within 45 of the centre.
            double xDiff_Half = (boxMax.x - boxMin.x) * scale / 2;
            double yDiff_Half = (boxMax.y - boxMin.y) * scale / 2;

            double XMin_s = center.x - xDiff_Half;
            double XMax_s = center.x + xDiff_Half;
            double yMin_s = center.y - yDiff_Half;
            double yMax_s = center.y + yDiff_Half;

            double xTemp = 0;
            double yTemp = 0;
            // This refers to the same array as gridMap.RawData. Each cell is read before it is
            // written, so marking a cell does not change the test for any other cell.
            double[,] inverRawDatat = gridMap.RawData;
            for (int i = 0; i < gridMap.Param.Row; i++)
            {
                for (int j = 0; j < gridMap.Param.Col; j++)
                {
                    if (double.IsNaN(gridMap.RawData[i, j]) || gridMap.RawData[i, j] == invalid_val)
                    {
                        continue;
                    }
                    xTemp = invMat[0] * j + invMat[1] * i + invMat[2] * gridMap.RawData[i, j] + invMat[3];
                    if (xTemp < XMin_s || xTemp > XMax_s)
                    {
                        inverRawDatat[i, j] = invalid_val;
                        continue;
                    }
                    yTemp = invMat[4] * j + invMat[5] * i + invMat[6] * gridMap.RawData[i, j] + invMat[7];
                    if (yTemp < yMin_s || yTemp > yMax_s)
                    {
                        inverRawDatat[i, j] = invalid_val;
                        continue;
                    }
                }
            }
            GALVOZOGridMap gridMapTemp = new GALVOZOGridMap(inverRawDatat, q);
            map_to_pc(gridMapTemp, out pointsOut);
        }

        /// <summary>
        /// 获取倾斜角度下起沿X方向的最小包围盒
        /// </summary>
        private static Geom3D_Error GetBoundingBox(QTINGPOINTSET pointsIn, double angle, out QTINGPOINT max, out QTINGPOINT min)
        {

            // Returns the min and max corners of the grid's extent. With angle 0 they come from
            // the native box routine. Otherwise the points are rotated about Z and the rotated
            // extents are laid out around the unrotated centre, with z taken from the map's depth
            // range.
            max = new QTINGPOINT();
            min = new QTINGPOINT();
            if (!pointsIn.IsValid || pointsIn.Length < 1)
            {
                return Geom3D_Error.GEOM3D_ERROR_POINTS_NOT_ENOUGH;
            }

            GALVOZOGridMap map = pointsIn.MapList.GridMapList[0];
            double minDepth = map.MinDepth;
            double maxDepth = map.MaxDepth;
            GALVOZOGridMapParam param = map.Param;
            if (angle == 0) //表明未设置倾斜角度，直接求取数组极值
            {
                GetBox3DCorrect(ref map.RawData[0, 0], param, ref max, ref min);
            }
            else
            {
                double[,] rawData = map.RawData;
                for (int i = 0; i < map.Param.Row; i++)
                {
                    for (int j = 0; j < map.Param.Col; j++)
                    {
                        // Zero cells become NaN in the input map's own buffer before the points
                        // are built, so they are excluded as empty cells.
                        if (rawData[i, j] == 0)
                        {
                            rawData[i, j] = double.NaN;
                            continue;
                        }
                    }
                }

                GALVOZOGridMap mapTemp = new GALVOZOGridMap(rawData, QTINGCOORD.GetMCS().matrix);

                var mapTempSet = new List<GALVOZOGridMap>();
                mapTempSet.Add(mapTemp);

                QTINGPOINT[] pointO1 = new QTINGPOINTSET(new GALVOZOGridMapList(mapTempSet)).Points;
                //测点集中心
                QTINGPOINT pointsCenter = new QTINGPOINT();
                GetPointsCenter(new QTINGPOINTSET(pointO1), ref pointsCenter);

                //2、绕Z旋转包围盒到X方向
                double angleRad = angle * Math.PI / 180;
                // Only the 2x2 rotation block is set, so points are turned about Z and z is left
                // as the other matrix entries give it.
                double[] q = QTINGCOORD.GetMCS().matrix;
                q[0] = Math.Cos(angleRad);
                q[1] = -Math.Sin(angleRad);
                q[4] = Math.Sin(angleRad);
                q[5] = Math.Cos(angleRad);

                QTINGPOINT[] pointsRot = new QTINGPOINT[pointO1.Length];//经过绕Z轴转动后的坐标点值，和原始点集对应

                GetPointSetTransform(ref pointO1[0], pointO1.Length, ref q[0],
                              ref pointsRot[0]);

                //测出包围盒
                double xmin, xmax, ymax, ymin;
                xmin = double.MaxValue; xmax = double.MinValue; ymax = double.MinValue; ymin = double.MaxValue;
                double x = 0, y = 0;
                for (int i = 0; i < pointsRot.Length; i++)
                {
                    x = pointsRot[i].x;
                    y = pointsRot[i].y;
                    if (xmin > x)
                        xmin = x;
                    if (xmax < x)
                        xmax = x;
                    if (ymin > y)
                        ymin = y;
                    if (ymax < y)
                        ymax = y;
                }

                // Half-extents in the rotated frame are placed around the unrotated centre. For
                // example rotated x spanning 10 to 50 gives xrange 20, so min.x = center.x - 20.
                double xrange = (xmax - xmin) / 2;
                double yrange = (ymax - ymin) / 2;
                min = new QTINGPOINT(pointsCenter.x - xrange, pointsCenter.y - yrange, minDepth);
                max = new QTINGPOINT(pointsCenter.x + xrange, pointsCenter.y + yrange, maxDepth);
            }
            return Geom3D_Error.GEOM3D_SOLVE_OK;
        }


        /// <summary>
        /// Runs the native band filter over the first map's buffer and returns a grid of the same
        /// shape and matrix, with lengthOut as the count the native side reports.
        /// </summary>
        private static void GenPointsLimitByPlane(QTINGPOINTSET pointsIn, double min, double max, out int lengthOut, out QTINGPOINTSET pointsOut)
        {
            lengthOut = 0;
            pointsOut = new QTINGPOINTSET();

            GALVOZOGridMap mapIn = null;
            pc_to_map(pointsIn, out mapIn);

            double[,] inData = mapIn.RawData;
            double[,] outData = new double[mapIn.Param.Row, mapIn.Param.Col];
            // pointsIn.Length is passed as the cell count, so the set's length must match Row*Col
            // of its first map for the call to stay within both buffers.
            GetPointsLimitByPlane(ref inData[0, 0], ref outData[0, 0], pointsIn.Length, ref lengthOut, max, min);

            GALVOZOGridMap mapOut = new GALVOZOGridMap(outData, mapIn.Param.Mat);
            map_to_pc(mapOut, out pointsOut);
        }





        /// <summary>
        /// Unsigned pixel position used for FOV corners and overlap rectangles. Because it is
        /// unsigned, positions left of or above the origin cannot be stored.
        /// </summary>
        public struct PT
        {
            public uint X;
            public uint Y;

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="pt"></param>
            public PT(QTINGPOINT pt)
            {
                // Negative coordinates become 0, and others round to the nearest integer with
                // halves going to even: 2.5 becomes 2 and 3.5 becomes 4. Values beyond
                // uint.MaxValue throw an OverflowException.
                this.X = pt.x < 0.0 ? 0 : Convert.ToUInt32(pt.x);
                this.Y = pt.y < 0.0 ? 0 : Convert.ToUInt32(pt.y);
            }

            public PT(uint x, uint y)
            {
                this.X = x;
                this.Y = y;
            }
        }
    }
}
