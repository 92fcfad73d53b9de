/*
 * Builds a UI fog disc as a polar mesh of rings and spokes, with per-vertex alpha taken from
 * drifting Perlin noise. Create places and configures the component; each Advance stores a new
 * time and marks the vertices dirty, so OnPopulateMesh later rebuilds the mesh using that time for
 * noise drift and a slow pulse.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension
{
    // Vertex-shaded fog disc. Density comes from two drifting noise samples and
    // fades toward the rim, where the outermost ring is fully transparent.
    internal sealed class AscensionFog : MaskableGraphic
    {
        private float _time;
        private Vector2 _center;
        private float _radius;
        private Color _tint;
        private float _seed;

        private const int Rings = 12;
        private const int Spokes = 48;
        private const float Strength = 0.13f;
        /// <summary>
        /// Equals 1/260, so one noise unit spans 260 local units.
        /// </summary>
        private const float Scale = 0.0038461538f;

        internal static AscensionFog Create(Transform parent, Vector2 center, float radius, Color tint, float seed)
        {
            GameObject go = AscensionKit.Rect(parent, "Fog", new Vector2(radius * 2f, radius * 2f), center).gameObject;
            AscensionFog fog = go.AddComponent<AscensionFog>();
            fog._center = center;
            fog._radius = radius;
            fog._tint = tint;
            fog._seed = seed;
            // Keeps the fog from catching pointer events meant for controls beneath it.
            fog.raycastTarget = false;
            return fog;
        }

        internal void Advance(float time)
        {
            _time = time;
            SetVerticesDirty();  // the mesh depends on time — rebuild it
        }

        private static float Noise(float x, float y)
        {
            // Three octaves at doubling frequency with weights summing to 1, so the result stays
            // near each sample's 0 to 1 range; the offsets stop the octaves lining up.
            return 0.57f * Mathf.PerlinNoise(x, y)
                 + 0.28f * Mathf.PerlinNoise(2f * x + 5.2f, 2f * y + 1.3f)
                 + 0.15f * Mathf.PerlinNoise(4f * x + 9.7f, 4f * y + 3.1f);
        }

        private float Density(Vector2 local)
        {
            // Adding the center makes fogs at different positions show different patterns.
            Vector2 p = (local + _center) * Scale;
            Vector2 drift1 = new Vector2(0.035f, 0.012f) * _time;
            Vector2 drift2 = new Vector2(-0.028f * _time + 0.37f, 0.02f * _time + 0.23f);

            float n = 0.5f * (Noise(p.x + drift1.x + _seed, p.y + drift1.y) +
                              Noise(p.x * 1.3f + drift2.x, p.y * 1.3f + drift2.y + _seed));
            // Below 0.36 gives clear gaps and above 0.72 full density; for example n = 0.54 maps
            // to 0.5, which SmoothStep leaves at 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.72f, n));
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Pulses between 0.94 and 1.00.
            float breathe = 0.97f + 0.03f * Mathf.Sin(_time * 0.6f + _seed);

            for (int ring = 0; ring <= Rings; ring++)
            {
                float t = ring / (float)Rings;
                // Falls off as (1 - t²)², for example 0.5625 at half radius.
                float vignette = (1f - t * t) * (1f - t * t);
                for (int spoke = 0; spoke < Spokes; spoke++)
                {
                    float angle = spoke * Mathf.PI * 2f / Spokes;
                    Vector2 local = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (_radius * t);
                    float a = ring == Rings ? 0f : Strength * vignette * breathe * Density(local);
                    vh.AddVert(local, new Color(_tint.r, _tint.g, _tint.b, a), Vector2.zero);
                }
            }

            for (int ring = 0; ring < Rings; ring++)
            {
                for (int spoke = 0; spoke < Spokes; spoke++)
                {
                    int next = (spoke + 1) % Spokes;
                    // Vertices are stored ring by ring, 48 per ring, and the modulo wraps the last
                    // spoke to spoke 0 to close each ring.
                    int a = ring * Spokes + spoke;
                    int b = ring * Spokes + next;
                    int c = (ring + 1) * Spokes + next;
                    int d = (ring + 1) * Spokes + spoke;
                    vh.AddTriangle(a, b, c);
                    vh.AddTriangle(a, c, d);
                }
            }
        }
    }
}
