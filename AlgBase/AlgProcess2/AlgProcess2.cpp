// GALVOZO.AlgProcess2: point-set filters called by PointCloudProc.
#include "Geom3D.h"
#include <algorithm>
#include <random>
#include <vector>

// Mean of the k smallest distances; infinity when there are none.
static double MeanOfNearest(std::vector<double>& distances, int k)
{
    int n = std::min(k, (int)distances.size());
    if (n < 1)
    {
        return INFINITY;
    }
    std::nth_element(distances.begin(), distances.begin() + (n - 1), distances.end());
    double sum = 0;
    for (int m = 0; m < n; m++)
    {
        sum += distances[m];
    }
    return sum / n;
}

// The outlier limit: mean of the finite mean distances plus mult times their standard deviation.
static double OutlierLimit(const std::vector<double>& means, double mult)
{
    double n = 0, sum = 0, sum2 = 0;
    for (double d : means)
    {
        if (std::isfinite(d))
        {
            n++;
            sum += d;
            sum2 += d * d;
        }
    }
    double mean = n > 0 ? sum / n : 0;
    return mean + mult * std::sqrt(std::max(0.0, n > 0 ? sum2 / n - mean * mean : 0));
}

// Statistical outlier removal: points whose mean distance to their nearestN nearest neighbours
// exceeds the mean of those means plus stddevMult standard deviations are dropped.
ALG_API Geom3D_Error RemoveOutlier(const QTINGPOINT* pointsIn, int length, int nearestN, double stddevMult, QTINGPOINT* pointsOut, int* lengthO)
{
    if (pointsIn == nullptr || pointsOut == nullptr || lengthO == nullptr || nearestN < 1)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    std::vector<double> means(length);
    std::vector<double> distances;
    for (int a = 0; a < length; a++)
    {
        distances.clear();
        for (int b = 0; b < length; b++)
        {
            if (b != a)
            {
                distances.push_back(Distance(pointsIn[a], pointsIn[b]));
            }
        }
        means[a] = MeanOfNearest(distances, nearestN);
    }
    double limit = OutlierLimit(means, stddevMult);
    *lengthO = 0;
    for (int a = 0; a < length; a++)
    {
        if (means[a] <= limit)
        {
            pointsOut[(*lengthO)++] = pointsIn[a];
        }
    }
    return GEOM3D_SOLVE_OK;
}

// The same rule on the valid cells of a grid, neighbours searched among the valid cells within
// nearestN rows and columns; dropped cells become 9999 in pointsOut, lengthO = cells kept.
ALG_API Geom3D_Error RemoveOutlier2D(const double* pointsIn, int row, int col, const double* mat, int nearestN, double stddevMult,
                                     double* pointsOut, int* lengthO)
{
    if (pointsIn == nullptr || mat == nullptr || pointsOut == nullptr || lengthO == nullptr || nearestN < 1)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    GALVOZOGridMapParam param = { row, col, {} };
    std::copy(mat, mat + 16, param.Mat);
    std::vector<double> means(row * col, INFINITY);
    std::vector<double> distances;
    for (int i = 0; i < row; i++)
    {
        for (int j = 0; j < col; j++)
        {
            if (!IsValid(pointsIn[i * col + j]))
            {
                continue;
            }
            QTINGPOINT p = CellToPoint(param, i, j, pointsIn[i * col + j]);
            distances.clear();
            for (int r = std::max(0, i - nearestN); r <= std::min(row - 1, i + nearestN); r++)
            {
                for (int c = std::max(0, j - nearestN); c <= std::min(col - 1, j + nearestN); c++)
                {
                    if ((r != i || c != j) && IsValid(pointsIn[r * col + c]))
                    {
                        distances.push_back(Distance(p, CellToPoint(param, r, c, pointsIn[r * col + c])));
                    }
                }
            }
            means[i * col + j] = MeanOfNearest(distances, nearestN);
        }
    }
    double limit = OutlierLimit(means, stddevMult);
    *lengthO = 0;
    for (int k = 0; k < row * col; k++)
    {
        bool kept = IsValid(pointsIn[k]) && means[k] <= limit;
        pointsOut[k] = kept ? pointsIn[k] : INVALID_VALUE;
        *lengthO += kept;
    }
    return GEOM3D_SOLVE_OK;
}

// RANSAC 3D line: of the lines through sampled point pairs (fixed seed), the one with the most
// points within sigma; pointsOut = those inliers in their order.
ALG_API Geom3D_Error RansacFilterLinePoints(const QTINGPOINT* pointsIn, int length, double sigma, QTINGPOINT* pointsOut, int* lengthOut)
{
    if (pointsIn == nullptr || pointsOut == nullptr || lengthOut == nullptr)
    {
        return GEOM3D_ERROR_INPUT_PARAM;
    }
    *lengthOut = 0;
    if (length < 2)
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    auto inLine = [&](QTINGPOINT a, QTINGPOINT b, QTINGPOINT p)
    {
        GALVOZOVector d = { b.x - a.x, b.y - a.y, b.z - a.z };
        GALVOZOVector v = { p.x - a.x, p.y - a.y, p.z - a.z };
        GALVOZOVector cross = { d.j * v.k - d.k * v.j, d.k * v.i - d.i * v.k, d.i * v.j - d.j * v.i };
        double crossLength = std::sqrt(cross.i * cross.i + cross.j * cross.j + cross.k * cross.k);
        return crossLength <= sigma * std::sqrt(d.i * d.i + d.j * d.j + d.k * d.k);
    };
    std::mt19937 random(20240601);
    std::uniform_int_distribution<int> pick(0, length - 1);
    int bestCount = 0, bestA = 0, bestB = 0;
    for (int iteration = 0; iteration < 500; iteration++)
    {
        int a = pick(random), b = pick(random);
        if (Distance(pointsIn[a], pointsIn[b]) == 0)
        {
            continue;
        }
        int count = 0;
        for (int k = 0; k < length; k++)
        {
            count += inLine(pointsIn[a], pointsIn[b], pointsIn[k]);
        }
        if (count > bestCount)
        {
            bestCount = count;
            bestA = a;
            bestB = b;
        }
    }
    if (bestCount == 0)
    {
        return GEOM3D_ERROR_POINTS_NOT_ENOUGH;
    }
    for (int k = 0; k < length; k++)
    {
        if (inLine(pointsIn[bestA], pointsIn[bestB], pointsIn[k]))
        {
            pointsOut[(*lengthOut)++] = pointsIn[k];
        }
    }
    return GEOM3D_SOLVE_OK;
}
