using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine.Splines;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Samples the authored spline into plain points once, at load. After this the rules
    /// see only the sampled data and never the spline.
    /// </summary>
    public static class TrackLayoutSampler
    {
        public static TrackLayout Sample(Spline spline, float spacing, float width, int checkpointCount, int gridSlots, float shoulderWidth = 0f)
        {
            float length = spline.GetLength();
            // At least 16 samples even on a short spline or with a large spacing, so the
            // loop-based builders always have neighbours to work with.
            int count = math.max(16, (int)math.ceil(length / spacing));
            var points = new List<float3>(count);
            for (int i = 0; i < count; i++)
                points.Add(SplineUtility.EvaluatePosition(spline, i / (float)count));
            return new TrackLayout(points, width, checkpointCount, gridSlots, shoulderWidth, null);
        }
    }
}
