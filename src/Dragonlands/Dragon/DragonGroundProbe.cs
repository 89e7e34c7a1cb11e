using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Estimate of the surface under the dragon, taken as the median of a ring of
    /// downward rays around the body, so a single outlier ray cannot move the reading.
    /// For a swim-capable character the water surface counts when it is higher.
    /// </summary>
    internal sealed class DragonGroundProbe
    {
        /// <summary>
        /// Ring radius in world units, for the samples ahead of, behind and beside the point.
        /// </summary>
        private const float GroundProbeRadius = 2.5f;

        private readonly Transform _transform;
        private readonly Character _character;
        // Landing surface, cached per physics step; the -1 start forces the first computation.
        private float _surfaceY;
        private bool _surfaceWater;
        private float _surfaceTime = -1f;
        private Vector3 _groundNormal = Vector3.up;

        internal DragonGroundProbe(Transform transform, Character character)
        {
            _transform = transform;
            _character = character;
        }

        /// <summary>Ground normal under the body, from the same ray ring that yields the altitude.</summary>
        internal Vector3 GroundNormal => _groundNormal;

        internal float GetAltitude()
        {
            float surface = GetLandingSurface(out _);
            // float.MinValue marks "no surface found", and 1000 is reported as the altitude then.
            return surface == float.MinValue ? 1000f : _transform.position.y - surface;
        }

        /// <summary>Height of the dragon above the landing surface under an arbitrary world point.</summary>
        internal float AltitudeAt(Vector3 point)
        {
            // Uses the dragon's own height over the surface under another point. The normal from
            // that sample is discarded.
            float surface = LandingSurfaceAt(point, out _, out _);
            return surface == float.MinValue ? 1000f : _transform.position.y - surface;
        }

        /// <summary>Height of the surface a landing would meet right now: the ground
        /// median or, on a swim-capable character, the water surface, whichever is
        /// higher. Also caches the sampled ground normal.</summary>
        internal float GetLandingSurface(out bool water)
        {
            // Every call within one physics step shares one sample. Calls between fixed steps
            // reuse the last result.
            if (_surfaceTime != Time.fixedTime)
            {
                _surfaceY = LandingSurfaceAt(_transform.position, out _surfaceWater, out _groundNormal);
                _surfaceTime = Time.fixedTime;
            }
            water = _surfaceWater;
            return _surfaceY;
        }

        private float LandingSurfaceAt(Vector3 point, out bool water, out Vector3 normal)
        {
            water = false;
            float ground = SampleGroundMedian(point, out normal);
            // Without swimming or a zone system, only the ground counts and water stays false.
            if (_character == null || !_character.m_canSwim || ZoneSystem.instance == null)
                return ground;

            // Registered liquid level for this column, falling back to the zone-wide level.
            float level = ZoneSystem.instance.m_waterLevel;
            float liquid = Floating.GetLiquidLevel(new Vector3(point.x, level, point.z), 1f, LiquidType.Water);
            // Readings at or below -1000 are treated as no registered liquid for this column.
            if (liquid > -1000f)
                level = liquid;
            // For example, a level of 30 with swimDepth 2 gives a surface of 28.
            float waterSurface = level - _character.m_swimDepth;
            if (waterSurface <= ground)
                return ground;

            water = true;
            return waterSurface;
        }

        /// <summary>
        /// One buffer shared by every instance. It holds at most the five ring samples.
        /// </summary>
        private static readonly float[] s_groundSamples = new float[5];

        private float SampleGroundMedian(Vector3 point, out Vector3 normal)
        {
            normal = Vector3.up;
            Vector3 fwd = _transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            // The horizontal perpendicular to fwd, used for the side samples.
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            // Rays start 1.5 above the dragon's own height, not the queried point's, and reach 500
            // down.
            float raisedY = _transform.position.y + 1.5f;

            int count = 0;
            for (int k = 0; k < 5; k++)
            {
                Vector3 offset = k == 0 ? Vector3.zero
                    : k == 1 ? fwd * GroundProbeRadius
                    : k == 2 ? -fwd * GroundProbeRadius
                    : k == 3 ? right * GroundProbeRadius
                    : -right * GroundProbeRadius;
                Vector3 origin = new Vector3(point.x + offset.x, raisedY, point.z + offset.z);
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 500f,
                    BaseAI.m_solidRayMask, QueryTriggerInteraction.Ignore))
                {
                    s_groundSamples[count++] = hit.point.y;
                    // Only the centre ray sets the normal. If it misses, the normal stays up.
                    if (k == 0)
                        normal = hit.normal;
                }
            }

            // With every ray missed, the zone ground height is used, or the MinValue marker when
            // there is no zone system.
            if (count == 0)
            {
                return ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(new Vector3(point.x, float.MinValue, point.z))
                    : float.MinValue;
            }

            System.Array.Sort(s_groundSamples, 0, count);
            // For example, five hits take sorted index 2, and four hits average indices 1 and 2.
            return count % 2 == 1
                ? s_groundSamples[count / 2]
                : 0.5f * (s_groundSamples[count / 2 - 1] + s_groundSamples[count / 2]);
        }
    }
}
