/*
 * Draws reins as a LineRenderer on the rider. Setup attaches at most one component per player. It
 * finds anchors and guides by name under the dragon root, instantiates the line prefab under the
 * player with its own tinted material copy, and sizes the point buffer from the number of guides.
 * Each LateUpdate rebuilds all points in one array: left anchor to left hand, a sagging
 * hand-to-hand segment, then right hand to right anchor. Each writer returns the next free index.
 * Execution order 10000 makes this run after default-order scripts, so hand and anchor positions
 * are final for the frame. OnDestroy releases the material copy and the line object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon;

/// A rope between the mount's rein anchors and the rider's hands — both ends are re-read every frame in
/// LateUpdate. Each side runs from its anchor, through the side's rein guides if the mount has them, to
/// the hand; the two hands are joined by a sagging segment.
[UnityEngine.DefaultExecutionOrder(10000)]
internal class DragonReinsLine : MonoBehaviour
{
    private Transform _anchorL, _anchorR;           // rein endpoints on the dragon
    private RiderGrip _handL, _handR;               // the grips the reins run to
    /// <summary>
    /// A second guide is only looked up when the first guide on that side exists.
    /// </summary>
    private Transform _guideL, _guide2L, _guideR, _guide2R; // optional waypoints along each side
    private Transform _dragon;                      // for the sideways hand offset
    private LineRenderer _line;
    private Material _material;
    private Vector3[] _points;

    private static readonly Color s_reinTint = new Color(0.502f, 0.1804f, 0f, 1f);
    private const float AnchorHandBowUp = 0.1f;     // upward bow of each anchor-hand side
    private const float HandHandSag = 0.04f;        // downward sag of the hand-hand segment
    private const float HandOutward = 0.06f;        // per hand along dragon.right
    private const float Width = 0.06f;
    private const float Smoothness = 0.1f;
    private const int PointsPerSegment = 10;

    /// Adds the rope to the player once; skipped when the assets, the anchors or the grips are missing.
    public static void Setup(Player player, Transform dragonRoot)
    {
        if (player == null || dragonRoot == null) return;
        var go = player.gameObject;
        if (go.GetComponent<DragonReinsLine>() != null) return; // one rope per rider
        if (DragonCreature.ReinsLinePrefab == null || DragonCreature.ReinsRopeMaterial == null) return;
        var anchorL = Utils.FindChild(dragonRoot, "ReinAnchor_Left");
        var anchorR = Utils.FindChild(dragonRoot, "ReinAnchor_Right");
        if (anchorL == null || anchorR == null) return;
        if (!RiderGrip.TryGet(player, out var leftHand, out var rightHand)) return;

        var comp = go.AddComponent<DragonReinsLine>();
        comp._anchorL = anchorL;
        comp._anchorR = anchorR;
        comp._handL = leftHand;
        comp._handR = rightHand;
        comp._guideL = Utils.FindChild(dragonRoot, "ReinGuide_Left");
        comp._guideR = Utils.FindChild(dragonRoot, "ReinGuide_Right");
        comp._guide2L = comp._guideL != null ? Utils.FindChild(dragonRoot, "ReinGuide2_Left") : null;
        comp._guide2R = comp._guideR != null ? Utils.FindChild(dragonRoot, "ReinGuide2_Right") : null;
        comp._dragon = dragonRoot;

        var lineGo = Object.Instantiate(DragonCreature.ReinsLinePrefab, go.transform, false);
        lineGo.name = "Dragonlands_ReinsLine";
        comp._line = lineGo.GetComponent<LineRenderer>();
        comp._line.widthMultiplier = Width;
        // Copies the material so the tint and smoothness don't change the shared asset.
        comp._material = new Material(DragonCreature.ReinsRopeMaterial) { color = s_reinTint };
        comp._material.SetFloat("_Glossiness", Smoothness);
        comp._line.material = comp._material;

        // one leg per side plus one per guide, the hand-hand leg, and the shared start point
        var legsL = 1 + (comp._guideL != null ? 1 : 0) + (comp._guide2L != null ? 1 : 0);
        var legsR = 1 + (comp._guideR != null ? 1 : 0) + (comp._guide2R != null ? 1 : 0);
        // Each leg takes 10 points, and the single leading point comes from the first
        // includeStart. For example, two guides per side gives 10 × (3 + 1 + 3) + 1 = 71 points,
        // and no guides gives 31.
        comp._points = new Vector3[PointsPerSegment * (legsL + 1 + legsR) + 1];
        comp._line.positionCount = comp._points.Length;
    }

    private void LateUpdate()
    {
        // When either end is gone, the line keeps the positions from its last update.
        if (_anchorL == null || _anchorR == null || !_handL.IsValid || !_handR.IsValid) return;

        var up = Vector3.up;
        var right = _dragon.right;
        var anchorL = _anchorL.position;
        var anchorR = _anchorR.position;
        // Pushes each hand outward along the dragon's right, so the two sides don't meet at a
        // single point.
        var handL = _handL.Position - right * HandOutward;   // left along -right
        var handR = _handR.Position + right * HandOutward;   // right along +right

        var anchorBow = AnchorHandBowUp * up;
        var idx = WriteSide(0, anchorL, handL, _guideL, _guide2L, anchorBow, true);
        idx = WriteSegment(idx, handL, handR, Vector3.down * HandHandSag);
        // Runs from hand to anchor so the polyline stays continuous. includeStart is false because
        // the right hand is already the last point of the sag segment.
        WriteSide(idx, handR, anchorR, _guideR, _guide2R, anchorBow, false);

        _line.SetPositions(_points);
    }

    /// One side from a to b: a bowed straight segment without guides, otherwise a spline through
    /// a, the guides in chord order, and b.
    private int WriteSide(int idx, Vector3 a, Vector3 b, Transform guide, Transform guide2, Vector3 bow, bool includeStart)
    {
        // Without a first guide, the side is a straight bowed segment even if a second guide
        // exists.
        if (guide == null) return WriteSegment(idx, a, b, bow, includeStart);

        _waypoints.Clear(); _waypoints.Add(a);
        AddSortedGuides(a, b, guide, guide2);
        _waypoints.Add(b);
        return WriteSpline(idx, bow, includeStart);
    }

    /// Adds the guides ordered by their projection on the a→b chord.
    private void AddSortedGuides(Vector3 a, Vector3 b, Transform g1, Transform g2)
    {
        if (g2 == null) { _waypoints.Add(g1.position); return; }
        var chord = b - a;
        // Ties put g1 first.
        var firstIsG1 = Vector3.Dot(g1.position - a, chord) <= Vector3.Dot(g2.position - a, chord);
        _waypoints.Add(firstIsG1 ? g1.position : g2.position);
        _waypoints.Add(firstIsG1 ? g2.position : g1.position);
    }

    /// Centripetal Catmull-Rom through the waypoints, PointsPerSegment samples per interval, with the
    /// bow added at its parabola weight over the whole side. The end tangents use mirrored ghost points.
    private int WriteSpline(int idx, Vector3 bow, bool includeStart)
    {
        var last = _waypoints.Count - 1;
        // Ghost end points mirror the neighbouring waypoint, so each end tangent follows its first
        // or last interval.
        var g0 = 2 * _waypoints[0] - _waypoints[1];
        var gN = 2 * _waypoints[last] - _waypoints[last - 1];
        for (var s = 0; s < last; s++)
        {
            var p0 = s == 0 ? g0 : _waypoints[s - 1];
            var p1 = _waypoints[s];
            var p2 = _waypoints[s + 1];
            var p3 = s == last - 1 ? gN : _waypoints[s + 2];
            // Knots are spaced by the square root of distance. The 1e-4 floor keeps coincident
            // points from producing zero-length intervals and division by zero below.
            var t1 = Mathf.Sqrt(Mathf.Max(Vector3.Distance(p0, p1), 1e-4f));
            var t2 = t1 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p1, p2), 1e-4f));
            var t3 = t2 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p2, p3), 1e-4f));
            // Step 0 repeats the previous interval's end point, so it is only written for the
            // first interval of a side that owns its start.
            for (var step = s == 0 && includeStart ? 0 : 1; step <= PointsPerSegment; step++)
            {
                var u = (float)step / PointsPerSegment;
                // t moves from t1 to t2, the knots of p1 and p2, so each sample lies on the p1 to
                // p2 interval. The lerps below form the pyramid that evaluates the curve at t.
                var t = Mathf.Lerp(t1, t2, u);
                var a1 = Vector3.LerpUnclamped(p0, p1, t / t1);
                var a2 = Vector3.LerpUnclamped(p1, p2, (t - t1) / (t2 - t1));
                var a3 = Vector3.LerpUnclamped(p2, p3, (t - t2) / (t3 - t2));
                var b1 = Vector3.LerpUnclamped(a1, a2, t / t2);
                var b2 = Vector3.LerpUnclamped(a2, a3, (t - t1) / (t3 - t1));
                // The bow weight is taken over the whole side, not per interval. For example, with
                // three intervals, s = 1 and u = 0.5 give (1.5 / 3) = 0.5, the full bow.
                _points[idx++] = Vector3.LerpUnclamped(b1, b2, (t - t1) / (t2 - t1)) + bow * BowWeight((s + u) / last);
            }
        }
        return idx;
    }

    /// Straight a→b with the bow added at its parabola weight.
    private int WriteSegment(int idx, Vector3 a, Vector3 b, Vector3 bow, bool includeStart = false)
    {
        for (var s = includeStart ? 0 : 1; s <= PointsPerSegment; s++)
        {
            var t = (float)s / PointsPerSegment;
            _points[idx++] = Vector3.Lerp(a, b, t) + bow * BowWeight(t);
        }
        return idx;
    }

    /// Parabola weight: 0 at both ends, 1 in the middle.
    private static float BowWeight(float t)
    {
        // For example, t = 0.25 gives w = −0.5 and a weight of 0.75.
        var w = 2f * t - 1f;
        return 1f - w * w;
    }

    private void OnDestroy()
    {
        if (_material != null) Object.Destroy(_material);
        // The line lives on a separate instantiated child object, so it is destroyed along with
        // this component.
        if (_line != null) Object.Destroy(_line.gameObject);
    }

    /// <summary>
    /// Reused for each side and cleared before each use, so no list is allocated per frame.
    /// </summary>
    private readonly List<Vector3> _waypoints = new List<Vector3>();
}
