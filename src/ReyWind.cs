/*
 * Draws a short-lived wind effect as one dynamic mesh of camera-facing streaks, plus an optional
 * ring. A static entry point builds a GameObject carrying this component, a mesh and an additive
 * material that all instances share. Scatter then picks each streak's angles, curl, speed, length
 * and width once. Every LateUpdate rebuilds all vertices from elapsed time, so the streaks travel
 * outward or inward through the cone and fade in and out, and the object destroys itself once its
 * life has passed.
 */
namespace Shadow.RayRisk
{
    using RoR2;
    using UnityEngine;
    using Object = UnityEngine.Object;
    using Random = UnityEngine.Random;
    using Vector3 = UnityEngine.Vector3;
    using Mathf = UnityEngine.Mathf;

/// <summary>
/// A thin dynamic vortex shell that sweeps the skill's full cone.
/// </summary>
internal sealed class ReyWind : MonoBehaviour
{
    /// <summary>
    /// Each streak is a ribbon of Points centres with two vertices each, so the streaks alone take
    /// 26*7*2 = 364 vertices and 26*6*6 = 936 triangle indices per frame.
    /// </summary>
    private const int Streaks = 26;
    private const int Points = 7;

    /// <summary>
    /// The ring uses RingSegments+1 vertex pairs so the last pair repeats angle 2π and closes the
    /// loop: 57*2 = 114 vertices.
    /// </summary>
    private const int RingSegments = 56;

    private static Material material;
    /// <summary>
    /// Keeps the missing-shader warning to a single log line; in that case Spawn returns before
    /// creating any object.
    /// </summary>
    private static bool warned;
    private Vector3 origin;
    private Vector3 axis;
    private Vector3 side;
    private Vector3 up;
    private float cone;
    private float reach;
    private float life;
    private float born;
    private bool inward;
    private bool ring;
    private float[] yaw, pitch, curl, speed, length, width;
    private Mesh mesh;

    /// <summary>
    /// Cone 180 selects the full-circle layout in Scatter and Direction, with an outward ring
    /// centred on origin.
    /// </summary>
    internal static void Push(Vector3 origin, Vector3 forward)
    {
        Spawn(origin, forward, 180, false, true, 14, 0.42f);
    }

    /// <summary>
    /// Streaks stay within 22 degrees of aim and move toward origin, while the ring shrinks along
    /// the axis.
    /// </summary>
    internal static void Pull(Vector3 origin, Vector3 aim)
    {
        Spawn(origin, aim, 22, true, true, 16, 0.45f);
    }

    /// <summary>
    /// The only preset without a ring.
    /// </summary>
    internal static void Gust(Vector3 origin, Vector3 direction)
    {
        Spawn(origin, direction, 30, false, false, 14, 0.38f);
    }

