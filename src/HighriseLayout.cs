using System;
using UnityEngine;

namespace MW2Highrise
{
    /// <summary>
    /// The authored layout read from highrise-layout.json beside the plugin. Field names are the
    /// JSON keys, and points are [x, y, z] arrays in world units.
    /// </summary>
    internal sealed class HighriseLayout
    {
        public float worldScale;
        public float[] sourcePivot, spawn, playableMin, playableMax;
        public float[][] teleporters, groundAnchors, captureViews, captureTargets;
        public HighriseLandmark[] landmarks;
        public float groundSpacing, airSpacing, groundLinkRange, groundMaxHeight, floorSlopeLimit;
        public bool allowDisconnectedGroundSections;
        public float[] sourceSunDirection, sourceSkyColor, sourceSunColor;
        public float sourceSkyIntensity, sourceAmbientIntensity, sunIntensity;

        /// <summary>
        /// Throws on a missing, short or non-finite point, so the world build can call it to
        /// validate a point before any use.
        /// </summary>
        internal static Vector3 V(float[] p)
        {
            if (p == null || p.Length < 3)
                throw new Exception("Highrise layout point needs x, y and z.");
            foreach (float value in p)
                if (float.IsNaN(value) || float.IsInfinity(value))
                    throw new Exception("Highrise layout point must be finite.");
            return new Vector3(p[0], p[1], p[2]);
        }
    }

    internal sealed class HighriseLandmark
    {
        public string name;
        public float[] p;
    }
}
