/*
 * Builds triangle meshes for two vehicles, a car (Mirage) and a coach (Microbus), as lists of
 * named, material-tagged Part objects, and can cut the car mesh into a body group and two door
 * groups. Each public builder first lays down a base model from generic primitives (lofted rings,
 * tubes, discs, boxes, rounded panels and wheels). It then runs an upgrade pass that removes parts
 * by Name and rebuilds them on curved surfaces, and a finishing pass that adds trim. Because these
 * passes find and edit earlier parts by Name, the call order inside Mirage and Microbus matters.
 * Shared profile functions of the longitudinal Z (width, beltline, roof and nose) tie every pass
 * to the same body shape, and warp functions bend points near the ends onto curved nose and tail
 * surfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordeTix.Models;

/// <summary>
/// X is lateral, with sides written as −1 or 1 times a half-width; Y is up; Z is longitudinal, with
/// the nose at the largest Z. Colors maps the material strings used on parts to hex colour strings.
/// </summary>
public static class Factory
{
    /// <summary>
    /// Fills the material table. The Colors field initializer has already run when this body
    /// executes, because C# runs static field initializers before the static constructor body,
    /// whatever their order in the source.
    /// </summary>
    static Factory()
    {
        Colors["aqua"] = "#08acc5"; Colors["white"] = "#e5e6e4"; Colors["blue"] = "#263ab6"; Colors["purple"] = "#793ab0";
        Colors["glass"] = "#233e49"; Colors["chrome"] = "#aebac5"; Colors["black"] = "#171d23"; Colors["cyan"] = "#24f4ff";
        Colors["pink"] = "#ff3d9b"; Colors["red"] = "#cc2948"; Colors["lamp"] = "#fff3bd"; Colors["lens"] = "#bcd3de";
        Colors["rubber"] = "#303c43"; Colors["amber"] = "#f4ac33"; Colors["aquaShade"] = "#0794ad";
    }

    /// <summary>
    /// Mutable dictionary keyed by material name. A material string used on a part but missing here
    /// has no colour entry.
    /// </summary>
    public static readonly Dictionary<string, string> Colors = new();
    /// <summary>
    /// Minimal vector algebra on Point. Every helper builds its result through P, so it returns a
    /// new Point and leaves its arguments unchanged.
    /// </summary>
    private static Point Add(Point a, Point b) => P(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static Point Mul(Point a, float s) => P(a.X * s, a.Y * s, a.Z * s);
    private static Point Sub(Point a, Point b) => Add(a, Mul(b, -1f));
    /// <summary>
    /// Right-handed cross product. Tube, Disc, the lamp code and SurfaceBand use it to build
    /// perpendicular frames and to test which way a face points. Its length is zero for parallel
    /// inputs.
    /// </summary>
    private static Point Cross(Point a, Point b) => P(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// Scales to length 1 by multiplying by the reciprocal of the Euclidean length, so the input
    /// needs a nonzero length for a finite result.
    /// </summary>
    private static Point Unit(Point a) { float length = (float)Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z); return Mul(a, 1f / length); }
    /// <summary>
    /// Smoothly interpolates a table of (key, value) rows whose keys run in descending order, front
    /// to rear for the body tables. Keys at or above the first row return its value, and keys below
    /// the last row return the last value. Example with CarWidth at z = 1.4: z falls between 1.64
    /// and 1.2, t = 0.24/0.44 ≈ 0.545, smoothstep gives ≈ 0.568, and the width is 0.8·0.432 +
    /// 0.845·0.568 ≈ 0.826.
    /// </summary>
    private static float Curve(float z, float[][] values)
    {
        if (z >= values[0][0]) return values[0][1];
        for (int i = 0; i < values.Length - 1; i++)
        {
            if (z >= values[i + 1][0])
            {
                // With descending keys both differences are positive, so t is 0 at the upper key
                // and approaches 1 at the lower key.
                float t = (values[i][0] - z) / (values[i][0] - values[i + 1][0]);
                // Turns t into t·t·(3 − 2t), the smoothstep. It keeps both endpoints and gives
                // zero slope at every row, so the blended curve has no kinks at the stations.
                t *= t * (3 - 2 * t);
                return values[i][1] * (1 - t) + values[i + 1][1] * t;
            }
        }
        return values[^1][1];
    }

    /// <summary>
    /// Skins a sequence of cross-section rings into one part. It caps the first ring, joins point i
    /// of ring k to point i of ring k+1 with quads, and caps the last ring unless openBack leaves
    /// the end open. Rings are expected to share one point count, because ring k's length is used
    /// to index ring k+1.
    /// </summary>
    private static void Loft(List<Part> parts, string name, string material, List<Point[]> rings, bool openBack = false)
    {
        var part = New(parts, name, material); part.Cap(rings[0], false);
        for (int ring = 0; ring < rings.Count - 1; ring++)
            for (int i = 0; i < rings[ring].Length; i++)
            {
                // Wraps from the last point back to the first, so the skin closes around the
                // section.
                int j = (i + 1) % rings[ring].Length;
                part.Quad(rings[ring][i], rings[ring + 1][i], rings[ring + 1][j], rings[ring][j]);
            }
        // The end cap gets the opposite flag from the start cap, because it is seen from the other
        // end of the loft.
        if (!openBack) part.Cap(rings[^1], true);
    }

    /// <summary>
    /// Builds a capped prism with segments sides (eight by default) between a and b. It serves for
    /// straight members and, chained as short pieces, for curved trim. a and b must differ, since
    /// the axis is normalised.
    /// </summary>
    private static void Tube(List<Part> parts, string name, string material, Point a, Point b, float radius, bool wheel = false, int segments = 8)
    {
        Point axis = Unit(Sub(b, a));
        // The helper vector must not lie near the axis or the cross product collapses. Y is used
        // unless the axis is within about 26 degrees of vertical (|Y| ≥ 0.9), in which case X is
        // used.
        Point reference = Math.Abs(axis.Y) < .9f ? P(0, 1, 0) : P(1, 0, 0);
        Point u = Unit(Cross(axis, reference));
        // Together with the axis, u and v form an orthonormal frame. v needs no normalising,
        // because axis and u are perpendicular unit vectors.
        Point v = Cross(axis, u);
        // The wheel flag is passed through to the Part unchanged.
        var part = New(parts, name, material, wheel);
        var ring0 = new Point[segments]; var ring1 = new Point[segments];
        for (int i = 0; i < segments; i++)
        {
            double t = i * Math.PI * 2 / segments;
            // Both end rings use the same offset, so the sides are parallel to the axis and each
            // side quad is a rectangle.
            Point offset = Add(Mul(u, radius * (float)Math.Cos(t)), Mul(v, radius * (float)Math.Sin(t)));
            ring0[i] = Add(a, offset); ring1[i] = Add(b, offset);
        }
        for (int i = 0; i < segments; i++)
        {
            int j = (i + 1) % segments; part.Quad(ring0[i], ring0[j], ring1[j], ring1[i]);
        }
        // The two end caps take opposite flags because they face opposite ends of the tube.
        part.Cap(ring0, true); part.Cap(ring1, false);
    }

    /// <summary>
    /// Flat filled circle of segments points, centred on center in the plane perpendicular to
    /// normal, using the same frame choice as Tube. normal need not have unit length but must not
    /// be zero.
    /// </summary>
    private static void Disc(List<Part> parts, string name, string mat, Point center, Point normal, float radius, bool wheel = false, int segments = 20)
    {
        Point axis = Unit(normal);
        Point reference = Math.Abs(axis.Y) < .9f ? P(0, 1, 0) : P(1, 0, 0);
        // The ring always turns counterclockwise about the normal. Flipping the normal therefore
        // flips the face, and callers such as DetailedWheel pick the facing through the sign of
        // the normal rather than through a flag.
        Point u = Unit(Cross(axis, reference)); Point v = Cross(axis, u);
        var ring = new Point[segments];
        for (int i = 0; i < segments; i++) { double t = i * Math.PI * 2 / segments; ring[i] = Add(center, Add(Mul(u, radius * (float)Math.Cos(t)), Mul(v, radius * (float)Math.Sin(t)))); }
        New(parts, name, mat, wheel).Cap(ring, false);
    }

    /// <summary>
    /// Flat rounded rectangle in the plane of constant z, centred at (x, y), w wide and h high,
    /// with corner radius corner. Each corner contributes four points on a quarter arc, at 0, 30,
    /// 60 and 90 degrees past its start angle. This gives sixteen points running counterclockwise
    /// when seen from +Z, and the straight edges fall between the last point of one arc and the
    /// first of the next. corner must not exceed half of w or of h, or the arcs cross.
    /// </summary>
    private static void FrontPanel(List<Part> parts, string name, string material, float x, float y, float z, float w, float h, float corner)
    {
        var ring = new List<Point>();
        // Each tuple holds the x sign, the y sign and the start angle in degrees for the
        // top-right, top-left, bottom-left and bottom-right corner centres.
        foreach (var centre in new[] { (1f, 1f, 0f), (-1f, 1f, 90f), (-1f, -1f, 180f), (1f, -1f, 270f) })
            for (int i = 0; i < 4; i++)
            {
                double a = (centre.Item3 + i * 30) * Math.PI / 180.0;
                ring.Add(P(x + centre.Item1 * (w / 2 - corner) + corner * (float)Math.Cos(a), y + centre.Item2 * (h / 2 - corner) + corner * (float)Math.Sin(a), z));
            }
        New(parts, name, material).Cap(ring.ToArray(), false);
    }

    /// <summary>
    /// Builds a wheel whose axle runs along X, centred at (x, y, z). It has a three-strip tyre,
    /// plus a sidewall, rim barrel, polished ring, spokes and hub cap stacked on the outer face
    /// only. The outer face is the one away from x = 0, chosen from the sign of x, and x ≤ 0 counts
    /// as the left side. The face layers sit 0.003, 0.005, 0.010, 0.013 and 0.017 beyond half the
    /// width, so no two layers share a plane.
    /// </summary>
    private static void DetailedWheel(List<Part> parts, float x, float y, float z, float radius, float width, bool coach)
    {
        int s = x > 0 ? 1 : -1;
        var tire = New(parts, "RoundedTire", "black", true);
        // Stepped tread and concave side faces, rather than a flat-sided cylinder.
        var offsets = new[] { -width / 2, -width * .36f, width * .36f, width / 2 };
        // The radii 0.84r, r, r and 0.84r at the four offsets make three strips: a sloped
        // shoulder, a flat tread across the middle 72% of the width, and a second shoulder.
        var radii = new[] { radius * .84f, radius, radius, radius * .84f };
        for (int strip = 0; strip < offsets.Length - 1; strip++)
            for (int i = 0; i < 32; i++)
            {
                // There are 32 angular steps around the axle. y uses the cosine and z the sine, so
                // each circle lies in a Y-Z plane.
                double a = i * Math.PI * 2 / 32, b = (i + 1) * Math.PI * 2 / 32;
                tire.Quad(P(x + offsets[strip], y + radii[strip] * (float)Math.Cos(a), z + radii[strip] * (float)Math.Sin(a)),
                    P(x + offsets[strip], y + radii[strip] * (float)Math.Cos(b), z + radii[strip] * (float)Math.Sin(b)),
                    P(x + offsets[strip + 1], y + radii[strip + 1] * (float)Math.Cos(b), z + radii[strip + 1] * (float)Math.Sin(b)),
                    P(x + offsets[strip + 1], y + radii[strip + 1] * (float)Math.Cos(a), z + radii[strip + 1] * (float)Math.Sin(a)));
            }

        // Multiplying by s puts the outer face on the side away from the vehicle centre, and every
        // later layer steps further out from it in the same direction.
        float outer = x + s * (width / 2 + .003f);
        // The sidewall radius of 0.845r just covers the shoulder edge at 0.84r.
        Disc(parts, "TireSidewall", "black", P(outer, y, z), P(s, 0, 0), radius * .845f, true, 32);
        Disc(parts, "RimBarrel", "rubber", P(outer + s * .002f, y, z), P(s, 0, 0), radius * .64f, true, 32);
        var rim = New(parts, "PolishedRim", "chrome", true);
        for (int i = 0; i < 32; i++)
        {
            // a and b span one thirty-second of a turn, π/16 radians.
            double a = i * Math.PI / 16, b = (i + 1) * Math.PI / 16;
            // The ring runs from 0.59 to 0.66 of the radius, a thin band just outside the 0.6-radius
            // spoke tips.
            float outerRadius = radius * .66f, innerRadius = radius * .59f;
            float face = outer + s * .007f;
            var p = new[] { P(face, y + innerRadius * (float)Math.Cos(a), z + innerRadius * (float)Math.Sin(a)), P(face, y + outerRadius * (float)Math.Cos(a), z + outerRadius * (float)Math.Sin(a)),
                P(face, y + outerRadius * (float)Math.Cos(b), z + outerRadius * (float)Math.Sin(b)), P(face, y + innerRadius * (float)Math.Cos(b), z + innerRadius * (float)Math.Sin(b)) };
            // The vertex order is reversed on the left side, so the ring faces outward on both
            // wheels; the spokes below do the same.
            if (s > 0) rim.Quad(p[0], p[1], p[2], p[3]); else rim.Quad(p[3], p[2], p[1], p[0]);
        }
        int spokeCount = coach ? 8 : 7;
        var spokes = New(parts, "AlloySpokes", "chrome", true);
        for (int spoke = 0; spoke < spokeCount; spoke++)
        {
            // Spoke centre angle. The hub corners sit at th ± 0.2 rad on radius 0.13r and the tip
            // corners at th ± 0.105 rad on radius 0.6r. For r = 0.34, each spoke is about 0.018
            // wide at the hub and 0.043 wide at the tip.
            double th = spoke * Math.PI * 2 / spokeCount;
            float hub = radius * .13f;
            float tip = radius * .6f;
            float face = outer + s * .01f;
            var p = new[] {
                P(face, y + hub * (float)Math.Cos(th - .2), z + hub * (float)Math.Sin(th - .2)),
                P(face, y + tip * (float)Math.Cos(th - .105), z + tip * (float)Math.Sin(th - .105)),
                P(face, y + tip * (float)Math.Cos(th + .105), z + tip * (float)Math.Sin(th + .105)),
                P(face, y + hub * (float)Math.Cos(th + .2), z + hub * (float)Math.Sin(th + .2))
            };
            if (s > 0) spokes.Quad(p[0], p[1], p[2], p[3]);
            else spokes.Quad(p[3], p[2], p[1], p[0]);
        }
        // The hub cap covers the inner spoke ends, which reach 0.13r, with a disc of radius 0.16r
        // placed in front of them.
        Disc(parts, "HubCap", "chrome", P(outer + s * .014f, y, z), P(s, 0, 0), radius * .16f, true, 16);
    }

    /// <summary>
    /// Height of the body's lower edge at z. Away from the wheels it is the flat floor. Within
    /// radius of either wheel centre it is the top of a circle of that radius centred at height
    /// centerY, never below floor. For the car (floor 0.39, centre 0.34, radius 0.385, wheels at
    /// ±1.2), a wheel centre gives 0.725, and 0.2 away gives 0.34 + √(0.148 − 0.04) ≈ 0.669.
    /// </summary>
    private static float Arch(float z, float floor, float centerY, float radius, float front, float back)
    {
        float distance = Math.Min(Math.Abs(z - front), Math.Abs(z - back));
        return distance >= radius ? floor : Math.Max(floor, centerY + (float)Math.Sqrt(radius * radius - distance * distance));
    }

    // Width and beltline curves are ordered from front to rear.
    private static float CarWidth(float z) => Curve(z, new[] { new[] { 1.91f, .68f }, new[] { 1.64f, .8f }, new[] { 1.2f, .845f }, new[] { 0f, .835f }, new[] { -1.2f, .84f }, new[] { -1.66f, .79f }, new[] { -1.86f, .71f } });
    /// <summary>
    /// Like CarWidth above, CarBelt reads a Curve table keyed from the nose at 1.91 to the tail at
    /// −1.86. CarWidth returns a half-width that callers mirror with ±. Every car pass reads these
    /// same tables, so separately built parts stay aligned with the body.
    /// </summary>
    private static float CarBelt(float z) => Curve(z, new[] { new[] { 1.91f, .87f }, new[] { 1.6f, .98f }, new[] { .73f, 1.09f }, new[] { -.8f, 1.09f }, new[] { -1.55f, 1.05f }, new[] { -1.86f, .96f } });
    /// <summary>
    /// Point 0.008 outside the body side at height y, used for seams, handles and the sill line
    /// laid on the flank.
    /// </summary>
    private static Point CarSide(int s, float y, float z) => P(s * (CarWidth(z) + .008f), y, z);
    /// <summary>
    /// Point on the upper body surface at fraction f of the half-width from the centreline, offset
    /// above TopY. It is bent by WarpCar so that it also lands on the nose and tail surfaces.
    /// Lamps, wipers and panel gaps use it to sit on the shaped shell.
    /// </summary>
    private static Point CarTop(int side, float z, float f, float offset) => WarpCar(P(side * CarWidth(z) * f, TopY(z, f) + offset, z));

    /// <summary>
    /// Builds a headlamp as two layers draped on the body top, a chrome surround and a lens.
    /// Footprint rows are (z, width fraction) pairs. Each footprint edge forms a triangle with the
    /// centroid, split into 36 small triangles, and every sample point goes through CarTop, so each
    /// layer follows the body surface. Each triangle gets three fresh vertices.
    /// </summary>
    private static void CurvedLamp(List<Part> parts, int side)
    {
        var footprint = new[] { new[] { 1.88f, .42f }, new[] { 1.89f, .78f }, new[] { 1.76f, .96f }, new[] { 1.49f, .98f }, new[] { 1.55f, .77f }, new[] { 1.72f, .6f } };
        // The chrome perimeter follows the actual body top rather than a flat plate.
        float centerZ = 0f, centerF = 0f;
        // The centroid is the plain average of the six footprint rows, in (z, width fraction)
        // space.
        foreach (var item in footprint) { centerZ += item[0] / footprint.Length; centerF += item[1] / footprint.Length; }
        for (int layer = 0; layer < 2; layer++)
        {
            // Layer 0 is the chrome surround and layer 1 the lens.
            var lamp = New(parts, layer == 0 ? "LampPerimeter" : "SweptHeadlamp", layer == 0 ? "chrome" : "lens");
            for (int edge = 0; edge < footprint.Length; edge++)
            {
                var a = footprint[edge]; var b = footprint[(edge + 1) % footprint.Length];
                Func<float, float, Point> point = (u, v) =>
                {
                    // Point inside the triangle (centroid, a, b): u moves toward a and v toward b,
                    // and u + v ≤ 1 covers the whole triangle.
                    float zz = centerZ + u * (a[0] - centerZ) + v * (b[0] - centerZ);
                    float ff = centerF + u * (a[1] - centerF) + v * (b[1] - centerF);
                    // Scales the surround 3.5% outward from the centroid, so a chrome rim shows
                    // around the lens. The lens sits 0.013 above the surface against the
                    // surround's 0.008, so it lies above the surround where they overlap.
                    if (layer == 0) { zz = centerZ + (zz - centerZ) * 1.035f; ff = centerF + (ff - centerF) * 1.035f; }
                    return CarTop(side, zz, ff, layer == 0 ? .008f : .013f);
                };
                // Appends one triangle, swapping its last two indices when needed so that its
                // geometric normal points up (+Y).
                Action<Point, Point, Point> emit = (p, q, r) => { int baseIndex = lamp.Vertices.Count; lamp.Vertices.AddRange(new[] { p, q, r }); bool up = Cross(Sub(q, p), Sub(r, p)).Y > 0; lamp.Triangles.AddRange(up ? new[] { baseIndex, baseIndex + 1, baseIndex + 2 } : new[] { baseIndex, baseIndex + 2, baseIndex + 1 }); };
                // Triangular fan from the lamp centre produces a convex section
                // while both the perimeter and the main lens follow the body.
                for (int row = 0; row < 6; row++)
                    for (int col = 0; col < 6 - row; col++)
                    {
                        // Row r has 6 − r upward triangles and 5 − r downward ones, which gives 36
                        // per edge and 216 per layer for the six-point footprint.
                        float u = row / 6f, v = col / 6f;
                        const float step = 1f / 6f;
                        emit(point(u, v), point(u + step, v), point(u, v + step));
                        if (row + col < 5) emit(point(u + step, v), point(u + step, v + step), point(u, v + step));
                    }
            }
        }
    }

    /// <summary>
    /// Returns the car's parts. The base model comes first. UpgradeMirage then deletes the listed
    /// parts by name, rebuilds the body and glass, and bends the front trim onto the nose.
    /// FinishMirage adds further trim.
    /// </summary>
    public static List<Part> Mirage()
    {
        var parts = new List<Part>();
        // Body, skirts, and the usable cabin are a rounded capsule with tapered ends.
        var rings = new List<Point[]>();
        // There are 81 rings from z = 1.91 downward in steps of 0.047125, so the last ring sits at
        // 1.91 − 80·0.047125 = −1.86.
        for (int i = 0; i <= 80; i++)
        {
            float z = 1.91f - i * .047125f, width = CarWidth(z), belt = CarBelt(z), arch = Arch(z, .39f, .34f, .385f, 1.2f, -1.2f);
            // The shoulder rises 0.018 above the beltline ahead of z = 0.72 and 0.025 behind it;
            // TopY uses the same step.
            float shoulder = belt + (z > .72f ? .018f : .025f);
            // Each ring has 13 points: two floor points, then up the right side through the arch
            // height and the beltline, across the shoulder to the centre, and down the left. The
            // Max keeps the flank point at least 0.05 above the wheel arch.
            rings.Add(new[] { P(-width * .79f, .36f, z), P(width * .79f, .36f, z), P(width * .98f, arch, z), P(width, Math.Max(arch + .05f, belt - .15f), z),
                P(width * .965f, belt - .035f, z), P(width * .88f, belt, z), P(width * .45f, shoulder, z), P(0, shoulder + .012f, z), P(-width * .45f, shoulder, z),
                P(-width * .88f, belt, z), P(-width * .965f, belt - .035f, z), P(-width, Math.Max(arch + .05f, belt - .15f), z), P(-width * .98f, arch, z) });
        }
        // This body is deleted again by UpgradeMirage, which builds a new RoundedAquaBody with
        // NewCarShell.
        Loft(parts, "RoundedAquaBody", "aqua", rings);
        // Curved glass/hatchback plates meet the tapered Mirage nose and tail.
        Hull(parts, "CabinGlazing", "glass", new[] { new[] { .79f, .765f, 1.075f, .735f, 1.115f }, new[] { .59f, .785f, 1.075f, .705f, 1.25f },
            new[] { .13f, .785f, 1.075f, .64f, 1.495f }, new[] { -.47f, .785f, 1.075f, .645f, 1.52f }, new[] { -1.01f, .775f, 1.075f, .64f, 1.495f },
            new[] { -1.57f, .725f, 1.045f, .675f, 1.15f } }, false);
        var hatchRoof = new List<Point[]>();
        // Each row is (z, half-width, height) for one station of the hatch roof.
        foreach (var item in new[] { new[] { .15f, .635f, 1.495f }, new[] { -.15f, .65f, 1.54f }, new[] { -.7f, .65f, 1.54f }, new[] { -1.03f, .635f, 1.495f } })
        {
            float z = item[0], half = item[1], y = item[2];
            // A seven-point section: a thin flat base with a crown rising 0.055 above the base
            // height at the centre.
            hatchRoof.Add(new[] { P(-half, y - .012f, z), P(half, y - .012f, z), P(half, y + .015f, z), P(half * .72f, y + .042f, z), P(0, y + .055f, z), P(-half * .72f, y + .042f, z), P(-half, y + .015f, z) });
        }
        Loft(parts, "CurvedHatchRoof", "aqua", hatchRoof, false);
        foreach (int side in new[] { -1, 1 })
        {
            // Straight pillar tubes from the beltline up to the roof corners. UpgradeMirage later
            // deletes them by name and replaces them with CurvedPillars.
            Tube(parts, "APillar", "aqua", P(side * .77f, 1.083f, .79f), P(side * .65f, 1.5f, .13f), .029f, false, 8);
            Tube(parts, "RearPillar", "aqua", P(side * .65f, 1.5f, -1.01f), P(side * .735f, 1.07f, -1.57f), .035f, false, 8);
            Tube(parts, "BPillar", "black", P(side * .79f, 1.09f, -.33f), P(side * .654f, 1.525f, -.33f), .027f, false, 8);
            Tube(parts, "WindowSill", "rubber", P(side * .792f, 1.087f, .72f), P(side * .788f, 1.087f, -1.34f), .013f, false, 8);
            Tube(parts, "RoofGutter", "aquaShade", P(side * .643f, 1.506f, .13f), P(side * .643f, 1.506f, -1.01f), .011f, false, 8);
            // The door seams at z −0.32 and −1.49 run from just above the wheel arch, never below
            // 0.45, up to 1.055.
            foreach (float z in new[] { -.32f, -1.49f })
                Tube(parts, "DoorSeam", "aquaShade", CarSide(side, Math.Max(.45f, Arch(z, .39f, .34f, .385f, 1.2f, -1.2f) + .03f), z), CarSide(side, 1.055f, z), .004f, false, 8);
            foreach (float z in new[] { -.16f, -1.09f })
            {
                // The chrome handle is shorter (0.15 against 0.19) and 0.005 further out than its
                // recess, so it sits inside the recess outline.
                Tube(parts, "HandleRecess", "aquaShade", CarSide(side, 1.005f, z - .095f), CarSide(side, 1.005f, z + .095f), .022f, false, 8);
                Tube(parts, "SatinDoorHandle", "chrome", CarSide(side, 1.01f, z - .075f), CarSide(side, 1.01f, z + .075f), .012f, false, 8);
            }
            Tube(parts, "MirrorStem", "black", P(side * .775f, 1.14f, .61f), P(side * .91f, 1.17f, .61f), .023f, false, 8);
            Hull(parts, "RoundedMirror", "aqua", new[] { new[] { .74f, .035f, 1.105f, .03f, 1.2f }, new[] { .68f, .105f, 1.09f, .09f, 1.23f }, new[] { .5f, .09f, 1.1f, .08f, 1.21f } }, false);
            // Hull builds the mirror centred on x = 0 and appends exactly one part, so parts[^1]
            // is that mirror. Its vertices are then shifted sideways to x = side·0.93, level with
            // the mirror glass.
            var mirror = parts[^1];
            for (int i = 0; i < mirror.Vertices.Count; i++) { var point = mirror.Vertices[i]; point.X += side * .93f; mirror.Vertices[i] = point; }
            Disc(parts, "MirrorGlass", "chrome", P(side * .93f, 1.16f, .496f), P(0, 0, -1), .065f, false, 20);
            // Fender lips follow the body width around a clear-gap wheel arc,
            // so the body never appears to cut through the tire.
            foreach (float z in new[] { 1.2f, -1.2f })
            {
                DetailedWheel(parts, side * .79f, .34f, z, .34f, .2f, false);
                // Sixteen tube segments trace a half circle of radius 0.385 over the wheel, with
                // angle 0 at the front and π at the rear. Each end takes x from CarWidth at its
                // own z, so the lip hugs the flank as the width changes.
                for (int i = 0; i < 16; i++)
                {
                    double a = i * Math.PI / 16, b = (i + 1) * Math.PI / 16;
                    float za = z + .385f * (float)Math.Cos(a), zb = z + .385f * (float)Math.Cos(b);
                    Tube(parts, "FenderLip", "aquaShade", P(side * (CarWidth(za) + .014f), .34f + .385f * (float)Math.Sin(a), za), P(side * (CarWidth(zb) + .014f), .34f + .385f * (float)Math.Sin(b), zb), .009f, false, 8);
                }
            }
            CurvedLamp(parts, side);
            // Socket, ring and lens are stacked 0.004 apart in z, each smaller than the one
            // behind, so each stays visible around the next.
            Disc(parts, "FogLampSocket", "black", P(side * .61f, .56f, 1.91f), P(0,0,1), .074f, false, 20);
            Disc(parts, "FogLampRing", "chrome", P(side * .61f, .56f, 1.914f), P(0,0,1), .057f, false, 20);
            Disc(parts, "FogLampLens", "lens", P(side * .61f, .56f, 1.918f), P(0,0,1), .046f, false, 20);
            Box(parts, "RearLamp", "red", side * .686f, .985f, -1.838f, .115f, .255f, .055f);
            Box(parts, "RearReverseLamp", "lens", side * .687f, .955f, -1.869f, .088f, .047f, .009f);
            Tube(parts, "SillContour", "aquaShade", CarSide(side, .41f, .75f), CarSide(side, .41f, -.75f), .015f, false, 8);
        }
        // The intake rim and intake are flat panels at first. UpgradeMirage refills them on the
        // FrontZ surface.
        FrontPanel(parts, "LowerIntakeRim", "aquaShade", 0, .6f, 1.926f, 1.09f, .265f, .065f);
        FrontPanel(parts, "LowerIntake", "black", 0, .6f, 1.93f, 1.01f, .215f, .055f);
        for (int i = 0; i < 4; i++) Tube(parts, "GrilleSlat", "rubber", P(-.46f, .533f + i*.044f, 1.934f), P(.46f, .533f + i*.044f, 1.934f), .006f);
        FrontPanel(parts, "UpperIntake", "black", 0, .855f, 1.933f, .43f, .039f, .012f);
        foreach (int side in new[] { -1, 1 }) Tube(parts, "Wiper", "black", P(side*.1f, 1.12f, .8f), P(side*.5f, 1.155f, .735f), .008f, false, 8);
        Box(parts, "RearLicensePlate", "white", 0, .69f, -1.872f, .33f, .105f, .012f);
        Tube(parts, "RearHatchTrim", "chrome", P(-.25f, .87f, -1.872f), P(.25f, .87f, -1.872f), .01f, false, 8);
        // UpgradeMirage needs the base parts above, since it deletes some by name and reshapes
        // others in place. FinishMirage comes after it because its trim sits on the rebuilt shell.
        UpgradeMirage(parts);
        FinishMirage(parts);
        return parts;
    }

    /// <summary>
    /// Z of the nose surface at (x, y). It is 1.91 at the centre and falls back quadratically to
    /// 1.77 at x = ±0.7. A 0.012 bulge at y = 0.62 fades to zero 0.3 above and below. Example: x =
    /// 0.35, y = 0.62 gives 1.91 − 0.035 + 0.012 = 1.887.
    /// </summary>
    private static float FrontZ(float x, float y) => 1.91f - .14f * (x / .7f) * (x / .7f) + .012f * (1f - (y - .62f) * (y - .62f) / .09f);
    /// <summary>
    /// Tail surface: −1.86 at the centre, curving forward to −1.76 at x = ±0.73.
    /// </summary>
    private static float RearZ(float x) => -1.86f + .1f * (x / .73f) * (x / .73f);
    /// <summary>
    /// Bends only the end zones. Above z = 1.48 a point moves toward the nose surface, and below z
    /// = −1.5 toward the tail surface. The smoothstep weight is 0 at the zone start and 1 at 1.91
    /// or −1.86, where the point lands exactly on FrontZ or RearZ. Example: z = 1.695 is halfway
    /// into the front zone, so the weight is 0.5 and the point moves half of FrontZ(x, y) − 1.91.
    /// Points between −1.5 and 1.48 come back unchanged.
    /// </summary>
    private static Point WarpCar(Point p)
    {
        if (p.Z > 1.48f) { float ease = (p.Z - 1.48f) / .43f; ease = ease * ease * (3 - 2 * ease); p.Z += (FrontZ(p.X, p.Y) - 1.91f) * ease; }
        else if (p.Z < -1.5f) { float ease = (-p.Z - 1.5f) / .36f; ease = ease * ease * (3 - 2 * ease); p.Z += (RearZ(p.X) + 1.86f) * ease; }
        return p;
    }

    /// <summary>
    /// Height of the upper body at z and width fraction f, where 0 is the centre and 1 the edge. It
    /// is the beltline plus the shoulder step and a 0.012 crown, minus a gentle 0.03·f² and a sharp
    /// 0.09·f¹⁰ roll-off. The f¹⁰ term is about 0.001 at f = 0.5 but 0.022 at f = 0.87, so the top
    /// stays nearly flat and rounds only near the sides. At f = 1 the top is 0.083 to 0.09 below
    /// the beltline.
    /// </summary>
    private static float TopY(float z, float f)
    {
        return CarBelt(z) + (z > .72f ? .018f : .025f) + .012f - .03f * f * f - .09f * (float)Math.Pow(f, 10);
    }

    /// <summary>
    /// Fills a closed ring like a cap, but on a curved surface. The ring is fanned from its vertex
    /// average, each fan triangle is split into 7 rows (49 small triangles per edge), and every
    /// sample point goes through map before it is stored. reverse swaps two indices in each
    /// triangle to flip the facing. Vertices are not shared between triangles.
    /// </summary>
    private static void ParamCap(Part part, Point[] ring, Func<Point, Point> map, bool reverse)
    {
        var center = P(0, 0, 0);
        // The centre is the average of the ring points. An empty ring adds nothing, because the
        // edge loop below never runs.
        foreach (var p in ring) center = Add(center, Mul(p, 1f / ring.Length));
        foreach (int k in Enumerable.Range(0, ring.Length))
        {
            var a = ring[k]; var b = ring[(k + 1) % ring.Length];
            // at(u, v) is a point in the triangle (center, a, b) before mapping, so the
            // subdivision is laid out flat and only then bent.
            Func<float, float, Point> at = (u, v) => map(Add(center, Add(Mul(Sub(a, center), u), Mul(Sub(b, center), v))));
            Action<Point, Point, Point> emit = (p, q, r) => { int i = part.Vertices.Count; part.Vertices.AddRange(new[] { p, q, r }); part.Triangles.AddRange(reverse ? new[] { i, i + 2, i + 1 } : new[] { i, i + 1, i + 2 }); };
            const int subdivisions = 7;
            for (int r = 0; r < subdivisions; r++)
                for (int c = 0; c < subdivisions - r; c++)
                {
                    float u = r / (float)subdivisions, v = c / (float)subdivisions, step = 1f / subdivisions;
                    emit(at(u, v), at(u + step, v), at(u, v + step));
                    // The downward triangles fill the gaps between the upward ones; there are none
                    // in the last cell of each row.
                    if (r + c < subdivisions - 1) emit(at(u + step, v), at(u + step, v + step), at(u, v + step));
                }
        }
    }

    /// <summary>
    /// A Loft that passes every vertex through map, so a straight stack of rings becomes a bent
    /// surface. The caps use ParamCap, so they bend with the surface instead of cutting straight
    /// across the warped end.
    /// </summary>
    private static void WarpedLoft(List<Part> parts, string name, string material, List<Point[]> rings, Func<Point, Point> map, bool openBack = false)
    {
        var part = New(parts, name, material);
        for (int ring = 0; ring < rings.Count - 1; ring++)
            for (int i = 0; i < rings[ring].Length; i++)
            {
                int j = (i + 1) % rings[ring].Length;
                part.Quad(map(rings[ring][i]), map(rings[ring + 1][i]), map(rings[ring + 1][j]), map(rings[ring][j]));
            }
        ParamCap(part, rings[0], map, false);
        if (!openBack) ParamCap(part, rings[^1], map, true);
    }

    /// <summary>
    /// Smooth profile through (z, value) stations listed in descending z, used for the roof height
    /// and width. Within a span it evaluates a cubic Hermite curve whose end slopes come from the
    /// neighbouring stations; the first and last spans reuse their own end station. The result is
    /// then clamped between the span's two values. Outside the table the first or last value is
    /// held.
    /// </summary>
    private static float Profile(float z, float[][] points)
    {
        if (z >= points[0][0]) return points[0][1];
        for (int i = 0; i < points.Length - 1; i++)
        {
            if (z >= points[i + 1][0])
            {
                // Catmull-Rom through neighbouring stations gives a smooth roof arc
                // rather than a segmented longitudinal profile.
                int before = Math.Max(0, i - 1), after = Math.Min(points.Length - 1, i + 2);
                // For descending stations both span and z − z_i are negative, so t still runs from
                // 0 to 1. The slopes are per unit z, so multiplying them by span turns them into
                // changes across the whole span.
                float span = points[i + 1][0] - points[i][0];
                float t = (z - points[i][0]) / span;
                float startSlope = (points[i + 1][1] - points[before][1]) / (points[i + 1][0] - points[before][0]);
                float endSlope = (points[after][1] - points[i][1]) / (points[after][0] - points[i][0]);
                float h = (2 * t*t*t - 3 * t*t + 1) * points[i][1] + (t*t*t - 2 * t*t + t) * span * startSlope + (-2 * t*t*t + 3 * t*t) * points[i+1][1] + (t*t*t - t*t) * span * endSlope;
                // The clamp stops overshoot. For example, in the span from 1.27 to 1.465 any value
                // the cubic pushes above 1.465 is cut back to 1.465, so the roof never rises above
                // a station height.
                return Math.Max(Math.Min(points[i][1], points[i + 1][1]), Math.Min(Math.Max(points[i][1], points[i + 1][1]), h));
            }
        }
        return points[^1][1];
    }

    /// <summary>
    /// Roof crown height and roof half-width, read from the station tables at the end of the class.
    /// </summary>
    private static float RoofY(float z) => Profile(z, RoofHeight);
    private static float RoofW(float z) => Profile(z, RoofWidth);
    /// <summary>
    /// Point on the side window surface at longitudinal z. t = 0 is the glass sill, at fixed height
    /// 1.02 and the belt width; t = 1 is the roof edge, at RoofY and RoofW. The width blends
    /// linearly and adds an outward bow of 0.012·sin(πt), largest at t = 0.5. Example z = 0.13:
    /// belt width ≈ 0.785, roof width 0.64, roof height 1.465, so t = 0.5 gives x ≈ 0.724 and y ≈
    /// 1.243.
    /// </summary>
    private static Point SideGlass(int side, float t, float z)
    {
        float beltWidth = Curve(z, new[] { new[] { .81f, .77f }, new[] { .3f, .785f }, new[] { -1f, .78f }, new[] { -1.57f, .735f } });
        float beltY = 1.02f; float roofY = RoofY(z); float roofWidth = RoofW(z);
        float width = beltWidth + (roofWidth - beltWidth) * t + .012f * (float)Math.Sin(t * Math.PI);
        return P(side * width, beltY + (roofY - beltY) * t, z);
    }

    /// <summary>
    /// Builds the replacement car body, the glass and the roof dome from the shared profile
    /// functions. Pillars, seals and bands built later from the same functions therefore land on
    /// these surfaces.
    /// </summary>
    private static void NewCarShell(List<Part> parts)
    {
        // Replace the ring body entirely with a warped superellipsoid. The
        // underside is closed and the roof crown rises toward the centreline.
        var rings = new List<Point[]>();
        // There are 101 rings from 1.91 to −1.86 in steps of 0.0377. Each has 25 points: two floor
        // points, the right arch and mid-flank, 19 top samples from the right edge to the left
        // edge, then the left mid-flank and arch.
        for (int i = 0; i <= 100; i++)
        {
            float z = 1.91f - i * 3.77f / 100f, width = CarWidth(z), arch = Arch(z, .39f, .34f, .385f, 1.2f, -1.2f), top = TopY(z, 1f);
            var ring = new List<Point> { P(-width * .78f, .36f, z), P(width * .78f, .36f, z), P(width * .98f, arch, z), P(width*1.001f, (arch + top) * .5f, z) };
            // The samples are dense near ±1, so the fast-falling f¹⁰ term in TopY has enough
            // points to show its rounded edge.
            foreach (float unit in new[] { 1f, .97f, .93f, .87f, .78f, .66f, .52f, .34f, .16f, 0f, -.16f, -.34f, -.52f, -.66f, -.78f, -.87f, -.93f, -.97f, -1f })
                ring.Add(P(width * unit, TopY(z, Math.Abs(unit)), z));
            ring.Add(P(-width*1.001f, (arch + top) * .5f, z));
            ring.Add(P(-width * .98f, arch, z));
            rings.Add(ring.ToArray());
        }
        // The body is warped by WarpCar and closed at both ends with ParamCap caps.
        WarpedLoft(parts, "RoundedAquaBody", "aqua", rings, WarpCar, false);

        // Glass wraps over the roof contour.
        var glass = new List<Point[]>();
        // There are 71 rings from z = 0.81 back to −1.57, with 19 points each. In order: the two
        // sill points, five samples up the right side, seven across the crown raised by up to
        // 0.055 at the centre, and five down the left side.
        for (int i = 0; i <= 70; i++)
        {
            float z = .81f - i * 2.38f / 70f;
            var ring = new List<Point> { SideGlass(-1, 0, z), SideGlass(1, 0, z) };
            foreach (float t in new[] { .12f, .35f, .6f, .82f, 1f }) ring.Add(SideGlass(1, t, z));
            float width = RoofW(z), roofY = RoofY(z);
            foreach (float u in new[] { .8f, .6f, .35f, 0f, -.35f, -.6f, -.8f }) ring.Add(P(width * u, roofY + .055f * (1 - u * u), z));
            foreach (float t in new[] { 1f, .82f, .6f, .35f, .12f }) ring.Add(SideGlass(-1, t, z));
            glass.Add(ring.ToArray());
        }
        // A plain Loft: the glass is not warped, and its two end caps close it.
        Loft(parts, "CabinGlazing", "glass", glass);

        // The roof uses the same profile and cross-section, so it flows
        // convexly with the curved windows.
        var dome = New(parts, "BubbleRoofBody", "aqua");
        // A 50 by 28 open grid of quads from z = 0.14 to −1.03. It uses the glass crown formula
        // plus 0.009, so the painted roof lies just above the glass over that length.
        for (int i = 0; i < 50; i++)
        {
            float z0 = .14f - i * 1.17f / 50f, z1 = .14f - (i + 1) * 1.17f / 50f;
            for (int j = 0; j < 28; j++)
            {
                float x0 = -1 + j * 2f / 28, x1 = -1 + (j + 1) * 2f / 28;
                Func<float, float, Point> p = (x, z) => P(RoofW(z)*x, RoofY(z) + .055f*(1-x*x) + .009f, z);
                dome.Quad(p(x0, z0), p(x1, z0), p(x1, z1), p(x0, z1));
            }
        }
    }

    /// <summary>
    /// Adds trim for one side along the glass and roof curves. The A-pillar and rear pillar are 12
    /// short tubes each along the top edge of the side glass, and the B-pillar is 8 tubes at z =
    /// −0.33. Rubber seals run across the roof at both ends of the dome, plus a hood gap line. Each
    /// curve is a chain of straight tubes, each with its own caps.
    /// </summary>
    private static void CurvedPillars(List<Part> parts, int side)
    {
        foreach (var section in new[] { new[] { .81f, .14f }, new[] { -1.02f, -1.57f } })
            for (int i = 0; i < 12; i++)
            {
                // a and b are consecutive twelfths of the section, running from its first z to its
                // second.
                float a = section[0] + (section[1] - section[0]) * i / 12, b = section[0] + (section[1] - section[0]) * (i + 1) / 12;
                var p = SideGlass(side, 1, a); var q = SideGlass(side, 1, b);
                p.Y += .006f; q.Y += .006f;
                Tube(parts, "CurvedPillar", "aqua", p, q, .024f, false, 10);
            }

        // Vertical cabin framing from waist to roof, following the same
        // contour instead of using a straight replacement strip.
        for (int i = 0; i < 8; i++)
        {
            // The B-pillar climbs the side glass from sill (t = 0) to roof edge (t = 1) in
            // eighths, 0.006 outboard of the glass.
            var a = SideGlass(side, i / 8f, -.33f); var b = SideGlass(side, (i + 1) / 8f, -.33f);
            a.X += side * .006f; b.X += side * .006f;
            Tube(parts, "BPillar", "black", a, b, .023f, false, 8);
        }

        foreach (float rail in new[] { .14f, -1.03f })
            for (int i = 0; i < 22; i++)
            {
                // The seals at z = 0.14 and −1.03 sit on the dome's front and rear edges, 0.013
                // above the crown and so 0.004 above the dome.
                float t0 = -1 + i * 2f / 22, t1 = -1 + (i+1) * 2f / 22;
                Tube(parts, "RoofSeal", "rubber", P(RoofW(rail) * t0, RoofY(rail) + .055f * (1-t0*t0) + .013f, rail),
                    P(RoofW(rail) * t1, RoofY(rail) + .055f * (1-t1*t1) + .013f, rail), .004f, false, 8);
            }
        for (int i = 0; i < 20; i++)
        {
            // The gap line runs from z = 0.75 to 1.63 at width fraction 0.83. CarTop warps it, so
            // its front end follows the nose.
            float z0 = .75f + i * .88f / 20, z1 = .75f + (i+1) * .88f / 20;
            Tube(parts, "HoodPanelGap", "aquaShade", CarTop(side, z0, .83f, .007f), CarTop(side, z1, .83f, .007f), .003f, false, 8);
        }
    }

    private static void UpgradeMirage(List<Part> parts)
    {
        var replaced = new HashSet<string> { "RoundedAquaBody", "CabinGlazing", "CurvedHatchRoof", "APillar", "RearPillar", "BPillar", "RoofGutter", "Wiper", "GrilleSlat", "RearLamp", "RearReverseLamp" };
        // The removal runs before NewCarShell and CurvedPillars. The new parts that reuse removed
        // names (RoundedAquaBody, CabinGlazing, BPillar, Wiper) are therefore kept.
        parts.RemoveAll(p => replaced.Contains(p.Name));
        NewCarShell(parts);
        foreach (int side in new[] { -1, 1 })
        {
            CurvedPillars(parts, side);
            Tube(parts, "Wiper", "black", CarTop(side, .76f, .12f, .01f), CarTop(side, .7f, .63f, .012f), .007f, false, 8);
        }
        var frontParts = new HashSet<string> { "LowerIntakeRim", "LowerIntake", "GrilleSlat", "UpperIntake", "FogLampSocket", "FogLampRing", "FogLampLens" };
        foreach (Part part in parts)
        {
            if (frontParts.Contains(part.Name))
            {
                // Moves each point onto FrontZ while keeping its original depth offset from the
                // flat 1.91 plane. Parts whose names start with "Fog" go a further 0.015 forward.
                Func<Point, Point> map = p => { p.Z = FrontZ(p.X, p.Y) + (p.Z - 1.91f) + (part.Name.StartsWith("Fog") ? .015f : 0f); return p; };
                // Flat panels are refilled so their whole face bends with the nose. The remaining
                // front parts only have their vertices moved.
                if (part.Name is "LowerIntakeRim" or "LowerIntake" or "UpperIntake")
                {
                    // Preserve planar panels by building closed warped loops.
                    var ring = part.Vertices.Skip(1).ToArray();
                    // Every stored vertex but the first becomes the outline ring, and the panel is
                    // refilled with ParamCap so its interior follows FrontZ rather than staying a
                    // flat plate.
                    part.Vertices.Clear(); part.Triangles.Clear();
                    ParamCap(part, ring, map, false);
                }
                else
                    for (int i = 0; i < part.Vertices.Count; i++) part.Vertices[i] = map(part.Vertices[i]);
            }
            if (part.Name is "RearLamp" or "RearReverseLamp")
            {
                for (int i = 0; i < part.Vertices.Count; i++)
                {
                    var p = part.Vertices[i];
                    float old = part.Name == "RearLamp" ? -1.838f : -1.869f;
                    p.Z = RearZ(p.X) - .015f + (p.Z - old) + (part.Name == "RearReverseLamp" ? -.028f : 0f);
                    part.Vertices[i] = p;
                }
            }
        }
        // Four rows of 12 short tubes follow the nose at FrontZ + 0.026.
        for (int row = 0; row < 4; row++)
            for (int i = 0; i < 12; i++)
            {
                float x0 = -.46f + i * .92f / 12, x1 = -.46f + (i + 1) * .92f / 12, y = .533f + row * .044f;
                Tube(parts, "CurvedGrilleSlat", "rubber", P(x0, y, FrontZ(x0, y) + .026f), P(x1, y, FrontZ(x1, y) + .026f), .006f, false, 8);
            }
        // Headlamp reflector and projector, rear lamp inset and reversing strip.
        foreach (int side in new[] { -1, 1 })
        {
            // These locals are passed to CarTop by position: the one named y is the longitudinal
            // position and the one named z is the width fraction.
            float y = 1.73f, z = .7f;
            var a = CarTop(side, y, z, .017f);
            // The normal comes from finite differences: the cross product of small steps along z
            // and along the width fraction. It is normalised and then flipped if it points down.
            var normal = Unit(Cross(Sub(CarTop(side, y + .005f, z, .017f), a), Sub(CarTop(side, y, z + .005f, .017f), a)));
            if (normal.Y < 0) normal = Mul(normal, -1);
            // The reflector and projector are pushed 0.003 and 0.007 along the normal, so the
            // projector sits in front of the reflector and both sit clear of the lens.
            Disc(parts, "HeadlampReflector", "chrome", Add(a, Mul(normal, .003f)), normal, .052f, false, 20);
            Disc(parts, "HeadlampProjector", "lens", Add(a, Mul(normal, .007f)), normal, .033f, false, 20);
            {
                var inset = New(parts, "RearLampInset", "red");
                var ring = new[] { P(side * .57f, .91f, 0), P(side * .7f, .86f, 0), P(side * .7f, .73f, 0), P(side * .58f, .73f, 0), P(side * .55f, .8f, 0) };
                // Each ring point is placed 0.014 behind the tail surface at its own x, so the
                // flat inset follows the tail's curve.
                for (int i = 0; i < ring.Length; i++) { var p = ring[i]; p.Z = RearZ(p.X) - .014f; ring[i] = p; }
                // The mirrored ring runs the other way round on the left, so the cap flag depends
                // on side to keep both insets facing the same way.
                inset.Cap(ring, side < 0);
            }
            Tube(parts, "ReverseStrip", "lens", P(side * .59f, .79f, RearZ(side * .59f) - .022f), P(side * .66f, .79f, RearZ(side * .66f) - .022f), .007f, false, 8);
        }
    }

    /// <summary>
    /// Coach half-width as a Curve table from the nose at 3.22 to the tail at −3.2. It widens from
    /// 0.91 at the nose to about 1.045 along the sides.
    /// </summary>
    private static float CoachWidth(float z) => Curve(z, new[] { new[] { 3.22f, .91f }, new[] { 2.94f, 1.015f }, new[] { 2.6f, 1.045f }, new[] { -2.96f, 1.04f }, new[] { -3.2f, .995f } });
    /// <summary>
    /// Coach beltline, dropping from 1.43 at the nose to a constant 1.3 from z = 2.6 back.
    /// </summary>
    private static float CoachBelt(float z) => Curve(z, new[] { new[] { 3.22f, 1.43f }, new[] { 2.92f, 1.32f }, new[] { 2.6f, 1.3f }, new[] { -3.2f, 1.3f } });
    /// <summary>
    /// Nose surface for the coach: 3.22 at the centre and 0.12 further back at x = ±0.93. A 0.008
    /// bulge at y = 0.9 fades to zero where (y − 0.9)² = 0.3, about 0.55 above and below.
    /// </summary>
    private static float CoachFront(float x, float y) => 3.22f - .12f * (x / .93f) * (x / .93f) + .008f * (1f - (y - .9f) * (y - .9f) / .3f);
    /// <summary>
    /// Front-only version of WarpCar. Above z = 2.8 points blend by smoothstep toward CoachFront
    /// and reach it fully at 3.22; the tail is left flat.
    /// </summary>
    private static Point WarpCoach(Point p)
    {
        if (p.Z > 2.8f) { float ease = (p.Z - 2.8f) / .42f; ease = ease * ease * (3 - 2 * ease); p.Z += (CoachFront(p.X, p.Y) - 3.22f) * ease; }
        return p;
    }

    /// <summary>
    /// Uniform Catmull-Rom curve through (z, value) stops listed in ascending z, unlike Curve and
    /// Profile. It finds the first stop at or beyond z and evaluates the spline from the stop
    /// before it, duplicating an end value where a neighbour is missing. The curve passes through
    /// every stop but is not clamped, so between stops it can swing past them. z below the first
    /// stop returns the first value, because t is clamped to 0, and z beyond the last stop returns
    /// the last value.
    /// </summary>
    private static float Flow(float z, float[][] stops)
    {
        for (int i = 0; i < stops.Length - 1; i++)
            if (z <= stops[i+1][0])
            {
                float t = Math.Max(0, (z - stops[i][0]) / (stops[i+1][0] - stops[i][0]));
                float p0 = stops[Math.Max(0,i-1)][1], p1 = stops[i][1], p2 = stops[i+1][1], p3 = stops[Math.Min(stops.Length-1,i+2)][1];
                // This gives p1 at t = 0 and p2 at t = 1. With the coach stops, z = −2.5 returns
                // exactly 1.08.
                return .5f * (2*p1 + (-p0+p2)*t + (2*p0-5*p1+4*p2-p3)*t*t + (-p0+3*p1-3*p2+p3)*t*t*t);
            }
        return stops[^1][1];
    }

    /// <summary>
    /// Replaces the base coach's body, glass, roof, livery and several front pieces with curved
    /// versions, and projects front details onto CoachFront. The base parts must already exist,
    /// since they are removed or edited by Name.
    /// </summary>
    private static void UpgradeCoach(List<Part> parts)
    {
        var replaced = new HashSet<string> { "LowerBusBody", "WindowShell", "Roof", "FlowingLivery", "WindshieldPillar", "WindshieldDivision", "FrontWiper", "RoofVent" };
        parts.RemoveAll(p => replaced.Contains(p.Name));

        // One shell from bumpers, flat floor and rounded upper sides to the
        // beltline.
        var rings = new List<Point[]>();
        // There are 121 rings from z = 3.22 to −3.2 in steps of 0.0535, with 17 points each:
        // floor, arch, mid-flank, eleven top samples and the mirrored arch. The loft is warped by
        // WarpCoach and left open at the back.
        for (int i = 0; i <= 120; i++)
        {
            float z = 3.22f - i * 6.42f / 120, width = CoachWidth(z), arch = Arch(z, .43f, .46f, .5f, 2.01f, -1.96f), belt = CoachBelt(z);
            var ring = new List<Point> { P(-width * .88f, .42f, z), P(width * .88f, .42f, z), P(width * .99f, arch, z), P(width*1.003f, (arch + belt - .08f) * .5f, z) };
            foreach (float unit in new[] { 1f, .98f, .92f, .78f, .52f, 0f, -.52f, -.78f, -.92f, -.98f, -1f })
                ring.Add(P(width * unit, belt + .014f - .065f * (float)Math.Pow(Math.Abs(unit), 12), z));
            ring.Add(P(-width*1.003f, (arch + belt - .08f) * .5f, z)); ring.Add(P(-width * .99f, arch, z));
            rings.Add(ring.ToArray());
        }
        WarpedLoft(parts, "LowerBusBody", "white", rings, WarpCoach, true);

        // Hull stations are (z, bottom half-width, bottom height, top half-width, top height). The
        // shell is left open at the back.
        Hull(parts, "WindowShell", "glass", new[] { new[] { 3.22f, .89f, 1.43f, .875f, 1.49f }, new[] { 3.12f, .93f, 1.36f, .91f, 2.13f },
            new[] { 2.98f, .98f, 1.3f, .95f, 2.4f }, new[] { 2.62f, 1.04f, 1.3f, .975f, 2.41f }, new[] { -3.2f, .995f, 1.3f, .96f, 2.41f } }, true);
        var roof = new List<Point[]>();
        for (int i = 0; i <= 80; i++)
        {
            // There are 81 rings from z = 3 to −3.2, with width and height read from local Curve
            // tables that ease down at both ends.
            float z = 3f - i * 6.2f / 80, w = Curve(z, new[] { new[] { 3f, .945f }, new[] { 2.8f, .99f }, new[] { -2.85f, .98f }, new[] { -3.2f, .95f } }),
                y = Curve(z, new[] { new[] { 3f, 2.4f }, new[] { 2.8f, 2.47f }, new[] { -2.85f, 2.47f }, new[] { -3.2f, 2.43f } });
            var ring = new List<Point> { P(-w, y - .012f, z), P(w, y - .012f, z) };
            // Twenty-five samples of an elliptical arch 0.19 high across the width, from x = w to
            // −w.
            for (int j = 0; j <= 24; j++) { float x = 1 - j * 2f / 24; ring.Add(P(w * x, y + .19f * (float)Math.Sqrt(Math.Max(0, 1 - x*x)), z)); }
            roof.Add(ring.ToArray());
        }
        Loft(parts, "Roof", "white", roof, true);

        // Front details follow the curved nose; window frames lift to the shoulder.
        foreach (Part part in parts)
        {
            // Each listed front part is moved onto CoachFront, keeping its depth offset from the
            // old flat 3.22 plane.
            if (new[] { "FrontIntakeFrame", "FrontIntake", "IntakeSlat", "HeadlampHousing", "RoundCoachHeadlamp", "CoachIndicator", "FrontPinkStrip" }.Contains(part.Name))
                for (int i = 0; i < part.Vertices.Count; i++)
                {
                    var p = part.Vertices[i];
                    // The indicator is pulled 9% toward the centre before the projection, so it
                    // sits on the narrower nose.
                    if (part.Name == "CoachIndicator") p.X *= .91f;
                    p.Z = CoachFront(p.X, p.Y) + (p.Z - 3.22f);
                    part.Vertices[i] = p;
                }
            // The window frame tubes start at y = 1.25, below the new 1.3 beltline, so their lower
            // ends are raised.
            if (part.Name is "WindowRubber" or "WindowPillar")
                for (int i = 0; i < part.Vertices.Count; i++)
                {
                    var p = part.Vertices[i];
                    if (p.Y < 1.33f) p.Y += .05f; // match the shoulder arc rather than a straight glass top
                    part.Vertices[i] = p;
                }
        }
        foreach (int side in new[] { -1, 1 })
        {
            // The new A-pillar follows the WindowShell's top corners, using the same stations as
            // its first three rows.
            var points = new[] { P(side * .9f, 1.43f, 3.22f), P(side * .93f, 2.13f, 3.12f), P(side * .96f, 2.4f, 2.98f) };
            for (int i = 0; i < points.Length - 1; i++) Tube(parts, "CurvedCoachPillar", "white", points[i], points[i + 1], .028f, false, 12);
            Tube(parts, "FrontWiper", "black", P(side*.08f, 1.53f, 3.217f), P(side*.65f, 1.72f, 3.184f), .009f, false, 8);

            // Stops are (z, band top) in ascending z, as Flow expects.
            var stops = new[] { new[] { -3.12f, .88f }, new[] { -2.5f, 1.08f }, new[] { -1.5f, 1f }, new[] { -.35f, .7f },
                new[] { .7f, .79f }, new[] { 1.55f, 1.1f }, new[] { 2.64f, 1.2f } };
            for (int passIndex = 0; passIndex < 2; passIndex++)
            {
                var paint = New(parts, "SweepingPaint", passIndex == 0 ? "blue" : "purple");
                for (int i = 0; i < 120; i++)
                {
                    // The band runs in 120 steps from z = −3.12 to 2.64.
                    float z0 = -3.12f + i * 5.76f / 120, z1 = -3.12f + (i + 1) * 5.76f / 120;
                    // The second pass sits 0.205 lower and is 0.09 tall against the first pass's
                    // 0.155.
                    float top0 = Flow(z0, stops) - passIndex * .205f, top1 = Flow(z1, stops) - passIndex * .205f;
                    float bottom = passIndex == 0 ? .155f : .09f;
                    // The bands follow CoachWidth plus 0.013, and the second pass sits 0.002
                    // further out, so the two never share a plane.
                    float x0 = side * (CoachWidth(z0) + .013f + passIndex * .002f), x1 = side * (CoachWidth(z1) + .013f + passIndex * .002f);
                    var quad = new[] { P(x0, top0 - bottom, z0), P(x1, top1 - bottom, z1), P(x1, top1, z1), P(x0, top0, z0) };
                    // The vertex order flips with side so both bands face outward.
                    if (side < 0) paint.Quad(quad[0], quad[1], quad[2], quad[3]); else paint.Quad(quad[3], quad[2], quad[1], quad[0]);
                }
            }
        }
        // One slim, curved division instead of a blunt blade or two discrete panels.
        Tube(parts, "WindshieldDivision", "rubber", P(0, 1.46f, 3.231f), P(0, 2.4f, 3.007f), .011f, false, 8);
        // Contoured shell behind the A/C slat grille.
        Hull(parts, "RoofACBody", "white", new[] { new[] { .45f, .39f, 2.64f, .34f, 2.75f }, new[] { .2f, .43f, 2.64f, .39f, 2.8f },
            new[] { -.85f, .43f, 2.64f, .39f, 2.8f }, new[] { -1.1f, .39f, 2.64f, .34f, 2.75f } }, false);
        // Seven slats stacked 0.002 apart in z across the front of the A/C body; FinishCoach
        // removes them again by name.
        for (int i = 0; i < 7; i++) Tube(parts, "ACSlat", "rubber", P(-.27f, 2.71f, .451f + i*.002f), P(.27f, 2.71f, .451f + i*.002f), .008f, false, 8);
    }

    private static Point P(float x, float y, float z) => new(x, y, z);
    /// <summary>
    /// Creates a part and appends it. Right after a builder call, parts[^1] is the last part that
    /// builder made, and list order is creation order.
    /// </summary>
    private static Part New(List<Part> parts, string name, string mat, bool wheel = false) { var p = new Part(name, mat, wheel); parts.Add(p); return p; }
    /// <summary>
    /// Axis-aligned box centred at (x, y, z), sized w along X, h along Y and l along Z, built from
    /// six quads. l0 and l1 are the X faces, b and t the bottom and top, and f and k the rear and
    /// front Z faces.
    /// </summary>
    private static void Box(List<Part> parts, string name, string mat, float x, float y, float z, float w, float h, float l)
    {
        var p = New(parts, name, mat); float l0=x-w/2,l1=x+w/2,b=y-h/2,t=y+h/2,f=z-l/2,k=z+l/2;
        p.Quad(P(l0,b,k),P(l1,b,k),P(l1,t,k),P(l0,t,k)); p.Quad(P(l1,b,f),P(l0,b,f),P(l0,t,f),P(l1,t,f));
        p.Quad(P(l1,b,k),P(l1,b,f),P(l1,t,f),P(l1,t,k)); p.Quad(P(l0,b,f),P(l0,b,k),P(l0,t,k),P(l0,t,f));
        p.Quad(P(l0,t,k),P(l1,t,k),P(l1,t,f),P(l0,t,f)); p.Quad(P(l0,b,f),P(l1,b,f),P(l1,b,k),P(l0,b,k));
    }

    /// <summary>
    /// Lofts a chamfered octagonal section through stations of (z, bottom half-width, bottom
    /// height, top half-width, top height). Corners are cut by r, the smaller of 0.055 and a fifth
    /// of the station height. Example: the mirror station (0.74, 0.035, 1.105, 0.03, 1.2) is 0.095
    /// tall, so r = 0.019.
    /// </summary>
    private static void Hull(List<Part> parts, string name, string mat, float[][] stations, bool openBack = false)
    {
        var p = New(parts, name, mat); var rings = new List<Point[]>();
        foreach (var s in stations)
        {
            float r = Math.Min(.055f, (s[4] - s[2]) * .2f);
            rings.Add(new[] { P(-s[1]+r,s[2],s[0]), P(s[1]-r,s[2],s[0]), P(s[1],s[2]+r,s[0]), P(s[3],s[4]-r,s[0]),
                P(s[3]-r,s[4],s[0]), P(-s[3]+r,s[4],s[0]), P(-s[3],s[4]-r,s[0]), P(-s[1],s[2]+r,s[0]) });
        }
        p.Cap(rings[0], false);
        for (int i=0;i<rings.Count-1;i++)
            for (int k=0;k<8;k++)
            {
                int j=(k+1)%8; p.Quad(rings[i][k],rings[i+1][k],rings[i+1][j],rings[i][j]);
            }
        if(!openBack) p.Cap(rings[^1],true);
    }

    /// <summary>
    /// A simpler wheel: a 16-segment tyre band with both side faces filled as triangle fans from
    /// the hub, and a 12-sector flat alloy disc on the face away from x = 0.
    /// </summary>
    private static void Wheel(List<Part> parts, float x, float y, float z, float radius, float width)
    {
        int s = x > 0 ? 1 : -1;
        var tire = New(parts, "Tire", "black", true);
        for (int i = 0; i < 16; i++)
        {
            double a = i * Math.PI / 8, b = (i + 1) * Math.PI / 8;
            float ya = y + radius * (float)Math.Cos(a), za = z + radius * (float)Math.Sin(a), yb = y + radius * (float)Math.Cos(b), zb = z + radius * (float)Math.Sin(b);
            tire.Quad(P(x - width/2,ya,za), P(x + width/2,ya,za), P(x + width/2,yb,zb), P(x - width/2,yb,zb));
            foreach (int side in new[] { -1, 1 })
            {
                float face = x + side * width/2;
                int start = tire.Vertices.Count;
                tire.Vertices.AddRange(new[] { P(face,y,z), P(face,ya,za), P(face,yb,zb) });
                // The winding flips with the face side, so both side fans face away from the tyre.
                tire.Triangles.AddRange(side>0 ? new[]{start,start+1,start+2} : new[]{start,start+2,start+1});
            }
        }
        var rim = New(parts, "Alloy", "chrome", true);
        float rimFace = x + s * (width/2 + .002f);
        float alloyRadius = radius * .62f;
        for (int i = 0; i < 12; i++)
        {
            double a = i * Math.PI / 6, b = (i + 1) * Math.PI / 6;
            int start = rim.Vertices.Count;
            rim.Vertices.AddRange(new[] { P(rimFace,y,z), P(rimFace,y+alloyRadius*(float)Math.Cos(a),z+alloyRadius*(float)Math.Sin(a)),
                P(rimFace,y+alloyRadius*(float)Math.Cos(b),z+alloyRadius*(float)Math.Sin(b)) });
            rim.Triangles.AddRange(s>0 ? new[]{start,start+1,start+2} : new[]{start,start+2,start+1});
        }
    }

    /// <summary>
    /// Returns the coach's parts. After the base model is built, UpgradeCoach and FinishCoach
    /// remove, reshape and add parts by name. Z runs from the nose near 3.22 to the tail near −3.2.
    /// </summary>
    public static List<Part> Microbus()
    {
        var parts = new List<Part>();
        // Lower body cross sections from nose to tail, open at the back.
        var rings = new List<Point[]>();
        // There are 101 eight-point rings from z = 3.22 to −3.22. The loft is open at the back and
        // later replaced by UpgradeCoach.
        for (int i = 0; i <= 100; i++)
        {
            float z = 3.22f - i * 6.42f / 100f;
            float width = Curve(z, new[] { new[] { 3.22f, .89f }, new[] { 2.94f, .99f }, new[] { 2.6f, 1.045f }, new[] { -2.96f, 1.04f }, new[] { -3.2f, .995f } });
            float arch = Arch(z, .43f, .46f, .5f, 2.01f, -1.96f);
            rings.Add(new[] {
                P(-width*.9f,.42f,z), P(width*.9f,.42f,z), P(width,arch,z),
                P(width,1.13f,z), P(width*.99f,1.245f,z), P(-width*.99f,1.245f,z),
                P(-width,1.13f,z), P(-width,arch,z)
            });
        }
        Loft(parts, "LowerBusBody", "white", rings, true);

        // Glass shell wrapping up to the roof line.
        Hull(parts, "WindowShell", "glass", new[] { new[] { 3.22f,.89f,1.245f,.87f,1.72f }, new[] { 2.94f,.99f,1.245f,.93f,2.18f },
            new[] { 2.62f,1.04f,1.245f,.975f,2.41f }, new[] { -3.2f,.995f,1.245f,.96f,2.41f } }, true);

        var roof = new List<Point[]>();
        // Each row is (z, half-width, base height) for one roof station.
        foreach (var item in new[] { new[] { 2.66f, .97f, 2.41f }, new[] { 2.3f, .99f, 2.48f }, new[] { -2.85f, .98f, 2.48f }, new[] { -3.2f, .95f, 2.43f } })
        {
            float z = item[0], half = item[1], top = item[2];
            roof.Add(new[] { P(-half,top-.01f,z), P(half,top-.01f,z), P(half,top+.035f,z), P(half*.83f,top+.12f,z), P(half*.45f,top+.18f,z),
                P(0,top+.2f,z), P(-half*.45f,top+.18f,z), P(-half*.83f,top+.12f,z), P(-half,top+.035f,z) });
        }
        Loft(parts, "Roof", "white", roof, true);

        foreach (int side in new[] { -1, 1 })
        {
            // Slanted window pillars along the side glazing.
            for (int i = 0; i < 7; i++)
            {
                // Seven pillars per side at a pitch of 0.8 from z = −2.94. UpgradeCoach lifts
                // their lower ends, and FinishCoach places its window bays on the same pitch.
                float z = -2.94f + i * .8f;
                Tube(parts, "WindowRubber", "rubber", P(side*1.046f,1.25f,z), P(side*.98f,2.42f,z), .043f);
                Tube(parts, "WindowPillar", "white", P(side*1.051f,1.25f,z), P(side*.985f,2.42f,z), .025f);
            }
            foreach (float y in new[] { 1.25f, 2.4f })
                Tube(parts, "WindowBeltSeal", "rubber", P(side*(y>2 ? .981f : 1.049f),y,-3.16f), P(side*(y>2 ? .981f : 1.049f),y,2.55f), .014f);
            Tube(parts, "CyanRoofStrip", "cyan", P(side*1.004f,2.43f,-3.15f), P(side*1.004f,2.43f,2.6f), .014f);
            Tube(parts, "CyanSillStrip", "cyan", P(side*1.052f,.445f,-3.1f), P(side*1.052f,.445f,2.55f), .014f);
            Tube(parts, "MirrorMount", "chrome", P(side*.99f,1.78f,2.87f), P(side*1.3f,1.78f,2.87f), .018f);
            Box(parts, "MirrorHousing", "black", side*1.3f,1.72f,2.85f,.13f,.31f,.1f);
            Box(parts, "MirrorReflector", "chrome", side*1.3f,1.72f,2.79f,.1f,.26f,.009f);
            foreach (float z in new[] { 2.01f, -1.96f })
            {
                // Wheels of radius 0.46 at z = 2.01 and −1.96, matching the Arch parameters used
                // for the coach body.
                DetailedWheel(parts, side*1.03f,.46f,z,.46f,.24f,true);
                for (int i = 0; i < 16; i++)
                {
                    double a = i * Math.PI / 16, b = (i + 1) * Math.PI / 16;
                    // A half circle of radius 0.505 over each wheel, just outside the 0.5 arch
                    // radius.
                    Tube(parts, "WheelArchSeal", "rubber", P(side*1.058f, .46f + .505f*(float)Math.Sin(a), z+.505f*(float)Math.Cos(a)),
                        P(side*1.058f, .46f + .505f*(float)Math.Sin(b), z+.505f*(float)Math.Cos(b)), .012f);
                }
            }

            // Two-tone livery band running from tail to nose.
            var stops = new[] { new[] { -3.12f, .83f }, new[] { -2.55f, 1.03f }, new[] { -1.55f, .97f }, new[] { -.5f, .68f },
                new[] { .65f, .72f }, new[] { 1.55f, 1.03f }, new[] { 2.6f, 1.15f } };
            for (int passIndex = 0; passIndex < 2; passIndex++)
            {
                var paint = New(parts, "FlowingLivery", passIndex == 0 ? "blue" : "purple");
                // Straight quads between the stops; UpgradeCoach deletes this livery and lays
                // curved SweepingPaint bands instead.
                for (int i = 0; i < stops.Length - 1; i++)
                {
                    float x = side * (1.067f + passIndex*.003f);
                    float z0 = stops[i][0], z1 = stops[i+1][0];
                    float top0 = stops[i][1] - passIndex*.2f, top1 = stops[i+1][1] - passIndex*.2f;
                    float bottom = passIndex == 0 ? .16f : .1f;
                    var quad = new[] { P(x,top0-bottom,z0), P(x,top1-bottom,z1), P(x,top1,z1), P(x,top0,z0) };
                    if (side < 0) paint.Quad(quad[0], quad[1], quad[2], quad[3]); else paint.Quad(quad[3], quad[2], quad[1], quad[0]);
                }
            }
            Box(parts, "RearTailCluster", "red", side*.88f,.97f,-3.216f,.13f,.3f,.022f);
            Box(parts, "RearReflector", "amber", side*.88f,.83f,-3.231f,.11f,.035f,.01f);
        }
        FrontPanel(parts, "FrontIntakeFrame", "chrome", 0, .84f, 3.241f, 1.04f, .41f, .055f);
        FrontPanel(parts, "FrontIntake", "black", 0, .84f, 3.247f, .95f, .34f, .04f);
        for (int i = 0; i < 5; i++) Tube(parts, "IntakeSlat", "rubber", P(-.45f,.71f + i*.06f,3.25f), P(.45f,.71f + i*.06f,3.25f), .009f);
        foreach (int side in new[] { -1, 1 })
        {
            FrontPanel(parts, "HeadlampHousing", "black", side*.69f, .9f, 3.249f, .43f, .24f, .035f);
            foreach (float x in new[] { .58f, .78f })
                Disc(parts, "RoundCoachHeadlamp", "lens", P(side*x,.9f,3.254f), P(0,0,1), .078f, false, 20);
            Disc(parts, "CoachIndicator", "amber", P(side*.91f,1.12f,3.23f), P(0,0,1), .045f, false, 20);
            Tube(parts, "FrontPinkStrip", "pink", P(side*.5f,1.16f,3.24f), P(side*.86f,1.16f,3.24f), .012f);
            Tube(parts, "FrontWiper", "black", P(side*.08f,1.43f,3.17f), P(side*.62f,1.58f,3.12f), .011f);
            Tube(parts, "WindshieldPillar", "white", P(side*.9f,1.3f,3.23f), P(side*.974f,2.41f,2.62f), .034f);
        }
        Tube(parts, "WindshieldDivision", "rubber", P(0,1.26f,3.236f), P(0,2.39f,2.665f), .013f);
        for (int i = 0; i < 3; i++)
        {
            float y = .54f + i * .26f;
            // Three chrome rails at y = 0.54, 0.80 and 1.06 stand at z = 3.4, ahead of the nose,
            // with returns angling back toward the sides.
            Tube(parts, "ChromeGuard", "chrome", P(-1.02f,y,3.4f), P(1.02f,y,3.4f), .032f, false, 12);
            foreach (int side in new[] { -1, 1 })
                Tube(parts, "GuardReturn", "chrome", P(side*1.02f,y,3.4f), P(side*1.09f,y,3.29f), .032f, false, 12);
        }
        foreach (float x in new[] { -.87f, .87f })
            Tube(parts, "GuardUpright", "chrome", P(x,.44f,3.4f), P(x,1.17f,3.4f), .033f, false, 12);
        Tube(parts, "PinkFrontSill", "pink", P(-1f,.42f,3.36f), P(1f,.42f,3.36f), .014f);
        for (int i = 0; i < 3; i++) Box(parts, "RoofVent", "rubber", 0, 2.69f, 1.5f - i * 1.55f, .58f, .045f, .38f);
        // The entry step is placed on the right side (positive x) only, where FinishCoach later
        // adds the passenger door seams.
        Box(parts, "EntryStep", "rubber", 1.09f, .4f, 1.28f, .18f, .07f, .68f);
        UpgradeCoach(parts);
        FinishCoach(parts);
        return parts;
    }

    // Finishing pass: bands wrap the already-shaped bodies rather than
    // appending stacked slabs.
    private static void SurfaceBand(List<Part> parts, string name, string material, Func<float, float, Point> at, int steps = 24)
    {
        // Emits steps quads along a parametric strip at(t, v), where t runs along the length and v
        // across, both from 0 to 1.
        var band = New(parts, name, material);
        for (int i = 0; i < steps; i++)
        {
            float t0 = i / (float)steps, t1 = (i + 1) / (float)steps;
            var tl = at(t0, 0f); var tr = at(t1, 0f); var br = at(t1, 1f); var bl = at(t0, 1f);
            var normal = Cross(Sub(tr, tl), Sub(br, tl));
            // HatchRoofLip is made to face up. Every other band faces away from x = 0, judged by
            // the sign of the normal's X against the sum of the corner X values. A band centred
            // exactly on x = 0 has a sum of 0 and gets the reversed order.
            bool up = name == "HatchRoofLip" ? normal.Y > 0 : normal.X * (tl.X + tr.X + br.X + bl.X) > 0;
            if (up) band.Quad(tl, tr, br, bl); else band.Quad(bl, br, tr, tl);
        }
    }

    /// <summary>
    /// Adds the car's finishing trim after UpgradeMirage, on the rebuilt shell: bands made with
    /// SurfaceBand, panel gaps, lamp details, the fog recess and rear fittings.
    /// </summary>
    private static void FinishMirage(List<Part> parts)
    {
        foreach (int side in new[] { -1, 1 })
        {
            // Painted C-pillar insert over the rear side glass.
            SurfaceBand(parts, "PaintedCPillar", "aqua", (t,v) =>
            {
                // The C-pillar band covers z from −1.02 to −1.57 and the upper 32% of the side
                // glass (t from 1 down to 0.68), lifted 0.008 outward and 0.005 up.
                float z = -1.02f - t * .55f; var p = SideGlass(side, 1 - v * .32f, z); p.X += side * .008f; p.Y += .005f; return p;
            });
            SurfaceBand(parts, "WindowLowerSeal", "rubber", (t,v) =>
            {
                // The lower seal runs along the glass sill (t from 0.035 to 0.07) from z = 0.72
                // back to −1.47.
                var p = SideGlass(side, .035f + v * .035f, .72f - t * 2.19f); p.X += side * .008f; return p;
            });
            var fogSurround = New(parts, "FogRecessSurround", "aquaShade");
            var fogRing = new[] { P(side*.49f,.47f,0), P(side*.7f,.47f,0), P(side*.72f,.64f,0), P(side*.55f,.65f,0) };
            // The four-point ring is mapped onto FrontZ + 0.009. Its order reverses on the
            // mirrored side, hence the side-dependent flag.
            ParamCap(fogSurround, fogRing, p => P(p.X,p.Y,FrontZ(p.X,p.Y)+.009f), side < 0);

            // Hatch panel gaps following the rear deck.
            for (int i = 0; i < 12; i++)
            {
                // The hatch gap runs from z = −1.6 to −1.82 at width fraction 0.78.
                float a0 = -1.6f - i * .22f / 12, a1 = -1.6f - (i + 1) * .22f / 12;
                Tube(parts, "HatchPanelGap", "aquaShade", CarTop(side,a0,.78f,.009f), CarTop(side,a1,.78f,.009f), .0035f, false, 8);
            }
            // The insert is tilted by a fixed normal that leans toward its own side and forward.
            Disc(parts, "LampAmberInsert", "amber", CarTop(side,1.56f,.92f,.023f), P(side*.2f,1,.15f), .025f, false, 20);
            // Soft, floor-parallel lens lines; not railings or shelves.
            for (int i = 0; i < 5; i++)
            {
                // Five lines at z 1.67 to 1.798 cross the lens between width fractions 0.64 and
                // 0.82. At 0.019 they sit above the 0.013 lens.
                float y = 1.67f + i * .032f;
                Tube(parts, "LensFluting", "chrome", CarTop(side,y,.64f,.019f), CarTop(side,y,.82f,.019f), .002f, false, 8);
            }
            Tube(parts, "RearBumperReflector", "red", P(side*.5f,.48f,RearZ(side*.5f)-.01f), P(side*.64f,.48f,RearZ(side*.64f)-.01f), .012f, false, 8);
        }
        // Curved hatch roof lip, rear wiper and contoured plate mounting.
        SurfaceBand(parts, "HatchRoofLip", "aqua", (t,v) => { float z=-.63f+t*1.26f; return P(z,1.477f+.045f*(1-z*z/.4f),-1.02f - v*.1f); }, 24);
        // In the HatchRoofLip band just above, the local named z is used as X from −0.63 to 0.63.
        // Its height arches 0.045 above 1.477 at the centre and falls almost back to 1.477 at the
        // ends, while v moves it back from z = −1.02 to −1.12.
        Tube(parts, "RearWiper", "black", P(-.3f,1.19f,-1.49f), P(.23f,1.2f,-1.48f), .007f, false, 8);
        FrontPanel(parts, "FrontPlateMount", "rubber", 0, .465f, 1.944f, .31f, .075f, .008f);
    }

    /// <summary>
    /// Point on the coach flank at height y. Below 1.3 it sits at the full half-width plus offset.
    /// From 1.3 to 2.41 it tucks inward linearly by up to 0.065. Example y = 1.855: ease is 0.5, so
    /// x = s·(CoachWidth(z) − 0.0325 + offset).
    /// </summary>
    private static Point CoachSide(int s, float y, float z, float offset = .018f) { float ease = Math.Max(0f, Math.Min(1f,(y-1.3f)/1.11f)); return P(s*(CoachWidth(z)-ease*.065f+offset), y, z); }

    /// <summary>
    /// Adds the coach's finishing trim after UpgradeCoach, and ends with the rear facade, which
    /// also removes the base tail lamps.
    /// </summary>
    private static void FinishCoach(List<Part> parts)
    {
        // One louvred roof band replaces the separate A/C slats.
        parts.RemoveAll(p => p.Name == "ACSlat");
        // Replaces the ACSlat tubes from UpgradeCoach with five thinner slats stacked 0.017 apart
        // in height.
        for (int i = 0;i<5;i++) Tube(parts, "ACIntakeSlat", "rubber", P(-.27f,2.665f+i*.017f,.453f), P(.27f,2.665f+i*.017f,.453f), .004f);
        foreach (int side in new[] { -1, 1 })
        {
            for (int i = 0;i<6;i++)
            {
                // Six window bays on the pillar pitch from −2.94. Each gets a rail at y = 1.83, a
                // centre divider up to 2.38 and a latch.
                float c=-2.94f+i*.8f;
                Tube(parts,"SlidingWindowRail","rubber",CoachSide(side,1.83f,c+.05f),CoachSide(side,1.83f,c+.75f),.009f);
                Tube(parts,"SlidingWindowDivider","rubber",CoachSide(side,1.83f,c+.4f),CoachSide(side,2.38f,c+.4f),.010f);
                Tube(parts,"WindowLatch","chrome",CoachSide(side,1.92f,c+.43f,.023f),CoachSide(side,2f,c+.43f,.023f),.007f);
            }
            // Paint bands are planted into the white shell and kept above the wheel arches.
            for (int pass=0; pass<3; pass++)
            {
                SurfaceBand(parts, "FlamePaint", pass==1 ? "purple" : "blue", (t,v) =>
                {
                    // Each pass starts 0.62 further forward and is 0.43 shorter. Pass 0 spans z =
                    // −2.7 to 1.1 and pass 2 spans −1.46 to 1.48.
                    float z = -2.7f + pass * .62f + t * (3.8f - pass * .43f);
                    float centreLine = .91f + .18f * (float)Math.Sin(t * 3.5f + pass * .65f);
                    // The band height is 0.002 at both ends and about 0.067 at t = 0.5.
                    float amp = .13f * (1f - t) * (float)Math.Sin(Math.PI * t) + .002f;
                    // Raising the centre to at least arch + amp/2 + 0.025 keeps the lower edge,
                    // the centre minus amp/2, 0.025 above the wheel arch.
                    float beltBerth = Math.Max(centreLine, Arch(z,.43f,.46f,.5f,2.01f,-1.96f) + amp*.5f + .025f);
                    // Each pass sits 0.003 further out than the one before, so overlapping passes
                    // never share a surface.
                    return CoachSide(side, beltBerth + (v-.5f)*amp, z, .024f + pass*.003f);
                }, 40);
            }
            // Lower moulding and amber side markers on the body.
            Tube(parts,"LowerChromeMoulding","chrome",CoachSide(side,1.25f,-3.12f,.018f),CoachSide(side,1.25f,2.62f,.018f),.009f);
            // Amber markers at three positions along each flank, 0.025 outside the body.
            foreach (float z in new[] {-2.87f,.83f,2.55f}) Disc(parts,"SideMarker","amber",CoachSide(side,.61f,z,.025f),P(side,0,0),.027f,false,20);
            // One flap just behind each wheel: the wheels reach to z = 1.55 and −2.42.
            foreach (float z in new[] {1.47f,-2.5f}) Box(parts,"MudFlap","black",side*1.025f,.34f,z,.22f,.28f,.035f);
            // The side == 1 test inside the side loop draws this arch once. It has 18 tubes on a
            // half ellipse 0.55 wide and 0.37 tall centred at y = 0.94, at z = 3.44, ahead of the
            // 3.4 guard rails.
            for (int c = 0; c < 18; c++) if (side == 1) {
                float c0=MathF.PI*c/18,c1=MathF.PI*(c+1)/18;
                // Front guard arch, slightly offset from the body.
                Tube(parts,"GuardArch","chrome",P(.55f*(float)Math.Cos(c0),.94f+.37f*(float)Math.Sin(c0),3.44f),P(.55f*(float)Math.Cos(c1),.94f+.37f*(float)Math.Sin(c1),3.44f),.026f,false,10);
            }
            // Driving light with black housing, and an amber roof marker.
            Disc(parts,"GuardDrivingHousing","black",P(side*.31f,.85f,3.446f),P(0,0,1),.085f,false,20);
            // The light sits 0.007 in front of its housing and is smaller, so a black rim shows
            // around it.
            Disc(parts,"GuardDrivingLight","lens",P(side*.31f,.85f,3.453f),P(0,0,1),.067f,false,20);
            Disc(parts,"RoofMarker","amber",P(side*.77f,2.49f,2.975f),P(0,0,1),.037f,false,20);
        }
        // The passenger door seams are on the right side only, at z = 0.94 and 1.64. Each starts
        // just above the front wheel arch, never below 0.48.
        foreach (float z in new[] {.94f,1.64f})
            Tube(parts,"PassengerDoorSeam","rubber",CoachSide(1,Math.Max(.48f,Arch(z,.43f,.46f,.5f,2.01f,-1.96f)+.02f),z,.028f),CoachSide(1,2.35f,z,.028f),.007f);
        Tube(parts,"PassengerDoorTop","rubber",CoachSide(1,2.35f,.94f,.028f),CoachSide(1,2.35f,1.64f,.028f),.007f);
        Tube(parts,"DoorGrabHandle","chrome",CoachSide(1,1.16f,1.04f,.036f),CoachSide(1,1.38f,1.04f,.036f),.012f);
        RearCoachFacade(parts);
    }

    // Rear facade: white panels, quarter and header glass, lamp clusters and
    // two rear doors replacing the earlier tail cluster and reflectors.
    private static void RearCoachFacade(List<Part> parts)
    {
        // Builds the rear face of the coach from boxes and tubes between z ≈ −3.2 and −3.32, and
        // removes the base model's tail cluster and reflector. Within each side the panel, seal
        // and glass boxes step back in z, so each lies in front of the one before.
        foreach (int side in new[] { -1, 1 })
        {
            Box(parts,"RearQuarterPanel","white",side*.73f,1.4f,-3.205f,.53f,1.96f,.065f);
            Box(parts,"RearQuarterGlassSeal","rubber",side*.724f,1.83f,-3.244f,.425f,.92f,.012f);
            Box(parts,"RearQuarterGlass","glass",side*.724f,1.83f,-3.253f,.379f,.865f,.008f);
            Box(parts,"RearBumperCorner","rubber",side*.73f,.48f,-3.25f,.55f,.115f,.13f);
            Box(parts,"RearBumperChrome","chrome",side*.73f,.51f,-3.32f,.48f,.025f,.016f);
            Tube(parts,"RearPortalSeal","rubber",P(side*.458f,.42f,-3.248f),P(side*.458f,2.08f,-3.248f),.012f);
            Tube(parts,"RearEntryGrab","chrome",P(side*.5f,.92f,-3.29f),P(side*.5f,1.49f,-3.29f),.016f);
            // Separate lamp housings with red, amber and white lenses.
            Box(parts,"RearLampHousing","rubber",side*.878f,.97f,-3.246f,.16f,.34f,.025f);
            Box(parts,"RearFacadeTailLight","red",side*.878f,1.025f,-3.265f,.12f,.19f,.016f);
            Box(parts,"RearFacadeIndicator","amber",side*.878f,.895f,-3.266f,.12f,.055f,.017f);
            Box(parts,"RearFacadeReverse","lens",side*.878f,.846f,-3.266f,.12f,.035f,.017f);
        }
        Box(parts,"RearHeaderPanel","white",0,2.27f,-3.205f,1.985f,.38f,.065f);
        Box(parts,"RearHeaderGlassSeal","rubber",0,2.285f,-3.244f,1.78f,.235f,.012f);
        Box(parts,"RearHeaderGlass","glass",0,2.285f,-3.253f,1.72f,.185f,.008f);
        Tube(parts,"RearPortalTopSeal","rubber",P(-.458f,2.08f,-3.248f),P(.458f,2.08f,-3.248f),.012f);
        Tube(parts,"RearHighBrakeLight","red",P(-.16f,2.43f,-3.252f),P(.16f,2.43f,-3.252f),.017f);
        // The old tail parts are removed only after the new rear lamp housings have been added.
        parts.RemoveAll(p => p.Name=="RearTailCluster" || p.Name=="RearReflector");
        foreach (int side in new[] { -1, 1 })
        {
            // Every piece of one door shares the name RearDoorLeft or RearDoorRight, whatever its
            // material, so each door can be found as one name group.
            string group = side<0 ? "RearDoorLeft" : "RearDoorRight";
            Box(parts,group,"white",side*.225f,1.25f,-3.26f,.444f,1.65f,.045f);
            Box(parts,group,"rubber",side*.225f,1.65f,-3.289f,.36f,.69f,.012f);
            Box(parts,group,"glass",side*.225f,1.65f,-3.298f,.32f,.645f,.008f);
            Tube(parts,group,"chrome",P(side*.08f,1.05f,-3.31f),P(side*.08f,1.26f,-3.31f),.012f);
            Tube(parts,group,"blue",P(side*.04f,.75f,-3.29f),P(side*.41f,.86f,-3.29f),.024f);
        }
    }

    /// <summary>
    /// One step of polygon clipping against the signed function plane: inside = true keeps the part
    /// where plane ≥ 0, and false keeps the part where plane ≤ 0. Points with a value of exactly 0
    /// are kept by both calls. For the curved roof bound, the crossing point is a straight-line
    /// estimate from the two end values. An empty polygon returns an empty list.
    /// </summary>
    private static List<Point> ClipDoor(List<Point> polygon, Func<Point,float> plane, bool inside)
    {
        var next = new List<Point>(); if (polygon.Count == 0) return next;
        var previous = polygon[^1]; float previousValue = plane(previous) * (inside ? 1 : -1);
        foreach (var current in polygon)
        {
            float currentValue=plane(current)*(inside?1:-1);
            // The crossing point is at fraction previous/(previous − current) along the edge.
            // Example: values 0.2 and −0.6 give 0.25.
            if ((previousValue>=0)!=(currentValue>=0)) next.Add(Add(previous,Mul(Sub(current,previous),previousValue/(previousValue-currentValue))));
            if (currentValue>=0) next.Add(current);
            previous=current; previousValue=currentValue;
        }
        return next;
    }

    /// <summary>
    /// Fan-triangulates a polygon from its first point into part, keeping the input winding. A
    /// triangle whose squared normal length is under 1e-12 is dropped, and fewer than three points
    /// add nothing.
    /// </summary>
    private static void AddPolygon(Part part, List<Point> polygon)
    {
        for (int i = 1; i < polygon.Count - 1; i++)
        {
            Point a = polygon[0], b = polygon[i], c = polygon[i + 1];
            var normal = Cross(Sub(b, a), Sub(c, a));
            if (normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z < 1e-12f) continue;
            int start = part.Vertices.Count;
            part.Vertices.AddRange(new[] { a, b, c });
            part.Triangles.AddRange(new[] { start, start + 1, start + 2 });
        }
    }

    // Splits the car into body, left door and right door groups by clipping
    // every triangle against each door's bounding planes.
    public static List<Part>[] SplitMirageDoors(List<Part> source)
    {
        // Group 0 is the body, group 1 the left door (x < 0) and group 2 the right door.
        var groups = new[] { new List<Part>(), new List<Part>(), new List<Part>() };
        foreach (var part in source)
        {
            var targets = new Part[3];
            // Each source part gets a same-named part in all three groups; empty ones are dropped
            // at the end.
            for (int g = 0; g < 3; g++) targets[g] = New(groups[g], part.Name, part.Material, part.Wheel);
            for (int t = 0; t < part.Triangles.Count; t += 3)
            {
                // Each triangle is clipped on its own, so split triangles get their own vertices.
                var remaining = new List<List<Point>> { new() { part.Vertices[part.Triangles[t]], part.Vertices[part.Triangles[t + 1]], part.Vertices[part.Triangles[t + 2]] } };
                // The left door is cut first. Only the pieces outside it go on to the right door,
                // and what is outside both goes to the body.
                foreach (int side in new[] { -1, 1 })
                {
                    var outside = new List<List<Point>>();
                    foreach (var polygon in remaining)
                    {
                        var door = polygon;
                        foreach (var plane in new Func<Point, float>[] {
                            p => side * p.X - .61f, p => p.Y - .43f, p => p.Z + .33f, p => .69f - p.Z, p => RoofY(p.Z) - .012f - p.Y })
                        {
                            // The door region lies outboard of |x| = 0.61, above y = 0.43, between
                            // z = −0.33 and 0.69, and 0.012 below the roof at that z. The inside
                            // of each bound is where its function is ≥ 0. Each piece that falls
                            // outside this bound, but inside the earlier ones, is kept for the
                            // next pass, so the pieces never overlap.
                            var cut = ClipDoor(door, plane, false);
                            if (cut.Count > 2) outside.Add(cut);
                            door = ClipDoor(door, plane, true);
                            // Once the door piece drops below three points nothing is left to
                            // clip; AddPolygon then adds nothing for it.
                            if (door.Count < 3) break;
                        }
                        AddPolygon(targets[side < 0 ? 1 : 2], door);
                    }
                    remaining = outside;
                }
                // Whatever lies outside both door regions becomes body geometry.
                foreach (var polygon in remaining) AddPolygon(targets[0], polygon);
            }
        }
        foreach (var group in groups) group.RemoveAll(p => p.Triangles.Count == 0);
        return groups;
    }

    /// <summary>
    /// Roof height stations as (z, value) pairs in descending z, from 0.81 to −1.57, the span the
    /// side glass covers. Profile reads them through RoofY, so they must stay in descending order.
    /// </summary>
    private static readonly float[][] RoofHeight = { new[] {.81f,1.11f}, new[] {.61f,1.27f}, new[] {.13f,1.465f}, new[] {-.22f,1.495f}, new[] {-.73f,1.49f}, new[] {-1.02f,1.46f}, new[] {-1.57f,1.12f} };
    /// <summary>
    /// Roof half-width stations on the same z positions, read through RoofW.
    /// </summary>
    private static readonly float[][] RoofWidth = { new[] {.81f,.737f}, new[] {.61f,.705f}, new[] {.13f,.64f}, new[] {-.22f,.65f}, new[] {-.73f,.65f}, new[] {-1.02f,.64f}, new[] {-1.57f,.68f} };
}
