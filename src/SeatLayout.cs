using System.Collections.Generic;
using Cinemachine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MoreWizards;

/// <summary>
/// Plans where extra main-menu seats go when there are more wizards than the scene has seats.
///
/// Which arrangement is used depends on the configured mode and on where the existing seats sit.
/// `Ring` spreads the extras over the gaps between seats around their centre, leaving out a very wide
/// open side. `Line` continues the row past its last seat. `SecondRow` puts new entries behind each
/// seat, offset backwards along its facing and sideways across it. `Auto` picks `Ring` for three or
/// more seats that are not in a straight line and `SecondRow` otherwise.
/// </summary>
internal static class SeatLayout
{
    // The array this planned against, kept so camera placement follows the very
    // same seat arrays the wizards use.
    private static Transform[] originals;

    internal struct Placement
    {
        public int Source;
        public Vector3 Position;
        public Quaternion Turn;
    }

    internal static readonly List<Placement> Placements = new();
    internal static string UsedLayout = "none";

    /// <summary>Plans placements for <paramref name="extra"/> seats beyond the existing ones.</summary>
    internal static void Plan(Transform[] seats, int extra)
    {
        Placements.Clear();
        // The seats are recorded even when nothing is planned, so cameras always refer to the
        // latest array.
        originals = seats;
        var n = seats.Length;
        // On this return UsedLayout keeps whatever value it had before.
        if (n == 0 || extra <= 0) return;

        string mode = (Plugin.SeatLayoutMode.Value ?? "Auto").Trim();
        float outward = Plugin.ExtraSeatOutwardOffset.Value;

        // Where the existing seats sit tells us which extra-seat shapes make sense: seats that
        // surround a centre get a ring, anything in a straight line gets rows behind it.
        Vector3 center = Vector3.zero;
        foreach (var s in seats) center += s.position;
        center /= n;

        float spacing = AverageNeighbourSpacing(seats);
        bool line = IsRoughlyStraight(seats, spacing);

        if (mode.Equals("Auto", System.StringComparison.OrdinalIgnoreCase))
        {
            // Two seats, or any seats in a straight line, always get rows behind.
            mode = n >= 3 && !line ? "Ring" : "SecondRow";
        }

        // Ring with fewer than three seats falls through to SecondRow.
        if (mode.Equals("Ring", System.StringComparison.OrdinalIgnoreCase) && n >= 3)
        {
            PlanRing(seats, center, extra, outward);
            return;
        }

        if (mode.Equals("Line", System.StringComparison.OrdinalIgnoreCase))
        {
            PlanLine(seats, extra);
            return;
        }

        PlanSecondRow(seats, extra, spacing, outward);
    }

    private static void PlanLine(Transform[] seats, int extra)
    {
        UsedLayout = "Line";
        var n = seats.Length;
        // Along the direction the last two seats run in, as far apart as they are.
        var along = n >= 2 ? seats[n - 1].position - seats[n - 2].position : seats[0].right * 1.5f;
        for (var k = 0; k < extra; k++)
            Placements.Add(new Placement
            {
                // Nothing natural to turn it to face.
                Source = n - 1,
                Position = seats[n - 1].position + along * (k + 1),
                Turn = Quaternion.identity
            });
    }

    private static void PlanSecondRow(Transform[] seats, int extra, float spacing, float outward)
    {
        UsedLayout = "SecondRow";
        var n = seats.Length;
        // Depth is never below 0.8 before the outward offset is added. A spacing of 2.0 gives 1.8.
        float depth = Mathf.Max(0.8f, spacing * 0.9f) + outward;
        for (var k = 0; k < extra; k++)
        {
            // Extras go round every seat before any seat gets a second row.
            var d = k % n;                       // which seat it pairs with
            var row = 1 + k / n;                 // 1, 2, 3… rows back behind that seat
            var s = seats[d];
            var back = FlatDirection(-s.forward);
            var outSide = FlatDirection(s.right);
            // The sideways shift alternates, right on odd rows and left on even ones, so
            // neighbouring rows do not stack. With 4 seats, k = 5 pairs with seat 1 in row 2,
            // shifted left.
            var pos = s.position + back * (depth * row) + outSide * (spacing * 0.5f * (row % 2 == 1 ? 1 : -1));
            Placements.Add(new Placement
            {
                Source = d,
                Position = pos,
                Turn = Quaternion.identity
            });
        }
    }

