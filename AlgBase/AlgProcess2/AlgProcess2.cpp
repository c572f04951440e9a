// GALVOZO.AlgProcess2: point-set filters called by PointCloudProc.
#include "Geom3D.h"
