// GALVOZO.AlgProcess: grid (height map) and point measurements called by PointCloudProc.
// A grid is Row x Col double cells, row-major; a cell with no data holds 9999 (or NaN).
#include "Geom3D.h"

// Least-squares fit of z = a*x + b*y + c over the points forEach hands on; centre = their mean.
// False with fewer than 3 points or when they do not span a plane.
template <typename ForEach>
static bool FitZPlane(ForEach forEach, double& a, double& b, double& c, QTINGPOINT& centre)
{
    double n = 0, mx = 0, my = 0, mz = 0;
    forEach([&](double x, double y, double z) { n++; mx += x; my += y; mz += z; });
    if (n < 3)
    {
        return false;
    }
    mx /= n;
    my /= n;
    mz /= n;
    double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;
    forEach([&](double x, double y, double z)
    {
        x -= mx;
        y -= my;
        z -= mz;
        sxx += x * x;
        sxy += x * y;
        syy += y * y;
        sxz += x * z;
        syz += y * z;
    });
    double det = sxx * syy - sxy * sxy;
    if (det <= 1e-12 * sxx * syy)
    {
        return false;
    }
    a = (sxz * syy - syz * sxy) / det;
    b = (syz * sxx - sxz * sxy) / det;
    c = mz - a * mx - b * my;
    centre = { mx, my, mz };
    return true;
}

ALG_API Geom3D_Error FitPlane(const QTINGPOINT* points, int length, GALVOZOPlane* planeOut)
{
    if (points == nullptr || planeOut == nullptr || length < 3)
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    double a, b, c;
    QTINGPOINT centre;
    auto forEach = [&](auto f) { for (int k = 0; k < length; k++) f(points[k].x, points[k].y, points[k].z); };
    if (!FitZPlane(forEach, a, b, c, centre))
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    double norm = std::sqrt(a * a + b * b + 1);
    *planeOut = { centre, { -a / norm, -b / norm, 1 / norm } };
    return GEOM3D_SOLVE_OK;
}

ALG_API Geom3D_Error GetDistancePoints2Plane(const QTINGPOINT* points, int length, GALVOZOPlane plane, double* distanceOut)
{
    if (points == nullptr || distanceOut == nullptr || length < 1)
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    if (plane.normal.i == 0 && plane.normal.j == 0 && plane.normal.k == 0)
    {
        return GEOM3D_ERROR_VECTOR_ZERO;
    }
    for (int k = 0; k < length; k++)
    {
        distanceOut[k] = PlaneDistance(points[k], plane);
    }
    return GEOM3D_SOLVE_OK;
}

// Copies the rows x cols block whose top-left cell is (offsetY, offsetX); cells outside the grid
// become 9999. Returns the cells copied.
ALG_API int CropDepthDataByRectangle(const double* pData, GALVOZOGridMapParam param, int offsetX, int offsetY, int rows, int cols, double* pDataOut)
{
    if (pData == nullptr || pDataOut == nullptr || rows < 1 || cols < 1)
    {
        return -1;
    }
    int copied = 0;
    for (int i = 0; i < rows; i++)
    {
        for (int j = 0; j < cols; j++)
        {
            int r = offsetY + i, c = offsetX + j;
            bool inside = r >= 0 && r < param.Row && c >= 0 && c < param.Col;
            pDataOut[i * cols + j] = inside ? pData[r * param.Col + c] : INVALID_VALUE;
            copied += inside;
        }
    }
    return copied;
}