    private static void PlanRing(Transform[] seats, Vector3 center, int extra, float outward)
    {
        UsedLayout = "Ring";
        var n = seats.Length;
        // Where each seat sits around the centre, in radians, sorted round the full circle.
        var angles = new List<(float angle, int index)>();
        float radius = 0f;
        for (var i = 0; i < n; i++)
        {
            var o = Flatten(seats[i].position - center);
            angles.Add((Mathf.Atan2(o.z, o.x), i));
            radius += o.magnitude;
        }
        // Radius is the mean flat distance of the seats from the centre, pushed out by the
        // configured offset.
        radius = radius / n + outward;
        angles.Sort((a, b) => a.angle.CompareTo(b.angle));

        var arcs = new List<(float from, float span, int seatIndex, int count)>();
        for (var i = 0; i < n; i++)
        {
            var (angle, seatIndex) = angles[i];
            float nextAngle = angles[(i + 1) % n].angle;
            float span = nextAngle - angle;
            // Two seats at the same angle give a span of 0, which also becomes a full circle; that
            // arc then counts as the widest and is dropped as the open side.
            if (span <= 0f) span += Mathf.PI * 2f;   // only the last one wraps back past zero
            arcs.Add((angle, span, seatIndex, 0));
        }

        // Widest gap first; one of about 171 degrees or more is the open side of the ring and stays empty.
        arcs.Sort((x, y) => y.span.CompareTo(x.span));
        // At least one arc always remains, so a ring with one huge gap still receives every extra
        // seat.
        if (arcs.Count > 1 && arcs[0].span >= 2.984513f)
            arcs.RemoveAt(0);

        for (var k = 0; k < extra; k++)
        {
            var best = 0;
            for (var i = 1; i < arcs.Count; i++)
            {
                // Each extra goes to the arc whose pieces would stay widest once it is added.
                // Spans 2.0 and 1.0 give the first extra to 2.0 (2.0 vs 1.0); the second is a tie,
                // 2.0/2 against 1.0/1, and the strict comparison keeps the earlier, wider arc.
                if (arcs[i].span / (arcs[i].count + 1)
                    > arcs[best].span / (arcs[best].count + 1)) best = i;
            }
            var entry = arcs[best];
            arcs[best] = (entry.from, entry.span, entry.seatIndex, entry.count + 1);
        }

        foreach (var arc in arcs)
        {
            for (var j = 1; j <= arc.count; j++)
            {
                // Extras split their arc evenly. A span of 1.2 radians holding 2 extras puts them
                // 0.4 and 0.8 past its start.
                float angle = arc.from + arc.span * j / (arc.count + 1);
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var seat = seats[arc.seatIndex];
                var from = FlatDirection(seat.position - center);
                var pos = center + direction * radius;
                // The ring is planned flat; each extra keeps its source seat's height.
                pos.y = seat.position.y;
                Placements.Add(new Placement
                {
                    Source = arc.seatIndex,
                    Position = pos,
                    // Turned from the source seat's direction to its own, so it faces the centre
                    // the way that seat does.
                    Turn = Quaternion.FromToRotation(from, direction)
                });
            }
        }
    }

    internal static void Place(Transform target, Transform sourceSeat, Placement p)
    {
        target.position = p.Position;
        target.rotation = p.Turn * sourceSeat.rotation;
    }

    /// <summary>
    /// Moves each extra seat's camera so it looks at its placement the way the source seat's camera
    /// looks at the source seat: the same offset and rotation, turned by the placement's turn.
    /// </summary>
    internal static void PlaceCameras(MainMenuCameraController controller)
    {
        // Plan clears Placements on every call, so after an early return there it leaves nothing
        // to move here.
        if (originals == null || Placements.Count == 0) return;
        Il2CppReferenceArray<CinemachineVirtualCamera> cams = controller.seatCameras;
        if (cams == null) return;

        var n = originals.Length;
        for (var k = 0; k < Placements.Count; k++)
        {
            var extra = n + k;
            // Extra cameras sit right after the originals' cameras in the same order as
            // Placements. Once one is missing or out of range, no later extra is handled.
            if (extra >= cams.Length || cams[extra] == null) break;
            var placement = Placements[k];
            if (placement.Source >= cams.Length || cams[placement.Source] == null
                || originals[placement.Source] == null) continue;

            var donor = cams[placement.Source].transform;
            var basis = originals[placement.Source];
            var camTransform = cams[extra].transform;
            // The donor camera's offset from its seat is rotated by the placement's turn, keeping
            // the same framing around the new spot.
            camTransform.position = placement.Position + placement.Turn * (donor.position - basis.position);
            camTransform.rotation = placement.Turn * donor.rotation;
        }
    }

    private static Vector3 Flatten(Vector3 v) { v.y = 0f; return v; }

    private static Vector3 FlatDirection(Vector3 v)
    {
        v.y = 0f;
        // Normalizing a near-zero vector gives no usable direction, so forward is returned
        // instead.
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    /// <summary>How far, on average, the existing seats are from their own nearest neighbours — i.e. how
    /// far apart one seat "thinks" the next one over is.</summary>
    private static float AverageNeighbourSpacing(Transform[] seats)
    {
        // With a single seat there is no neighbour, so a fixed 1.5 is used.
        if (seats.Length < 2) return 1.5f;
        var total = 0f;
        for (var i = 0; i < seats.Length; i++)
        {
            var nearest = float.MaxValue;
            for (var j = 0; j < seats.Length; j++)
            {
                if (i == j) continue;
                nearest = Mathf.Min(nearest, Flatten(seats[i].position - seats[j].position).magnitude);
            }
            total += nearest;
        }
        // Spacing is never below 0.5, even for seats that nearly coincide.
        return Mathf.Max(0.5f, total / seats.Length);
    }

    /// <summary>True if every existing seat lies within a quarter of the spacing of the line through the
    /// two seats that are farthest apart.</summary>
    private static bool IsRoughlyStraight(Transform[] seats, float spacing)
    {
        if (seats.Length < 3) return true; // two is always a line
        // The pair that's farthest apart, treated as the ends of the line.
        var a = 0;
        var b = 1;
        var best = -1f;
        for (var i = 0; i < seats.Length; i++) for (var j = i + 1; j < seats.Length; j++)
        {
            var d = Flatten(seats[i].position - seats[j].position);
            float dist = d.sqrMagnitude;
            // The strict comparison keeps the first farthest pair found when distances tie.
            if (dist > best) { best = dist; a = i; b = j; }
        }
        var o = Flatten(seats[a].position);
        var direction = FlatDirection(seats[b].position - seats[a].position);
        foreach (var s in seats)
        {
            var offLine = Flatten(s.position) - o;
            var offAxis = (offLine - direction * Vector3.Dot(offLine, direction)).magnitude;
            // The tolerance grows with the seat spacing, so widely spaced seats may stray further
            // off the line.
            if (offAxis > spacing * 0.25f) return false;
        }
        return true;
    }
}