    private static void Spawn(Vector3 origin, Vector3 axis, float cone, bool inward, bool ring, float reach, float life)
    {
        if (!material)
        {
            // Tries the additive particle shader first and falls back to a sprite shader.
            var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (!shader)
            {
                if (!warned) Template.Log.Warning("No shader for Force wind effects.");
                warned = true;
                return;
            }
            material = new Material(shader) { name = "RayRiskWind" };
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        }

        var go = new GameObject("RayRiskWind");
        var effect = go.AddComponent<ReyWind>();
        effect.origin = origin;
        // A near-zero direction falls back to world forward. side is up×axis, which vanishes for a
        // vertical axis, so right is used then; up completes the perpendicular basis.
        effect.axis = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.forward;
        effect.side = Vector3.Cross(Vector3.up, effect.axis);
        if (effect.side.sqrMagnitude < 0.0001f) effect.side = Vector3.right;
        effect.side.Normalize();
        effect.up = Vector3.Cross(effect.axis, effect.side).normalized;
        effect.cone = cone;
        effect.inward = inward;
        effect.ring = ring;
        effect.reach = reach;
        effect.life = life;
        effect.born = Time.time;
        effect.Scatter();

        var mesh = new Mesh { name = "RayRiskWind" };
        // Marked dynamic because every frame replaces its vertex data.
        mesh.MarkDynamic();
        effect.mesh = mesh;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    private void Scatter()
    {
        yaw = new float[Streaks];
        pitch = new float[Streaks];
        curl = new float[Streaks];
        speed = new float[Streaks];
        length = new float[Streaks];
        width = new float[Streaks];
        for (int i = 0; i < Streaks; i++)
        {
            // Full circle: yaw is spaced evenly at 360/26 ≈ 13.85 degrees with up to ±0.35 of a
            // step of jitter, and pitch is tilted between -18 and 26 degrees.
            if (cone >= 180)
            {
                yaw[i] = (i + Random.Range(-0.35f, 0.35f)) * (360f / Streaks);
                pitch[i] = Random.Range(-18f, 26f);
            }
            else
            {
                // The square root spreads streaks evenly over the cone's disc instead of
                // clustering at its centre. For example, Random.value 0.25 gives offset 0.5*22 =
                // 11 degrees for Pull, split into yaw and pitch by the angle.
                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float offset = Mathf.Sqrt(Random.value) * cone;
                yaw[i] = Mathf.Cos(angle) * offset;
                pitch[i] = Mathf.Sin(angle) * offset;
            }
            // Extra yaw in degrees reached at full reach, with a random sign so streaks twist both
            // ways.
            curl[i] = Random.Range(18f, 38f) * (Random.value < 0.5f ? -1 : 1);
            speed[i] = Random.Range(0.75f, 1.15f);
            length[i] = Random.Range(2.2f, 4.2f);
            width[i] = Random.Range(0.08f, 0.16f);
        }
    }

    /// <summary>
    /// For the full circle, rotations use world up and the horizontal part of axis so streaks fan
    /// out level. Otherwise the basis from Spawn is used, and pitch is applied before yaw.
    /// </summary>
    private Vector3 Direction(float yawDegrees, float pitchDegrees)
    {
        var horizontal = cone >= 180 ? Vector3.ProjectOnPlane(axis, Vector3.up) : axis;
        if (horizontal.sqrMagnitude < 0.0001f) horizontal = Vector3.forward;
        var renderUp = cone >= 180 ? Vector3.up : up;
        var renderSide = cone >= 180 ? Vector3.Cross(Vector3.up, horizontal.normalized) : side;
        return Quaternion.AngleAxis(yawDegrees, renderUp) * Quaternion.AngleAxis(-pitchDegrees, renderSide) * horizontal.normalized;
    }

    private void LateUpdate()
    {
        // Runs 0→1 over life. For example, Push with life 0.42 reaches 0.5 at 0.21 s.
        float progress = (Time.time - born) / life;
        if (progress >= 1) { Destroy(gameObject); return; }
        var camera = Camera.main;
        var cameraPosition = camera ? camera.transform.position : origin + Vector3.up * 5;

        // Sine envelope that is 0 at start and end. At progress 0.5 it is 1*(1-0.15) = 0.85.
        float fade = Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI) * (1f - progress * 0.3f);
        // Ease-out curve: progress 0.5 gives 0.75.
        float eased = 1f - (1f - progress) * (1f - progress);
        int ringVerts = ring ? (RingSegments + 1) * 2 : 0;
        int ringTris = ring ? RingSegments * 6 : 0;
        var vertices = new Vector3[Streaks * Points * 2 + ringVerts];
        var colors = new Color[vertices.Length];
        var triangles = new int[Streaks * (Points - 1) * 6 + ringTris];
        int v = 0, t = 0;
        var path = new Vector3[Points];
        for (int rib = 0; rib < Streaks; rib++)
        {
            // speed can reach 1.15, so the clamp lets faster streaks arrive early and then hold.
            float lead = Mathf.Clamp01(eased * speed[rib]);
            // Outward heads go from 1 to reach, with the tail trailing by length but never nearer
            // than 0.6. Example for Push: lead 0.5 gives 7.5, and length 3 gives a tail at 4.5.
            // Inward heads go from reach to 0.8, with the tail farther out.
            float position = inward ? Mathf.Lerp(reach, 0.8f, lead) : Mathf.Lerp(1f, reach, lead);
            float tail = inward ? position + length[rib] : Mathf.Max(0.6f, position - length[rib]);
            for (int p = 0; p < Points; p++)
            {
                float q = p / (float)(Points - 1);
                float distance = Mathf.Lerp(tail, position, q);
                // Curl grows with distance/reach, so the streak bends more the farther out it is.
                var bearing = Direction(yaw[rib] + curl[rib] * (distance / reach), pitch[rib]);
                path[p] = origin + bearing * distance;
            }
            for (int p = 0; p < Points; p++)
            {
                // The last point reuses the previous segment's direction.
                var tangent = (p < Points - 1 ? path[p + 1] - path[p] : path[p] - path[p - 1]).normalized;
                var toCamera = (cameraPosition - path[p]).normalized;
                // Perpendicular to both the path and the view ray, so the ribbon faces the camera.
                var across = Vector3.Cross(tangent, toCamera).normalized;
                // 0 at both ends and 1 mid-streak, which scales the width from 0.35 to 1.35 times
                // width and fades colour and alpha to zero at the tips.
                float taper = Mathf.Sin(p / (float)(Points - 1) * Mathf.PI);
                float half = width[rib] * (0.35f + taper);
                vertices[v] = path[p] - across * half;
                vertices[v + 1] = path[p] + across * half;
                var tint = new Color(0.78f, 0.88f, 1f, 1f) * (0.55f * fade * taper);
                tint.a = 0.5f * fade * taper;
                colors[v] = colors[v + 1] = tint;
                // Each pair joins the next with two triangles; the last point adds none, so no
                // quad bridges into the next streak.
                if (p < Points - 1)
                {
                    triangles[t++] = v;
                    triangles[t++] = v + 1;
                    triangles[t++] = v + 2;
                    triangles[t++] = v + 1;
                    triangles[t++] = v + 3;
                    triangles[t++] = v + 2;
                }
                v += 2;
            }
        }
        if (ring)
        {
            // Push's ring grows from 1.2 to 0.85*14 = 11.9. The inward ring shrinks from half
            // reach to 1 while its centre slides from 0.7*reach to 1 along the axis.
            float radius = inward ? Mathf.Lerp(reach * 0.5f, 1f, eased) : Mathf.Lerp(1.2f, reach * 0.85f, eased);
            var middle = inward ? origin + axis * Mathf.Lerp(reach * 0.7f, 1f, eased) : origin;
            // The outward ring lies level in world X/Z; the inward ring lies perpendicular to the
            // axis.
            var tangent = inward ? side : Vector3.right;
            var inner = inward ? up : Vector3.forward;
            for (int segment = 0; segment <= RingSegments; segment++)
            {
                float angle = segment * Mathf.PI * 2f / RingSegments;
                var direction = tangent * Mathf.Cos(angle) + inner * Mathf.Sin(angle);
                var point = middle + direction * radius;
                // Band half-width thins from 0.43 to 0.18 as eased goes 0→1.
                float half = 0.18f + 0.25f * (1f - eased);
                vertices[v] = point - direction * half;
                vertices[v + 1] = point + direction * half;
                var tint = new Color(0.8f, 0.9f, 1f, 1f) * (0.4f * fade);
                tint.a = 0.35f * fade;
                colors[v] = tint;
                // Scaling the colour also scales alpha, so the band fades toward its outer edge.
                colors[v + 1] = tint * 0.2f;
                if (segment < RingSegments)
                {
                    triangles[t++] = v;
                    triangles[t++] = v + 1;
                    triangles[t++] = v + 2;
                    triangles[t++] = v + 1;
                    triangles[t++] = v + 3;
                    triangles[t++] = v + 2;
                }
                v += 2;
            }
        }
        // Clearing first drops the old triangles before the new arrays are assigned.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.colors = colors;
        mesh.triangles = triangles;
        // Recomputed so culling follows the moved vertices.
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        // The mesh belongs to this instance; the shared material is kept.
        if (mesh) Object.Destroy(mesh);
    }

}
}
