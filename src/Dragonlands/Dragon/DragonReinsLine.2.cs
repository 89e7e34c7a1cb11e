/*
 * Draws a mount's reins as one LineRenderer polyline. The line runs from the dragon's left anchor
 * through any left guide points to the rider's left hand, and sags across to the right hand. It
 * then runs back through any right guides to the right anchor. Setup attaches the component to the
 * player once and sizes the point buffer to the guides it finds. Each LateUpdate, run late in the
 * frame because of the high execution order, rewrites every point. Spans with guides follow a
 * centripetal Catmull-Rom spline, the rest are straight lerps. The anchor-to-hand sides add an
 * upward bow and the hand-to-hand span a downward sag, both zero at the ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon;

[DefaultExecutionOrder(10000)]
internal class DragonReinsLine : MonoBehaviour
{
    /// <summary>
    /// Height of the upward bow at the middle of each anchor-to-hand side.
    /// </summary>
    private const float AnchorHandBowUp = 0.1f;
    private const float HandHandSag = 0.04f;
    private const float HandOutward = 0.06f;
    private const float Width = 0.06f;
    private const float Smoothness = 0.1f;
    private const int PointsPerSegment = 10;
    private static readonly Color Tint = new Color(0.502f, 0.1804f, 0.0f, 1f);

    private Transform _anchorL;
    private Transform _anchorR;
    private Transform _handL;
    private Transform _handR;
    private Transform _guideL;
    private Transform _guide2L;
    private Transform _guideR;
    private Transform _guide2R;
    private Transform _dragon;
    private LineRenderer _line;
    private Material _material;
    private Vector3[] _points;

    public static void Setup(GameObject playerGo, Transform dragonRoot,
        Transform handL, Transform handR)
    {
        // Returns without effect on missing input or when a reins line already exists, so repeated
        // calls never stack a second line.
        if (playerGo == null || dragonRoot == null || handL == null || handR == null) return;
        if (playerGo.GetComponent<DragonReinsLine>() != null) return;
        if (DragonCreature.ReinsLinePrefab == null ||
            DragonCreature.ReinsRopeMaterial == null) return;

        var anchorL = Utils.FindChild(dragonRoot, "ReinAnchor_Left");
        var anchorR = Utils.FindChild(dragonRoot, "ReinAnchor_Right");
        // Both anchors are required; guides below are optional.
        if (anchorL == null || anchorR == null) return;

        var reins = playerGo.AddComponent<DragonReinsLine>();
        reins._anchorL = anchorL;
        reins._anchorR = anchorR;
        reins._handL = handL;
        reins._handR = handR;
        reins._guideL = Utils.FindChild(dragonRoot, "ReinGuide_Left");
        reins._guideR = Utils.FindChild(dragonRoot, "ReinGuide_Right");
        // The second guides are optional: a rig without them keeps the single bend.
        reins._guide2L = reins._guideL != null
            ? Utils.FindChild(dragonRoot, "ReinGuide2_Left") : null;
        reins._guide2R = reins._guideR != null
            ? Utils.FindChild(dragonRoot, "ReinGuide2_Right") : null;
        reins._dragon = dragonRoot;

        var go = Object.Instantiate(DragonCreature.ReinsLinePrefab, playerGo.transform, false);
        go.name = "Dragonlands_ReinsLine";
        reins._line = go.GetComponent<LineRenderer>();
        reins._line.widthMultiplier = Width;
        // Instance the shared material so the tint stays on this line.
        reins._material = new Material(DragonCreature.ReinsRopeMaterial) { color = Tint };
        reins._material.SetFloat("_Glossiness", Smoothness);
        reins._line.material = reins._material;
        // Spans on a side are one plus one per guide found; example: both left guides present
        // gives 3.
        int spanA = 1 + (reins._guideL != null ? 1 : 0) + (reins._guide2L != null ? 1 : 0);
        int spanB = 1 + (reins._guideR != null ? 1 : 0) + (reins._guide2R != null ? 1 : 0);
        // Each span adds PointsPerSegment points after its start, and only the first point of the
        // whole line is written separately; example: one guide per side gives 10 × (2 + 1 + 2) + 1
        // = 51.
        reins._points = new Vector3[PointsPerSegment * (spanA + 1 + spanB) + 1];
        reins._line.positionCount = reins._points.Length;   // PointsPerSegment steps per span
    }

    /// <summary>
    /// Scratch list reused every frame so building waypoints does not allocate.
    /// </summary>
    private readonly List<Vector3> _waypoints = new List<Vector3>();

    private void LateUpdate()
    {
        if (_anchorL == null || _anchorR == null || _handL == null || _handR == null) return;
        // Each grip is pushed outward along the dragon's right axis, left hand to the left and
        // right hand to the right.
        Vector3 side = _dragon.right;
        Vector3 ancL = _anchorL.position;
        Vector3 ancR = _anchorR.position;
        Vector3 gripL = _handL.position - side * HandOutward;
        Vector3 gripR = _handR.position + side * HandOutward;
        Vector3 anchorBow = Vector3.up * AnchorHandBowUp;

        // The three pieces chain end to start, so only the first writes its starting point; the
        // later ones begin at the previous end.
        int n = WriteSide(0, ancL, gripL, _guideL, _guide2L, anchorBow, includeStart: true);
        n = WriteSegment(n, gripL, gripR, Vector3.down * HandHandSag);
        WriteSide(n, gripR, ancR, _guideR, _guide2R, anchorBow, false);
        _line.SetPositions(_points);
    }

    private int WriteSide(int idx, Vector3 a, Vector3 b, Transform guide, Transform guide2,
        Vector3 bow, bool includeStart)
    {
        // With no guide the side is a straight lerp with the bow added.
        if (guide == null) return WriteSegment(idx, a, b, bow, includeStart);
        _waypoints.Clear();
        _waypoints.Add(a);
        AddSortedGuides(a, b, guide, guide2);
        _waypoints.Add(b);
        return WriteSpline(idx, bow, includeStart);
    }

    // Which guide is nearer the anchor along the line is runtime-read, not trusted from
    // the rig, so a moved prefab can't reorder them.
    private void AddSortedGuides(Vector3 a, Vector3 b, Transform g1, Transform g2)
    {
        if (g2 == null) { _waypoints.Add(g1.position); return; }
        Vector3 dir = b - a;
        // Compares each guide's projection onto the anchor-to-hand direction; on a tie g1 goes
        // first.
        bool firstNearer = Vector3.Dot(g1.position - a, dir) <= Vector3.Dot(g2.position - a, dir);
        _waypoints.Add(firstNearer ? g1.position : g2.position);
        _waypoints.Add(firstNearer ? g2.position : g1.position);
    }

    private int WriteSpline(int idx, Vector3 bow, bool includeStart)
    {
        // Waypoints hold three or four points here, so last is 2 or 3 and there are that many
        // spans.
        int last = _waypoints.Count - 1;
        // Catmull-Rom mirrors the ends to get the outer control points.
        Vector3 startMirror = 2f * _waypoints[0] - _waypoints[1];
        Vector3 endMirror = 2f * _waypoints[last] - _waypoints[last - 1];
        for (int s = 0; s < last; ++s)
        {
            Vector3 p0 = s == 0 ? startMirror : _waypoints[s - 1];
            Vector3 p1 = _waypoints[s];
            Vector3 p2 = _waypoints[s + 1];
            Vector3 p3 = s == last - 1 ? endMirror : _waypoints[s + 2];
            // Centripetal knots (square root of chord length), so sharp corners never loop.
            float k0 = 0f;
            // The 0.0001 floor keeps every knot gap positive, so the divisions below never divide
            // by zero when points coincide.
            float k1 = k0 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p0, p1), 0.0001f));
            float k2 = k1 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p1, p2), 0.0001f));
            float k3 = k2 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p2, p3), 0.0001f));
            // After the first span, i starts at 1 because point 0 equals the previous span's last
            // point.
            for (int i = s == 0 && includeStart ? 0 : 1; i <= PointsPerSegment; ++i)
            {
                float u = i / (float)PointsPerSegment;
                // t runs from k1 to k2, so the pyramid of lerps below yields p1 at u = 0 and p2 at
                // u = 1.
                float t = Mathf.Lerp(k1, k2, u);
                Vector3 a1 = Vector3.LerpUnclamped(p0, p1, (t - k0) / (k1 - k0));
                Vector3 a2 = Vector3.LerpUnclamped(p1, p2, (t - k1) / (k2 - k1));
                Vector3 a3 = Vector3.LerpUnclamped(p2, p3, (t - k2) / (k3 - k2));
                Vector3 b1 = Vector3.LerpUnclamped(a1, a2, (t - k0) / (k2 - k0));
                Vector3 b2 = Vector3.LerpUnclamped(a2, a3, (t - k1) / (k3 - k1));
                Vector3 pos = Vector3.LerpUnclamped(b1, b2, (t - k1) / (k2 - k1));
                // Mapping (s + u) / last to 0..1 over the whole side peaks the bow at the side's
                // middle, not per span; example: last 2, s 1, u 0 gives 0.5 and full bow.
                _points[idx++] = pos + bow * BowWeight((s + u) / last);
            }
        }
        return idx;
    }

    private int WriteSegment(int idx, Vector3 a, Vector3 b, Vector3 bow, bool includeStart = false)
    {
        for (int i = includeStart ? 0 : 1; i <= PointsPerSegment; ++i)
        {
            float t = i / (float)PointsPerSegment;
            // Example: t 0.5 gives the full bow, t 0.2 gives 0.36 of it.
            _points[idx++] = Vector3.Lerp(a, b, t) + bow * BowWeight(t);
        }
        return idx;
    }

    // Zero at both ends, peaking mid-span.
    private static float BowWeight(float t)
    {
        // Maps t from 0..1 to -1..1, so 1 - x² is a parabola with weight 1 at t = 0.5.
        float x = 2f * t - 1f;
        return 1f - x * x;
    }

    private void OnDestroy()
    {
        // The material was made with new Material in Setup, so it has to be destroyed here along
        // with the instantiated line object.
        if (_material != null) Destroy(_material);
        if (_line != null) Destroy(_line.gameObject);
    }
}
