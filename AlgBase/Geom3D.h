// Types and helpers shared by GALVOZO.AlgProcess and GALVOZO.AlgProcess2; the layouts match the
// C# structs of GALVOZO.CSharp.DataStruct and GALVOZO.InterfaceStruct.
#pragma once
#include <cmath>

#define ALG_API extern "C"

enum Geom3D_Error
{
    GEOM3D_SOLVE_OK = 0,
    GEOM3D_ERROR_INPUT_PARAM = 1,
    GEOM3D_ERROR_NO_3D_POINTSET = 2,
    GEOM3D_ERROR_POINTS_NOT_ENOUGH = 3,
    GEOM3D_ERROR_VECTOR_ZERO = 4,
    GEOM3D_ERROR_POINTS_NULL = 5,
    GEOM3D_ERROR_CROP_RECT_OUT_RANGE = 6,
    GEOM3D_ERROR_ROI_POINT_NOT_ENOUGH = 7
};

enum MaxMin
{
    MAXMIN_MAX = 0,
    MAXMIN_MIN = 1
};

struct QTINGPOINT
{
    double x, y, z;
};

struct GALVOZOVector
{
    double i, j, k;
};

struct GALVOZOPlane
{
    QTINGPOINT point;
    GALVOZOVector normal;
};

// Row x Col cells; Mat (row-major 4x4) takes cell (column j, row i, value v) to a physical point.
struct GALVOZOGridMapParam
{
    int Row;
    int Col;
    double Mat[16];
};

const double INVALID_VALUE = 9999;

inline bool IsValid(double v)
{
    return !std::isnan(v) && v < INVALID_VALUE;
}

inline QTINGPOINT CellToPoint(const GALVOZOGridMapParam& param, int i, int j, double v)
{
    const double* m = param.Mat;
    return { j * m[0] + i * m[1] + v * m[2] + m[3], j * m[4] + i * m[5] + v * m[6] + m[7], j * m[8] + i * m[9] + v * m[10] + m[11] };
}

inline bool IsZero(GALVOZOVector v)
{
    return v.i == 0 && v.j == 0 && v.k == 0;
}

inline double Dot(QTINGPOINT p, GALVOZOVector v)
{
    return p.x * v.i + p.y * v.j + p.z * v.k;
}

inline double Distance(QTINGPOINT a, QTINGPOINT b)
{
    return std::sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

// Signed distance of p to the plane; 0 for a zero normal.
inline double PlaneDistance(QTINGPOINT p, GALVOZOPlane plane)
{
    GALVOZOVector n = plane.normal;
    if (IsZero(n))
    {
        return 0;
    }
    double length = std::sqrt(n.i * n.i + n.j * n.j + n.k * n.k);
    QTINGPOINT d = { p.x - plane.point.x, p.y - plane.point.y, p.z - plane.point.z };
    return Dot(d, n) / length;
}
