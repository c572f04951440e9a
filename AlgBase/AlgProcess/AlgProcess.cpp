// GALVOZO.AlgProcess: grid (height map) and point measurements called by PointCloudProc.
// A grid is Row x Col double cells, row-major; a cell with no data holds 9999 (or NaN).
#include "Geom3D.h"
#include <algorithm>
#include <map>
#include <vector>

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

// The values of the valid cells strictly between low and high.
static std::vector<double> ValidValues(const double* pData, int n, double low, double high)
{
    std::vector<double> values;
    for (int k = 0; k < n; k++)
    {
        if (IsValid(pData[k]) && pData[k] > low && pData[k] < high)
        {
            values.push_back(pData[k]);
        }
    }
    return values;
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
    if (IsZero(plane.normal))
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

// min, max and sum of the valid cells; NO_3D_POINTSET when there are none.
ALG_API Geom3D_Error GetHeightSum(const double* pData, GALVOZOGridMapParam param, double* minHeight, double* maxHeight, double* sum)
{
    if (pData == nullptr || minHeight == nullptr || maxHeight == nullptr || sum == nullptr)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    int count = 0;
    double low = 0, high = 0, total = 0;
    for (int k = 0; k < param.Row * param.Col; k++)
    {
        double v = pData[k];
        if (!IsValid(v))
        {
            continue;
        }
        low = count == 0 ? v : std::min(low, v);
        high = count == 0 ? v : std::max(high, v);
        total += v;
        count++;
    }
    if (count == 0)
    {
        return GEOM3D_ERROR_NO_3D_POINTSET;
    }
    *minHeight = low;
    *maxHeight = high;
    *sum = total;
    return GEOM3D_SOLVE_OK;
}

ALG_API Geom3D_Error GetMinMax(const double* pData, GALVOZOGridMapParam param, double* minHeight, double* maxHeight)
{
    double sum;
    return GetHeightSum(pData, param, minHeight, maxHeight, &sum);
}

// out keeps the valid cells with minDist <= v <= maxDist, 9999 elsewhere; total = valid cells,
// limited = cells kept.
ALG_API Geom3D_Error GetPointsLimitWithPlaneCorrection(const double* pData, GALVOZOGridMapParam param, double minDist, double maxDist,
                                                       double* pDataLimited, int* totalValidCount, int* limitedLength)
{
    if (pData == nullptr || pDataLimited == nullptr || totalValidCount == nullptr || limitedLength == nullptr)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    *totalValidCount = 0;
    *limitedLength = 0;
    for (int k = 0; k < param.Row * param.Col; k++)
    {
        double v = pData[k];
        bool valid = IsValid(v);
        bool kept = valid && v >= minDist && v <= maxDist;
        pDataLimited[k] = kept ? v : INVALID_VALUE;
        *totalValidCount += valid;
        *limitedLength += kept;
    }
    return GEOM3D_SOLVE_OK;
}

// Height step of cell k along one axis, from its valid neighbours before (k - stride) and after
// (k + stride): the central difference, or the one-sided step when only one neighbour is valid.
static double Slope(const std::vector<double>& data, int k, bool hasBefore, bool hasAfter, int stride)
{
    bool before = hasBefore && IsValid(data[k - stride]);
    bool after = hasAfter && IsValid(data[k + stride]);
    if (before && after)
    {
        return (data[k + stride] - data[k - stride]) / 2;
    }
    if (after)
    {
        return data[k + stride] - data[k];
    }
    if (before)
    {
        return data[k] - data[k - stride];
    }
    return 0;
}

// Cells whose normal leans more than angle degrees from vertical become 9999; cells are one unit
// apart. dataIn and dataOut may be the same buffer. Returns the cells kept.
ALG_API int NormalFilterDouble(const double* dataIn, int rows, int cols, double angle, double* dataOut)
{
    if (dataIn == nullptr || dataOut == nullptr || rows < 1 || cols < 1)
    {
        return -1;
    }
    std::vector<double> data(dataIn, dataIn + rows * cols);
    double maxSlope = std::tan(angle * M_PI / 180);
    int kept = 0;
    for (int i = 0; i < rows; i++)
    {
        for (int j = 0; j < cols; j++)
        {
            int k = i * cols + j;
            if (!IsValid(data[k]))
            {
                dataOut[k] = INVALID_VALUE;
                continue;
            }
            double gx = Slope(data, k, j > 0, j < cols - 1, 1);
            double gy = Slope(data, k, i > 0, i < rows - 1, cols);
            bool steep = std::sqrt(gx * gx + gy * gy) > maxSlope;
            dataOut[k] = steep ? INVALID_VALUE : data[k];
            kept += !steep;
        }
    }
    return kept;
}

// In place: cells further than 3 standard deviations from the mean of the valid cells become
// 9999. Returns the cells removed.
ALG_API int StaticSticFilterDouble(double* pData, int rows, int cols)
{
    if (pData == nullptr || rows < 1 || cols < 1)
    {
        return -1;
    }
    double n = 0, sum = 0, sum2 = 0;
    for (int k = 0; k < rows * cols; k++)
    {
        if (IsValid(pData[k]))
        {
            n++;
            sum += pData[k];
            sum2 += pData[k] * pData[k];
        }
    }
    if (n == 0)
    {
        return 0;
    }
    double mean = sum / n;
    double sigma = std::sqrt(std::max(0.0, sum2 / n - mean * mean));
    int removed = 0;
    for (int k = 0; k < rows * cols; k++)
    {
        if (IsValid(pData[k]) && std::fabs(pData[k] - mean) > 3 * sigma)
        {
            pData[k] = INVALID_VALUE;
            removed++;
        }
    }
    return removed;
}

// Fits v = a*j + b*i + c through the valid cells and replaces each by its residual;
// minDepth/maxDepth = smallest/largest residual, maxDepthDiff = their difference.
ALG_API Geom3D_Error GetCropPointsWithPlaneCorrection(double* pData, GALVOZOGridMapParam param, double* minDepth, double* maxDepth, double* maxDepthDiff)
{
    if (pData == nullptr || minDepth == nullptr || maxDepth == nullptr || maxDepthDiff == nullptr)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    auto forEach = [&](auto f)
    {
        for (int i = 0; i < param.Row; i++)
            for (int j = 0; j < param.Col; j++)
                if (IsValid(pData[i * param.Col + j])) f(j, i, pData[i * param.Col + j]);
    };
    double a, b, c;
    QTINGPOINT centre;
    if (!FitZPlane(forEach, a, b, c, centre))
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    double low = INFINITY, high = -INFINITY;
    for (int i = 0; i < param.Row; i++)
    {
        for (int j = 0; j < param.Col; j++)
        {
            double& v = pData[i * param.Col + j];
            if (IsValid(v))
            {
                v -= a * j + b * i + c;
                low = std::min(low, v);
                high = std::max(high, v);
            }
        }
    }
    *minDepth = low;
    *maxDepth = high;
    *maxDepthDiff = high - low;
    return GEOM3D_SOLVE_OK;
}

// Index of the pr percentile (percent, nearest rank) in n sorted values.
static int PercentileIndex(double pr, int n)
{
    return std::min(n, std::max(1, (int)std::ceil(pr / 100 * n))) - 1;
}

// Over the valid cells below heightThreshold: min and max are the values at the prLow and prHigh
// percentiles (nearest rank), aver the mean of the values between them, minPoint/maxPoint the
// physical points of the first cells holding min and max.
ALG_API Geom3D_Error GetMinMaxWithPoint(const double* pData, GALVOZOGridMapParam param, double* minHeight, double* maxHeight, double* averHeight,
                                        double prLow, double prHigh, QTINGPOINT* minPoint, QTINGPOINT* maxPoint, double heightThreshold)
{
    if (pData == nullptr || minHeight == nullptr || maxHeight == nullptr || averHeight == nullptr || minPoint == nullptr || maxPoint == nullptr
        || prLow < 0 || prHigh > 100 || prLow > prHigh)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    std::vector<double> values = ValidValues(pData, param.Row * param.Col, -INFINITY, heightThreshold);
    if (values.empty())
    {
        return GEOM3D_ERROR_NO_3D_POINTSET;
    }
    std::sort(values.begin(), values.end());
    int n = (int)values.size();
    int low = PercentileIndex(prLow, n), high = PercentileIndex(prHigh, n);
    double sum = 0;
    for (int k = low; k <= high; k++)
    {
        sum += values[k];
    }
    *minHeight = values[low];
    *maxHeight = values[high];
    *averHeight = sum / (high - low + 1);
    bool minFound = false, maxFound = false;
    for (int i = 0; i < param.Row; i++)
    {
        for (int j = 0; j < param.Col; j++)
        {
            double v = pData[i * param.Col + j];
            if (!minFound && v == *minHeight)
            {
                *minPoint = CellToPoint(param, i, j, v);
                minFound = true;
            }
            if (!maxFound && v == *maxHeight)
            {
                *maxPoint = CellToPoint(param, i, j, v);
                maxFound = true;
            }
        }
    }
    return GEOM3D_SOLVE_OK;
}

// In place: each point's z becomes its signed distance to the plane.
ALG_API Geom3D_Error GetCorrectPointsWithPlane3(QTINGPOINT* pointsIn, int length, GALVOZOPlane plane)
{
    if (pointsIn == nullptr || length < 1)
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    for (int k = 0; k < length; k++)
    {
        pointsIn[k].z = PlaneDistance(pointsIn[k], plane);
    }
    return GEOM3D_SOLVE_OK;
}

// Orders the points by their projection on vector (largest first for Max, smallest first for
// Min), skips removeCount and gives the mean of the next avgCount.
ALG_API Geom3D_Error GetExtremePointFromPoints(const QTINGPOINT* pointsIn, int length, GALVOZOVector vector, MaxMin maxMin,
                                               int removeCount, int avgCount, QTINGPOINT* pointO)
{
    if (pointsIn == nullptr || pointO == nullptr || removeCount < 0)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    if (IsZero(vector))
    {
        return GEOM3D_ERROR_VECTOR_ZERO;
    }
    if (avgCount < 1 || removeCount + avgCount > length)
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    double sign = maxMin == MAXMIN_MAX ? -1 : 1;
    std::vector<QTINGPOINT> points(pointsIn, pointsIn + length);
    std::stable_sort(points.begin(), points.end(),
                     [&](QTINGPOINT a, QTINGPOINT b) { return sign * Dot(a, vector) < sign * Dot(b, vector); });
    QTINGPOINT sum = { 0, 0, 0 };
    for (int k = removeCount; k < removeCount + avgCount; k++)
    {
        sum = { sum.x + points[k].x, sum.y + points[k].y, sum.z + points[k].z };
    }
    *pointO = { sum.x / avgCount, sum.y / avgCount, sum.z / avgCount };
    return GEOM3D_SOLVE_OK;
}

// Slices of width sliceWidth along vectSlice, from startP's projection to endP's; from each slice
// that holds points, the point with the largest (Max) or smallest (Min) projection on vectExtreme,
// in slice order.
ALG_API Geom3D_Error PointCloudExtremePoints(const QTINGPOINT* pointsIn, int lengthI, QTINGPOINT startP, QTINGPOINT endP,
                                             GALVOZOVector vectSlice, GALVOZOVector vectExtreme, MaxMin maxMin, double sliceWidth,
                                             QTINGPOINT* pointsO, int* lengthO)
{
    if (pointsIn == nullptr || pointsO == nullptr || lengthO == nullptr || sliceWidth <= 0)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    if (IsZero(vectSlice) || IsZero(vectExtreme))
    {
        return GEOM3D_ERROR_VECTOR_ZERO;
    }
    double length = std::sqrt(vectSlice.i * vectSlice.i + vectSlice.j * vectSlice.j + vectSlice.k * vectSlice.k);
    double start = Dot(startP, vectSlice) / length;
    double total = Dot(endP, vectSlice) / length - start;
    double direction = total < 0 ? -1 : 1;
    int sliceCount = std::max(1, (int)std::ceil(direction * total / sliceWidth));
    std::vector<int> best(sliceCount, -1);
    double sign = maxMin == MAXMIN_MAX ? 1 : -1;
    for (int k = 0; k < lengthI; k++)
    {
        double t = direction * (Dot(pointsIn[k], vectSlice) / length - start);
        if (t < 0 || t > direction * total)
        {
            continue;
        }
        int slice = std::min(sliceCount - 1, (int)(t / sliceWidth));
        if (best[slice] < 0 || sign * Dot(pointsIn[k], vectExtreme) > sign * Dot(pointsIn[best[slice]], vectExtreme))
        {
            best[slice] = k;
        }
    }
    *lengthO = 0;
    for (int slice = 0; slice < sliceCount; slice++)
    {
        if (best[slice] >= 0)
        {
            pointsO[(*lengthO)++] = pointsIn[best[slice]];
        }
    }
    return GEOM3D_SOLVE_OK;
}

// In place: cells above heightThreshold become 9999. Returns the cells kept.
ALG_API int filter_by_height(double* pData, int rows, int cols, double heightThreshold)
{
    if (pData == nullptr || rows < 1 || cols < 1)
    {
        return -1;
    }
    int kept = 0;
    for (int k = 0; k < rows * cols; k++)
    {
        if (IsValid(pData[k]) && pData[k] > heightThreshold)
        {
            pData[k] = INVALID_VALUE;
        }
        kept += IsValid(pData[k]);
    }
    return kept;
}

// dataOut keeps the valid cells whose physical point lies within distThreshold of the plane,
// 9999 elsewhere. Returns validCount, the cells kept.
ALG_API int filter_points_by_plane_gpu(const double* dataIn, GALVOZOGridMapParam param, GALVOZOPlane plane, double distThreshold,
                                       double* dataOut, int* validCount)
{
    if (dataIn == nullptr || dataOut == nullptr || validCount == nullptr)
    {
        return -1;
    }
    *validCount = 0;
    for (int i = 0; i < param.Row; i++)
    {
        for (int j = 0; j < param.Col; j++)
        {
            double v = dataIn[i * param.Col + j];
            bool kept = IsValid(v) && std::fabs(PlaneDistance(CellToPoint(param, i, j, v), plane)) <= distThreshold;
            dataOut[i * param.Col + j] = kept ? v : INVALID_VALUE;
            *validCount += kept;
        }
    }
    return *validCount;
}

// Levels the grid in place: each valid cell's physical z becomes its signed distance to the plane,
// written back as a cell value through the z row of Mat.
ALG_API Geom3D_Error GetCorrectPointsWithPlane2(double* pData, GALVOZOGridMapParam param, GALVOZOPlane plane)
{
    const double* m = param.Mat;
    if (pData == nullptr || m[10] == 0)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    for (int i = 0; i < param.Row; i++)
    {
        for (int j = 0; j < param.Col; j++)
        {
            double& v = pData[i * param.Col + j];
            if (IsValid(v))
            {
                double z = PlaneDistance(CellToPoint(param, i, j, v), plane);
                v = (z - j * m[8] - i * m[9] - m[11]) / m[10];
            }
        }
    }
    return GEOM3D_SOLVE_OK;
}

// The board: valid cells within halfRange of (median of the valid cells + zval); their physical
// points go to pointOut. With isShowBoard each board cell (i, j) paints pixel (i, j) of the RGB
// image (row stride parentCols) green.
ALG_API Geom3D_Error GetBoardPoints(const double* pData, GALVOZOGridMapParam param, int parentCols, int isShowBoard, unsigned char* imgPtr,
                                    double zval, double halfRange, QTINGPOINT* pointOut, int* countOut)
{
    if (pData == nullptr || pointOut == nullptr || countOut == nullptr || (isShowBoard && imgPtr == nullptr))
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    std::vector<double> values = ValidValues(pData, param.Row * param.Col, -INFINITY, INFINITY);
    if (values.empty())
    {
        return GEOM3D_ERROR_NO_3D_POINTSET;
    }
    std::nth_element(values.begin(), values.begin() + values.size() / 2, values.end());
    double centre = values[values.size() / 2] + zval;
    *countOut = 0;
    for (int i = 0; i < param.Row; i++)
    {
        for (int j = 0; j < param.Col; j++)
        {
            double v = pData[i * param.Col + j];
            if (!IsValid(v) || std::fabs(v - centre) > halfRange)
            {
                continue;
            }
            pointOut[(*countOut)++] = CellToPoint(param, i, j, v);
            if (isShowBoard)
            {
                unsigned char* pixel = imgPtr + 3 * ((long)i * parentCols + j);
                pixel[0] = 0;
                pixel[1] = 255;
                pixel[2] = 0;
            }
        }
    }
    return GEOM3D_SOLVE_OK;
}

// Even-odd test of point (x, y) against the polygon of count vertices.
static bool InsidePolygon(const QTINGPOINT* vertices, int count, double x, double y)
{
    bool inside = false;
    for (int a = 0, b = count - 1; a < count; b = a++)
    {
        if ((vertices[a].y > y) != (vertices[b].y > y)
            && x < (vertices[b].x - vertices[a].x) * (y - vertices[a].y) / (vertices[b].y - vertices[a].y) + vertices[a].x)
        {
            inside = !inside;
        }
    }
    return inside;
}

// Builds the grid GetCorrectPlane works on from a float height map (row stride parentCols): cell
// (r, c) samples source row (pcRows-1-r)*s, column c*s (s = 1 at full size, else 2), stored flipped.
// contructMode 1 averages the valid samples of the s x s block; its rows stop at the last sampled
// row, since the source row count is not passed. A source value that is NaN, 9999 or >= zLimit has
// no data, else the cell is value * zFactor. Edge cells (a step above threshold to a valid
// 4-neighbour) and cells outside the prLow..prHigh percentiles then lose their data. boardDataOut
// is rawData inside the polygon of the vertices (source pixels), 9999 outside. angle is unused.
ALG_API int GetPointsFromHeightMap(const float* heightMap, const QTINGPOINT* vertexPointList, int vertexCount, double angle, double threshold,
                                   double prLow, double prHigh, int pcRows, int pcCols, int parentCols, int contructMode, double zLimit,
                                   double* rawData, double zFactor, int* validCount, double* boardDataOut)
{
    if (heightMap == nullptr || vertexPointList == nullptr || rawData == nullptr || validCount == nullptr || boardDataOut == nullptr
        || vertexCount < 3 || pcRows < 1 || pcCols < 1 || parentCols < pcCols)
    {
        return -1;
    }
    int s = pcCols == parentCols ? 1 : 2;
    int n = pcRows * pcCols;
    std::vector<double> cells(n);
    for (int r = 0; r < pcRows; r++)
    {
        for (int c = 0; c < pcCols; c++)
        {
            int sourceRow = (pcRows - 1 - r) * s;
            int blockRows = contructMode == 1 && r > 0 ? s : 1;
            int blockCols = contructMode == 1 ? std::min(s, parentCols - c * s) : 1;
            double sum = 0;
            int count = 0;
            for (int dr = 0; dr < blockRows; dr++)
            {
                for (int dc = 0; dc < blockCols; dc++)
                {
                    double v = heightMap[(long)(sourceRow + dr) * parentCols + c * s + dc];
                    if (IsValid(v) && v < zLimit)
                    {
                        sum += v;
                        count++;
                    }
                }
            }
            cells[r * pcCols + c] = count > 0 ? sum / count * zFactor : INVALID_VALUE;
        }
    }
    for (int r = 0; r < pcRows; r++)
    {
        for (int c = 0; c < pcCols; c++)
        {
            double v = cells[r * pcCols + c];
            bool edge = false;
            int neighbours[4][2] = { { r - 1, c }, { r + 1, c }, { r, c - 1 }, { r, c + 1 } };
            for (auto& nb : neighbours)
            {
                if (nb[0] >= 0 && nb[0] < pcRows && nb[1] >= 0 && nb[1] < pcCols)
                {
                    double w = cells[nb[0] * pcCols + nb[1]];
                    edge = edge || (IsValid(v) && IsValid(w) && std::fabs(v - w) > threshold);
                }
            }
            rawData[r * pcCols + c] = edge ? INVALID_VALUE : v;
        }
    }
    std::vector<double> values = ValidValues(rawData, n, -INFINITY, INFINITY);
    std::sort(values.begin(), values.end());
    *validCount = 0;
    for (int k = 0; k < n; k++)
    {
        if (IsValid(rawData[k]) && (rawData[k] < values[PercentileIndex(prLow, (int)values.size())]
                                    || rawData[k] > values[PercentileIndex(prHigh, (int)values.size())]))
        {
            rawData[k] = INVALID_VALUE;
        }
        *validCount += IsValid(rawData[k]);
    }
    std::vector<QTINGPOINT> polygon(vertexCount);
    for (int k = 0; k < vertexCount; k++)
    {
        polygon[k] = { vertexPointList[k].x / s, pcRows - 1 - vertexPointList[k].y / s, 0 };
    }
    for (int r = 0; r < pcRows; r++)
    {
        for (int c = 0; c < pcCols; c++)
        {
            boardDataOut[r * pcCols + c] = InsidePolygon(polygon.data(), vertexCount, c, r) ? rawData[r * pcCols + c] : INVALID_VALUE;
        }
    }
    return *validCount;
}

// Pastes every src cell that holds a height (not 0, 9999 or NaN) into dest at
// (startRow + r, startCol + c), plus diff, inside dest only.
ALG_API int MergeROI(const float* imgSrc, unsigned int startRow, unsigned int startCol, unsigned int srcRows, unsigned int srcCols, float diff,
                     float* imgDest, unsigned int destRows, unsigned int destCols)
{
    if (imgSrc == nullptr || imgDest == nullptr)
    {
        return -1;
    }
    for (unsigned int r = 0; r < srcRows && startRow + r < destRows; r++)
    {
        for (unsigned int c = 0; c < srcCols && startCol + c < destCols; c++)
        {
            float v = imgSrc[(long)r * srcCols + c];
            if (v != 0 && IsValid(v))
            {
                imgDest[(long)(startRow + r) * destCols + startCol + c] = v + diff;
            }
        }
    }
    return 0;
}

// Over the valid cells above baseHeight, histogram bins of width step; heightOut = mean of the
// values within window bins of the fullest bin.
ALG_API Geom3D_Error GetStatisticPoint(const double* pData, GALVOZOGridMapParam param, double baseHeight, int window, double step, double* heightOut)
{
    if (pData == nullptr || heightOut == nullptr || step <= 0)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    std::vector<double> values = ValidValues(pData, param.Row * param.Col, baseHeight, INFINITY);
    if (values.empty())
    {
        return GEOM3D_ERROR_NO_3D_POINTSET;
    }
    auto bin = [step](double v) { return (long)std::floor(v / step); };
    std::map<long, int> counts;
    for (double v : values)
    {
        counts[bin(v)]++;
    }
    long peakBin = std::max_element(counts.begin(), counts.end(), [](auto& a, auto& b) { return a.second < b.second; })->first;
    double sum = 0;
    int count = 0;
    for (double v : values)
    {
        if (std::labs(bin(v) - peakBin) <= window)
        {
            sum += v;
            count++;
        }
    }
    *heightOut = sum / count;
    return GEOM3D_SOLVE_OK;
}

// mask (imgRows x imgCols bytes) = 255 where the grid's cell is valid and above threshold. The grid
// covers the image from (offsetX, offsetY), one cell per pixel (2 x 2 pixels when down-sampled),
// rows flipped. A morphological opening with a kernelSize square then removes specks. With
// isSaveImg the region's border pixels are painted red in img (RGB).
ALG_API Geom3D_Error ExtractCellRegion(const double* pData, unsigned char* img, int imgRows, int imgCols, int offsetX, int offsetY,
                                       int isDownSample, double threshold, int kernelSize, GALVOZOGridMapParam param, int isSaveImg,
                                       unsigned char* mask)
{
    if (pData == nullptr || mask == nullptr || imgRows < 1 || imgCols < 1 || kernelSize < 1 || (isSaveImg && img == nullptr))
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    int f = isDownSample ? 2 : 1;
    std::vector<unsigned char> region(imgRows * imgCols, 0);
    for (int y = 0; y < imgRows; y++)
    {
        for (int x = 0; x < imgCols; x++)
        {
            if (y < offsetY || x < offsetX)
            {
                continue;
            }
            int r = param.Row - 1 - (y - offsetY) / f, c = (x - offsetX) / f;
            if (r >= 0 && c < param.Col && IsValid(pData[r * param.Col + c]) && pData[r * param.Col + c] > threshold)
            {
                region[y * imgCols + x] = 255;
            }
        }
    }
    // Erosion over the window [-a, kernelSize-1-a] (pixels outside the image do not erode), then
    // dilation over its mirror, so that a region at least kernelSize wide keeps its shape.
    int a = kernelSize / 2;
    auto morph = [&](const std::vector<unsigned char>& in, int from, int to, bool erode)
    {
        std::vector<unsigned char> out(in.size());
        for (int y = 0; y < imgRows; y++)
        {
            for (int x = 0; x < imgCols; x++)
            {
                bool hit = erode;
                for (int dy = from; dy <= to; dy++)
                {
                    for (int dx = from; dx <= to; dx++)
                    {
                        int yy = y + dy, xx = x + dx;
                        if (yy >= 0 && yy < imgRows && xx >= 0 && xx < imgCols)
                        {
                            hit = erode ? hit && in[yy * imgCols + xx] : hit || in[yy * imgCols + xx];
                        }
                    }
                }
                out[y * imgCols + x] = hit ? 255 : 0;
            }
        }
        return out;
    };
    region = morph(morph(region, -a, kernelSize - 1 - a, true), a + 1 - kernelSize, a, false);
    for (int y = 0; y < imgRows; y++)
    {
        for (int x = 0; x < imgCols; x++)
        {
            mask[y * imgCols + x] = region[y * imgCols + x];
            bool border = region[y * imgCols + x] && (y == 0 || x == 0 || y == imgRows - 1 || x == imgCols - 1 || !region[(y - 1) * imgCols + x]
                                                       || !region[(y + 1) * imgCols + x] || !region[y * imgCols + x - 1] || !region[y * imgCols + x + 1]);
            if (isSaveImg && border)
            {
                unsigned char* pixel = img + 3 * ((long)y * imgCols + x);
                pixel[0] = 255;
                pixel[1] = 0;
                pixel[2] = 0;
            }
        }
    }
    return GEOM3D_SOLVE_OK;
}

// ROI k is centred on grid cell (column refPointList[k].x, row refPointList[k].y), spans
// +-roiWidthList[k] columns and +-roiHeightList[k] rows, clipped to the grid; its cells go row by
// row into roiDataOut from offset roiPieceLength[0] + ... + roiPieceLength[k-1]. Its clipped size,
// top-left cell and cell count (0 outside the grid) are written out, and pointsOut[k] is the
// physical point of its centre cell (value 0 when that cell has no data).
ALG_API Geom3D_Error GetFlatnessPoints(const double* pData, GALVOZOGridMapParam param, const QTINGPOINT* refPointList, int refPointNum,
                                       const int* roiWidthList, const int* roiHeightList, double* roiDataOut, const int* roiPieceLength,
                                       int* roiPieceLengthOut, int* roiRowOut, int* roiColOut, int* startRowOut, int* startColOut,
                                       QTINGPOINT* pointsOut)
{
    if (pData == nullptr || refPointList == nullptr || roiWidthList == nullptr || roiHeightList == nullptr || roiDataOut == nullptr
        || roiPieceLength == nullptr || roiPieceLengthOut == nullptr || roiRowOut == nullptr || roiColOut == nullptr
        || startRowOut == nullptr || startColOut == nullptr || pointsOut == nullptr || refPointNum < 1)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    long offset = 0;
    for (int k = 0; k < refPointNum; k++)
    {
        int col = (int)std::lround(refPointList[k].x), row = (int)std::lround(refPointList[k].y);
        int top = std::max(0, row - roiHeightList[k]), bottom = std::min(param.Row - 1, row + roiHeightList[k]);
        int left = std::max(0, col - roiWidthList[k]), right = std::min(param.Col - 1, col + roiWidthList[k]);
        int rows = std::max(0, bottom - top + 1), cols = std::max(0, right - left + 1);
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                roiDataOut[offset + i * cols + j] = pData[(top + i) * param.Col + left + j];
            }
        }
        roiRowOut[k] = rows;
        roiColOut[k] = cols;
        startRowOut[k] = top;
        startColOut[k] = left;
        roiPieceLengthOut[k] = rows * cols;
        bool inside = row >= 0 && row < param.Row && col >= 0 && col < param.Col;
        double v = inside && IsValid(pData[row * param.Col + col]) ? pData[row * param.Col + col] : 0;
        pointsOut[k] = CellToPoint(param, row, col, v);
        offset += roiPieceLength[k];
    }
    return GEOM3D_SOLVE_OK;
}
