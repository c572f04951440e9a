/*
 * Defines the point, vector, plane, angle and bounding-box values passed between managed code and
 * the native algorithms, and the containers for height maps. A GALVOZOGridMap keeps the caller's
 * 2-D array and a row-major 4x4 matrix. A QTINGPOINTSET holds either a plain point array or a list
 * of such maps. For a map set, the first read of Points sends each cell (row i, column j, value v)
 * through the matrix and caches the result, giving invalid cells z = 9999. QTINGCOORD supplies the
 * identity and the inverse of an affine matrix.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GALVOZO.CSharp.DataStruct
{
    /// <summary>
    /// 三维点
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct QTINGPOINT
    {
        /// <summary>
        /// The sequential x, y, z order means an array of points is laid out as consecutive triples
        /// of doubles when GeometryProc.FitPlane passes ref points[0] and a length to native code.
        /// </summary>
        public double x;
        public double y;
        public double z;

        public QTINGPOINT(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// 三维向量
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GALVOZOVector
    {
        public double i;
        public double j;
        public double k;

        public GALVOZOVector(double i, double j, double k)
        {
            this.i = i;
            this.j = j;
            this.k = k;
        }

        /// <summary>
        /// 由起点指向终点的向量
        /// </summary>
        public GALVOZOVector(QTINGPOINT start, QTINGPOINT end)
        {
            // Each component is end minus start: from (1, 2, 3) to (4, 6, 3) gives (3, 4, 0),
            // whose GetLength2D is 5.
            i = end.x - start.x;
            j = end.y - start.y;
            k = end.z - start.z;
        }

        public bool IsZero()
        {
            // The comparison with 0 is exact, so a tiny nonzero vector still counts as nonzero;
            // GetAngle2Planes relies on this to refuse zero normals.
            return i == 0 && j == 0 && k == 0;
        }

        /// <summary>
        /// XY 平面内的长度
        /// </summary>
        public double GetLength2D()
        {
            // Ignores k, so (3, 4, 12) gives 5.
            return Math.Sqrt(i * i + j * j);
        }

        public GALVOZOVector Unit()
        {
            // Divides by the full 3-D length: (3, 4, 12) has length 13 and gives (3/13, 4/13,
            // 12/13). A zero vector gives NaN components, which is why GetAngle2Planes checks
            // IsZero first.
            double length = Math.Sqrt(i * i + j * j + k * k);
            return new GALVOZOVector(i / length, j / length, k / length);
        }
    }

    /// <summary>
    /// 平面: 平面上一点及法向量
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GALVOZOPlane
    {
        public QTINGPOINT point;
        public GALVOZOVector normal;

        public GALVOZOPlane(QTINGPOINT point, GALVOZOVector normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public QTINGPOINT GetPoint()
        {
            return point;
        }

        public GALVOZOVector GetVector()
        {
            return normal;
        }
    }

    public struct GALVOZOAngle
    {
        /// <summary>
        /// Filled by GetAngle2Planes in radians or degrees, depending on its isRadian flag.
        /// </summary>
        public double angle;
    }

    /// <summary>
    /// 包围盒
    /// </summary>
    public struct BOUNDINGBOX
    {
        public double Length;
        public double Width;
        public double Height;
        public QTINGPOINT CenterPoint;
        public double rad;
    }

    /// <summary>
    /// 坐标系, matrix 为行优先 4x4 变换矩阵
    /// </summary>
    public class QTINGCOORD
    {
        /// <summary>
        /// Element (row r, column c) sits at r * 4 + c, with the translation at 3, 7 and 11.
        /// GetInverseMatrix never reads the bottom row (12..15).
        /// </summary>
        public double[] matrix;

        /// <summary>
        /// 机器坐标系: 新的单位矩阵
        /// </summary>
        public static QTINGCOORD GetMCS()
        {
            QTINGCOORD coord = new QTINGCOORD();
            coord.matrix = new double[16];
            // Indices 0, 5, 10 and 15 form the diagonal; every other entry stays 0.
            coord.matrix[0] = coord.matrix[5] = coord.matrix[10] = coord.matrix[15] = 1;
            return coord;
        }

        /// <summary>
        /// 逆变换 (仿射矩阵: 3x3 部分求逆, 平移取反)
        /// </summary>
        public QTINGCOORD GetInverseMatrix()
        {
            double[] m = matrix;
            // Determinant of the upper-left 3x3 block, expanded along its first row.
            double det = m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
            double[] r = new double[9];
            // r is the adjugate divided by the determinant, stored row-major as 3x3. For the
            // example's matrix (p at 0 and 5, 1 at 10), det = p·p and r's diagonal is 1/p, 1/p, 1.
            r[0] = (m[5] * m[10] - m[6] * m[9]) / det;
            r[1] = (m[2] * m[9] - m[1] * m[10]) / det;
            r[2] = (m[1] * m[6] - m[2] * m[5]) / det;
            r[3] = (m[6] * m[8] - m[4] * m[10]) / det;
            r[4] = (m[0] * m[10] - m[2] * m[8]) / det;
            r[5] = (m[2] * m[4] - m[0] * m[6]) / det;
            r[6] = (m[4] * m[9] - m[5] * m[8]) / det;
            r[7] = (m[1] * m[8] - m[0] * m[9]) / det;
            r[8] = (m[0] * m[5] - m[1] * m[4]) / det;
            // Starting from the identity leaves the bottom row as 0 0 0 1.
            QTINGCOORD inverse = GetMCS();
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    inverse.matrix[row * 4 + col] = r[row * 3 + col];
                }
                // The new translation is −R⁻¹·t with t = (m[3], m[7], m[11]); an identity shifted
                // by m[3] = 5 gives −5 at index 3.
                inverse.matrix[row * 4 + 3] = -(r[row * 3] * m[3] + r[row * 3 + 1] * m[7] + r[row * 3 + 2] * m[11]);
            }
            return inverse;
        }
    }

    /// <summary>
    /// 栅格参数, 与 C 代码的结构一致
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GALVOZOGridMapParam
    {
        public int Row;
        public int Col;
        /// <summary>
        /// The marshaller copies Mat inline as 16 doubles, matching the 4x4 matrix.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public double[] Mat;
    }

    /// <summary>
    /// 栅格点云 (高度图): 单元 (列 j, 行 i, 值 v) 经 Mat 变换为物理点, 9999 或 NaN 为无效值
    /// </summary>
    public class GALVOZOGridMap
    {
        /// <summary>
        /// 不复制数组: 原地处理的 C 代码与调用者共用同一数据
        /// </summary>
        public GALVOZOGridMap(double[,] rawData, double[] mat)
        {
            RawData = rawData;
            // Row is the first array dimension (index i) and Col the second (index j); mat is kept
            // by reference as well.
            Param = new GALVOZOGridMapParam { Row = rawData.GetLength(0), Col = rawData.GetLength(1), Mat = mat };
        }

        public double[,] RawData { get; }

        public GALVOZOGridMapParam Param { get; }

        /// <summary>
        /// MinDepth and MaxDepth look only at valid cells and are NaN when no cell is valid.
        /// </summary>
        public double MinDepth { get { return GetDepth(Math.Min); } }

        public double MaxDepth { get { return GetDepth(Math.Max); } }

        internal static bool IsValidValue(double value)
        {
            // Anything below 9999 passes, including negative values, while 9999, larger values and
            // NaN do not.
            return !double.IsNaN(value) && value < 9999;
        }

        private double GetDepth(Func<double, double, double> select)
        {
            // NaN means no valid value has been seen yet; the first valid value seeds depth and
            // later ones go through select. Values {1, 9999, 3} give 1 for Math.Min and 3 for
            // Math.Max.
            double depth = double.NaN;
            foreach (double value in RawData)
            {
                if (IsValidValue(value))
                {
                    depth = double.IsNaN(depth) ? value : select(depth, value);
                }
            }
            return depth;
        }
    }

    public class GALVOZOGridMapList
    {
        public GALVOZOGridMapList(List<GALVOZOGridMap> gridMapList)
        {
            // Keeps the caller's list itself, so maps added later appear in every set built on it.
            GridMapList = gridMapList;
        }

        public List<GALVOZOGridMap> GridMapList { get; }
    }

    /// <summary>
    /// 点集: 无序点或栅格点云
    /// </summary>
    public class QTINGPOINTSET
    {
        public enum PointSetType
        {
            Points,
            GridMapList
        }

        /// <summary>
        /// Set directly for point sets; for map sets it is filled on the first read of Points.
        /// </summary>
        private QTINGPOINT[] points;

        public QTINGPOINTSET()
        {
            MyType = PointSetType.Points;
        }

        /// <summary>
        /// Points 返回的就是此数组, C 代码可原地改写
        /// </summary>
        public QTINGPOINTSET(QTINGPOINT[] points)
        {
            MyType = PointSetType.Points;
            this.points = points;
        }

        public QTINGPOINTSET(GALVOZOGridMapList mapList)
        {
            MyType = PointSetType.GridMapList;
            MapList = mapList;
        }

        public PointSetType MyType { get; }

        public GALVOZOGridMapList MapList { get; }

        public bool IsValid
        {
            get
            {
                // A map set is valid once its list holds a map, whatever that map's cells contain.
                // The parameterless constructor yields a point set with a null array, which is
                // invalid.
                if (MyType == PointSetType.GridMapList)
                {
                    return MapList != null && MapList.GridMapList.Count > 0;
                }
                return points != null && points.Length > 0;
            }
        }

        /// <summary>
        /// Goes through Points, so reading Length on a map set triggers the expansion.
        /// </summary>
        public int Length { get { return Points == null ? 0 : Points.Length; } }

        /// <summary>
        /// 栅格点云在首次读取时逐行展开为物理点 (无效单元 z = 9999), 之后保留该数组
        /// </summary>
        public QTINGPOINT[] Points
        {
            get
            {
                // Runs only while the cache is empty, so edits to RawData after the first read do
                // not show up in Points.
                if (points == null && MapList != null)
                {
                    List<QTINGPOINT> pointList = new List<QTINGPOINT>();
                    foreach (GALVOZOGridMap map in MapList.GridMapList)
                    {
                        double[] mat = map.Param.Mat;
                        for (int i = 0; i < map.Param.Row; i++)
                        {
                            for (int j = 0; j < map.Param.Col; j++)
                            {
                                double v = map.RawData[i, j];
                                bool isValid = GALVOZOGridMap.IsValidValue(v);
                                // An invalid cell is transformed as if its value were 0, so it
                                // still gets x and y from its position; its z then becomes 9999.
                                if (!isValid)
                                {
                                    v = 0;
                                }
                                // Row-major affine transform of (j, i, v, 1), with the column
                                // index as the first input; with the example matrix, row 7, column
                                // 5 at height 3 gives (5p, 7p, 3).
                                double x = j * mat[0] + i * mat[1] + v * mat[2] + mat[3];
                                double y = j * mat[4] + i * mat[5] + v * mat[6] + mat[7];
                                double z = j * mat[8] + i * mat[9] + v * mat[10] + mat[11];
                                pointList.Add(new QTINGPOINT(x, y, isValid ? z : 9999));
                            }
                        }
                    }
                    // Maps are expanded in list order, each row by row, so cell (i, j) of the
                    // first map lands at index i * Col + j.
                    points = pointList.ToArray();
                }
                return points;
            }
        }
    }
}
