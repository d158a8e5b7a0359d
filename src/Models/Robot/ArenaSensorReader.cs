/*
 * Answers geometry questions about a robot in an Arena: whether a point lies on a ground line, how
 * far a point is from the nearest line, how far a ray travels before meeting a wall or obstacle,
 * and where the chassis must move to stop overlapping them. Every method is static and keeps no
 * state, and each call walks Arena.Lines or Arena.Obstacles afresh, so edits to the arena take
 * effect on the next call. The two line queries share PointToSegmentDistance. RaycastDistance
 * passes a best-so-far ray parameter through RayHorizontal, RayVertical and RayCircle, each of
 * which returns either a closer hit or the value it was given.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Robot
{
    /// <summary>
    /// Reads TCRT5000 (line) and ultrasonic (distance) sensors from an Arena definition.
    /// </summary>
    public static class ArenaSensorReader
    {
        /// <summary>
        /// Returns true if the point is on a black line.
        /// </summary>
        public static bool IsOverLine(float px, float py, Arena arena)
        {
            // Check line segments (with width tolerance)
            foreach (var line in arena.Lines)
            {
                // A point counts as on the line when it lies within half the Thickness of the
                // segment's centre line, so the default 2 cm line matches points up to 1 cm away;
                // the first matching segment ends the search, and an arena with no lines always
                // yields false.
                if (PointToSegmentDistance(px, py, line.X1, line.Y1, line.X2, line.Y2) <= line.Thickness / 2f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the distance from the point to the nearest black line.
        /// Positive = outside line, negative = inside line.
        /// </summary>
        public static float DistanceOutsideLine(float px, float py, Arena arena)
        {
            float minDist = float.MaxValue;

            foreach (var line in arena.Lines)
            {
                // Subtracting half the thickness turns centre-line distance into distance from the
                // painted edge: a point 3 cm from the centre of a 2 cm line gives 2, and a point
                // on the centre gives -1.
                float dist = PointToSegmentDistance(px, py, line.X1, line.Y1, line.X2, line.Y2) - line.Thickness / 2f;
                if (dist < minDist) minDist = dist;
            }

            // With no lines the loop never runs and float.MaxValue comes back, so callers should
            // not treat that value as a real distance.
            return minDist;
        }

        /// <summary>
        /// Raycast from (ox, oy) in direction (dx, dy).
        /// Returns distance (cm) to nearest wall or obstacle, max 400cm.
        /// </summary>
        public static int RaycastDistance(float ox, float oy, float dx, float dy, Arena arena)
        {
            // bestT is the ray parameter t of the nearest hit so far; it equals centimetres only
            // when (dx, dy) has unit length, and starting it at 400 means hits beyond that are
            // ignored.
            float bestT = 400f;

            // Outer boundaries
            bestT = RayHorizontal(ox, oy, dx, dy, 0f, 0f, arena.Width, bestT);
            // Together with the y = 0 check above, the outer walls are the full-length lines y =
            // 0, y = Height, x = 0 and x = Width. Example: from (50, 100) heading (1, 0) in a 200
            // cm arena, only x = 200 lies ahead, so it is hit at t = 150.
            bestT = RayHorizontal(ox, oy, dx, dy, arena.Height, 0f, arena.Width, bestT);
            bestT = RayVertical(ox, oy, dx, dy, 0f, 0f, arena.Height, bestT);
            bestT = RayVertical(ox, oy, dx, dy, arena.Width, 0f, arena.Height, bestT);

            // Obstacle edges and circles
            foreach (var obs in arena.Obstacles)
            {
                if (obs.IsCircle)
                {
                    // Circular obstacles are tested as a true disc of diameter Width, centred
                    // at X plus the radius and Y plus the radius.
                    float r = obs.Width / 2f;
                    float cx = obs.X + r, cy = obs.Y + r;
                    bestT = RayCircle(ox, oy, dx, dy, cx, cy, r, bestT);
                    continue;
                }

                // Rectangles are tested as four finite edges from (X, Y) to (X + Width, Y +
                // Height); a ray starting inside a rectangle still hits the far edge from within.
                float ox1 = obs.X;
                float ox2 = obs.X + obs.Width;
                float oy1 = obs.Y;
                float oy2 = obs.Y + obs.Height;

                bestT = RayHorizontal(ox, oy, dx, dy, oy1, ox1, ox2, bestT); // top edge
                bestT = RayHorizontal(ox, oy, dx, dy, oy2, ox1, ox2, bestT); // bottom edge
                bestT = RayVertical(ox, oy, dx, dy, ox1, oy1, oy2, bestT);   // left edge
                bestT = RayVertical(ox, oy, dx, dy, ox2, oy1, oy2, bestT);   // right edge
            }

            // The cast truncates toward zero, so 149.9 becomes 149; every helper only ever lowers
            // bestT, so the result never exceeds 400.
            return (int)MathF.Min(bestT, 400f);
        }

        /// <summary>
        /// Chassis-aware collision resolution.
        ///
        /// Outer walls clamp the robot centre using the rotated chassis' half extents
        /// along each world axis.  Circular obstacles push the closest point of the
        /// chassis OBB out of the disc.  Rectangular obstacles use the SAT (separating
        /// axis theorem) on the chassis OBB vs the obstacle AABB: four projections per
        /// obstacle (2 world axes + 2 local axes), pick the minimum-overlap axis, push
        /// the centre out along it.  Loops up to 2 times so multi-obstacle states
        /// converge.
        ///
        /// Returns (x, y, hitAny).
        /// </summary>
        public static (float X, float Y, bool HitAny) ResolveCollisions(
            float x, float y, float heading,
            float chassisW, float chassisL,
            Arena arena)
        {
            // The heading is in radians, and a heading of 0 lays the chassis length along +x; cos
            // and sin are computed once and reused by the wall, circle and SAT steps.
            float cos = MathF.Cos(heading), sin = MathF.Sin(heading);
            // Chassis half extents along each world axis (rotated AABB half-sizes):
            //   halfX = |cos|·halfL + |sin|·halfW
            //   halfY = |sin|·halfL + |cos|·halfW
            float halfL   = chassisL / 2f;
            float halfW   = chassisW / 2f;
            // Example: a 10 × 20 chassis at 45 degrees gives halfX = halfY ≈ 0.707 × 10 + 0.707 ×
            // 5 ≈ 10.6, more than either half extent alone; at heading 0, halfX = halfL and halfY
            // = halfW.
            float halfX    = MathF.Abs(cos) * halfL + MathF.Abs(sin) * halfW;
            float halfY    = MathF.Abs(sin) * halfL + MathF.Abs(cos) * halfW;

            bool hitAny = false;

            // Outer walls — robot centre must sit halfX/halfY from each wall.
            if (x - halfX < 0f)              { x = halfX;            hitAny = true; }
            // Each clamp puts the centre exactly halfX or halfY from the wall, so x = 5 with halfX
            // = 10 becomes 10. The walls are clamped once, before the obstacle passes, and later
            // obstacle pushes are not checked against them again.
            if (x + halfX > arena.Width)     { x = arena.Width - halfX; hitAny = true; }
            if (y - halfY < 0f)              { y = halfY;            hitAny = true; }
            if (y + halfY > arena.Height)    { y = arena.Height - halfY; hitAny = true; }

            // Obstacles — up to 2 iterations so adjacent obstacles both release us.
            for (int pass = 0; pass < 2; pass++)
            {
                // A pass that moves nothing ends the loop early; after the second pass the
                // position is returned even if some overlap remains.
                bool nudgedThisPass = false;
                foreach (var obs in arena.Obstacles)
                {
                    if (obs.IsCircle)
                    {
                        float r  = obs.Width / 2f;
                        // Both centre coordinates use the radius Width / 2, so the disc is
                        // inscribed in the Width-sized square whose corner is (X, Y).
                        float cx = obs.X + r, cy = obs.Y + r;

                        // Find closest point on the chassis OBB to the circle centre.
                        // The OBB is an oriented box; rotate the delta into body space,
                        // clamp to the box extents, then rotate back.
                        float dx   = cx - x, dy = cy - y;
                        // Rotating by the negative heading expresses the circle centre in body
                        // coordinates, where the box is axis-aligned, so clamping to ±halfL and
                        // ±halfW gives the nearest chassis point.
                        float localX = dx * cos + dy * sin;
                        float localY = -dx * sin + dy * cos;
                        float cLX = Math.Clamp(localX, -halfL, halfL);
                        float cLY = Math.Clamp(localY, -halfW, halfW);
                        // Back to world.
                        float cWx = x + cLX * cos - cLY * sin;
                        float cWy = y + cLX * sin + cLY * cos;

                        float ddx = cWx - cx;
                        float ddy = cWy - cy;
                        float dist = MathF.Sqrt(ddx * ddx + ddy * ddy);
                        // There is no overlap when the nearest chassis point is at least r from
                        // the centre; exact touching counts as clear.
                        if (dist >= r) continue;

                        // Push the chassis away from the circle centre.
                        if (dist > 0.001f)
                        {
                            // This moves the chassis by the penetration depth, along the line from
                            // the circle centre to the nearest point. Example: r = 5, disc at
                            // (100, 100), heading 0, halfL = 10, centre at (88, 100) gives nearest
                            // point (98, 100) and dist = 2, so x moves by -3 to 85 and the chassis
                            // just touches.
                            x += (ddx / dist) * (r - dist);
                            y += (ddy / dist) * (r - dist);
                        }
                        else
                        {
                            // A near-zero dist means the circle centre lies inside the chassis,
                            // where the nearest-point direction is undefined; instead the chassis
                            // moves along the line joining the two centres until they are r plus
                            // the smaller half extent apart.
                            float wdx = cx - x, wdy = cy - y;
                            float wlenOuter = MathF.Sqrt(wdx * wdx + wdy * wdy);
                            float pushDist  = r + MathF.Min(halfL, halfW);
                            if (wlenOuter > 0.001f)
                            {
                                x -= (wdx / wlenOuter) * (pushDist - wlenOuter);
                                y -= (wdy / wlenOuter) * (pushDist - wlenOuter);
                            }
                            else
                            {
                                // Coincident centres give no direction, so the chassis is pushed a
                                // fixed pushDist toward smaller y.
                                y -= pushDist;
                            }
                        }
                        hitAny = nudgedThisPass = true;
                    }
                    else
                    {
                        // SAT test of the chassis OBB against the obstacle rectangle.
                        float rcx = obs.X + obs.Width / 2f;
                        float rcy = obs.Y + obs.Height / 2f;
                        float rhw = obs.Width / 2f;
                        float rhh = obs.Height / 2f;

                        // dx and dy run from the obstacle centre to the chassis centre, so a
                        // positive projection on an axis means the chassis lies on that axis's
                        // positive side.
                        float dx = x - rcx, dy = y - rcy;

                        float minOverlap   = float.MaxValue;
                        float normalWX     = 0f, normalWY = 0f;
                        bool  separated    = false;

                        // Two world axes (obstacle faces) and two chassis-body axes.
                        // Take the minimum-overlap axis; it's the direction for which
                        // the smallest push clears the collision.
                        (float ax, float ay)[] axes =
                        {
                            (1f, 0f), (0f, 1f),          // obstacle's own faces (world axes)
                            (cos, sin), (-sin, cos),     // chassis edges (body axes)
                        };

                        foreach (var (ax, ay) in axes)
                        {
                            // Projection radius from the CHASSIS.
                            float rObstacle = halfL * MathF.Abs(cos * ax + sin * ay)
                                            + halfW * MathF.Abs(-sin * ax + cos * ay);
                            // Projection radius from the OBSTACLE.
                            float rObs      = rhw * MathF.Abs(ax) + rhh * MathF.Abs(ay);
                            float centreDist = dx * ax + dy * ay;
                            // Overlap is the sum of both projection radii minus the projected
                            // centre distance; a value of zero or less on any single axis proves
                            // the shapes are separated, so the obstacle is skipped.
                            float overlap   = rObstacle + rObs - MathF.Abs(centreDist);
                            if (overlap <= 0f) { separated = true; break; }
                            // The strict comparison keeps the first of several equal axes, so at
                            // heading 0, where the body axes repeat the world axes, the push uses
                            // a world axis.
                            if (overlap < minOverlap)
                            {
                                minOverlap = overlap;
                                // The sign points the normal from the obstacle toward the chassis,
                                // so the push moves it outward. Example: a 20 × 20 obstacle
                                // centred at (110, 110) and a chassis with halfL = 10, halfW = 5
                                // at heading 0 and centre (92, 110) give an x overlap of 10 + 10 -
                                // 18 = 2 and a y overlap of 15, so x moves by -2 to 90.
                                float sign = centreDist >= 0f ? 1f : -1f;
                                normalWX = ax * sign;
                                normalWY = ay * sign;
                            }
                        }

                        if (separated) continue;
                        x += normalWX * minOverlap;
                        y += normalWY * minOverlap;
                        hitAny = nudgedThisPass = true;
                    }
                }
                if (!nudgedThisPass) break;
            }

            return (x, y, hitAny);
        }


        // ── Geometry helpers ─────────────────────────────────────────────

        private static float PointToSegmentDistance(
            float px, float py, float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1, dy = y2 - y1;
            float lenSq = dx * dx + dy * dy;
            // A segment whose squared length is below 0.001 is treated as a single point, which
            // avoids dividing by a near-zero length.
            if (lenSq < 0.001f) return MathF.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));

            // t is the point's projection onto the segment as a fraction of its length, clamped to
            // [0, 1] so points beyond an end measure to that endpoint; segment (0,0)-(10,0) and
            // point (15, 3) give t = 1 and a distance of sqrt(25 + 9) ≈ 5.83.
            float t = MathF.Max(0, MathF.Min(1, ((px - x1) * dx + (py - y1) * dy) / lenSq));
            float projX = x1 + t * dx, projY = y1 + t * dy;
            return MathF.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
        }

        // ── Ray-segment intersection helpers ──

        /// <summary>Ray vs horizontal segment at constant Y.</summary>
        private static float RayHorizontal(float ox, float oy, float dx, float dy,
            float lineY, float xMin, float xMax, float best)
        {
            // A ray nearly parallel to the line never meets it, so the current best is kept.
            if (MathF.Abs(dy) < 1e-8f) return best;
            float t = (lineY - oy) / dy;
            // t ≤ 0 rejects hits behind the origin and at the origin itself, so a sensor sitting
            // exactly on an edge does not read zero from that edge.
            if (t <= 0) return best;
            float ix = ox + dx * t;
            // Both ends of the segment are inclusive, so a ray through a corner hits both edges at
            // the same t.
            if (ix >= xMin && ix <= xMax && t < best) return t;
            return best;
        }

        /// <summary>Ray vs vertical segment at constant X.</summary>
        private static float RayVertical(float ox, float oy, float dx, float dy,
            float lineX, float yMin, float yMax, float best)
        {
            if (MathF.Abs(dx) < 1e-8f) return best;
            float t = (lineX - ox) / dx;
            if (t <= 0) return best;
            float iy = oy + dy * t;
            if (iy >= yMin && iy <= yMax && t < best) return t;
            return best;
        }

        /// <summary>Ray vs circle (smallest positive t). Used so the ultrasonic
        /// sensor "sees" cylinders as a disc rather than a bounding box.</summary>
        private static float RayCircle(float ox, float oy, float dx, float dy,
            float cx, float cy, float r, float best)
        {
            // Ray: P = O + t·D,  t ∈ [0, ∞)
            // Circle: |P − C|² = r²
            // Expand to quadratic in t:  a t² + b t + c = 0   with  a = |D|²
            float ex = ox - cx, ey = oy - cy;
            float a = dx * dx + dy * dy;
            float b = 2f * (ex * dx + ey * dy);
            float c = ex * ex + ey * ey - r * r;
            float disc = b * b - 4f * a * c;
            // A negative discriminant means the ray's line misses the disc; an a near zero means a
            // zero direction vector, which would otherwise cause a division by zero below.
            if (disc < 0f || a < 1e-10f) return best;
            float sq  = MathF.Sqrt(disc);
            float t0  = (-b - sq) / (2f * a);   // the nearer root
            float t1  = (-b + sq) / (2f * a);   // the farther root — fallback if t0 ≤ 0
            if (t0 > 0f && t0 < best) return t0;
            // When the origin is inside the disc, t0 is negative and t1, the exit point, is used,
            // so a sensor inside a cylinder reads the distance to its far wall.
            if (t1 > 0f && t1 < best) return t1;
            return best;
        }
    }
}
