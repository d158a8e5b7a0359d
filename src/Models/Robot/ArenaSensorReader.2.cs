/*
 * Answers a robot simulator's geometric questions about an arena in its centimetre coordinates:
 * whether a point lies on a floor line, how far a point is from the nearest line edge, how far a
 * ray travels before hitting a wall or obstacle, and where the robot body ends up after being
 * pushed out of walls and obstacles. Every public method reads only the passed Arena and keeps no
 * state between calls. Line checks use the shortest distance from a point to each segment. Ray
 * checks keep a running nearest hit that each wall or obstacle test can only lower.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Robot;

/// <summary>
/// محرك حسابي رياضي لقياس وجود الخطوط تحت مستشعرات الروبوت، قياسات المسافة بالأشعة،
/// وتصادمات الروبوت مع موانع الساحة بالسنتيمتر.
/// </summary>
public static class ArenaSensorReader
{
    /// <summary>
    /// يفحص ما إذا كانت النقطة أسفل مستشعر خط معين تقع داخل خط في الساحة.
    /// </summary>
    public static bool IsOverLine(float px, float py, Arena arena)
    {
        // A point counts as on a line when its distance to the segment is within half the line's
        // thickness, so a 2 cm line covers 1 cm on each side of its centre.
        foreach (var line in arena.Lines)
        {
            float distSq = PointToSegmentDistance(px, py, line.X1, line.Y1, line.X2, line.Y2);
            if (distSq <= line.Thickness / 2f) return true;
        }
        return false;
    }

    /// <summary>
    /// يقيس المسافة الدنيا الفاصلة بين النقطة وحافة أقرب خط.
    /// </summary>
    public static float DistanceOutsideLine(float px, float py, Arena arena)
    {
        // With no lines in the arena the loop never runs and float.MaxValue is returned.
        float minDistance = float.MaxValue;
        foreach (var line in arena.Lines)
        {
            float distSq = PointToSegmentDistance(px, py, line.X1, line.Y1, line.X2, line.Y2);
            float edgeDistance = distSq - line.Thickness / 2f;
            if (edgeDistance < minDistance) minDistance = edgeDistance;
        }
        return minDistance; // سالب إذا كان داخل الخط، موجب إذا خرج عنه
    }

    /// <summary>
    /// ترمي شعاعاً من الإحداثيات (ox,oy) في اتجاه (dx,dy) وتحدد أقرب مسافة اصطدام مع حدود الساحة أو الموانع المنصوبة.
    /// </summary>
    public static int RaycastDistance(float ox, float oy, float dx, float dy, Arena arena)
    {
        // The starting value of 400 acts as the range limit: a hit is recorded only if it is
        // nearer than the current best.
        float best = 400f;

        // --- حدود الساحة الجدارية (Walls) ---
        best = RayHorizontal(ox, oy, dx, dy, 0, 0, arena.Width, best);             // جدار علوي
        // The four walls are the arena rectangle from (0,0) to (Width, Height); for example, a ray
        // from (50,50) pointing (0,1) in a 200-high arena reaches the bottom wall at t = 150.
        best = RayHorizontal(ox, oy, dx, dy, arena.Height, 0, arena.Width, best);  // جدار سفلي
        best = RayVertical(ox, oy, dx, dy, 0, 0, arena.Height, best);             // جدار أيسر
        best = RayVertical(ox, oy, dx, dy, arena.Width, 0, arena.Height, best);   // جدار أيمن

        // --- الموانع الصلبة (Obstacles) ---
        foreach (var obs in arena.Obstacles)
        {
            if (obs.IsCircle)
            {
                float cx = obs.X + obs.Width / 2f;
                float cy = obs.Y + obs.Width / 2f;
                best = RayCircle(ox, oy, dx, dy, cx, cy, obs.Width / 2f, best);
            }
            else
            {
                // A rectangular obstacle is tested as four edges, each limited to the obstacle's
                // span on the other axis.
                float x0 = obs.X, x1 = obs.X + obs.Width;
                float y0 = obs.Y, y1 = obs.Y + obs.Height;

                best = RayHorizontal(ox, oy, dx, dy, y0, x0, x1, best); // أعلى المكعب
                best = RayHorizontal(ox, oy, dx, dy, y1, x0, x1, best); // أسفل المكعب
                best = RayVertical(ox, oy, dx, dy, x0, y0, y1, best);   // يسار المكعب
                best = RayVertical(ox, oy, dx, dy, x1, y0, y1, best);   // يمين المكعب
            }
        }

        // The result is truncated toward zero, so a hit at 37.9 returns 37.
        return (int)float.Min(best, 400f);
    }

    /// <summary>
    /// يعالج الاصطدام بين جسم الروبوت وحدود الساحة وموانعها.
    /// </summary>
    public static (float newX, float newY, bool collided) ResolveCollisions(
        float x, float y, float heading,
        float chassisW, float chassisL, Arena arena)
    {
        // The chassis is treated as a circle whose radius is half its diagonal; a 12 by 16 chassis
        // has a diagonal of 20 and a radius of 10.
        float halfDiagonal = float.Sqrt(chassisW * chassisW + chassisL * chassisL) / 2f;
        bool collided = false;

        // --- تصادم جدران الساحة ---
        if (x - halfDiagonal < 0) { x = halfDiagonal; collided = true; }
        if (x + halfDiagonal > arena.Width) { x = arena.Width - halfDiagonal; collided = true; }
        if (y - halfDiagonal < 0) { y = halfDiagonal; collided = true; }
        if (y + halfDiagonal > arena.Height) { y = arena.Height - halfDiagonal; collided = true; }

        // --- تصادم موانع الساحة ---
        foreach (var obs in arena.Obstacles)
        {
            if (obs.IsCircle)
            {
                float cx = obs.X + obs.Width / 2f;
                float cy = obs.Y + obs.Width / 2f;
                float obsRadius = obs.Width / 2f;

                float dist = float.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                float minDist = halfDiagonal + obsRadius;

                // The body is pushed outward along the line from the obstacle centre by the
                // overlap. A near-zero distance is skipped because it has no direction to divide
                // by.
                if (dist < minDist && dist > 0.001f)
                {
                    float overlap = minDist - dist;
                    x += ((x - cx) / dist) * overlap;
                    y += ((y - cy) / dist) * overlap;
                    collided = true;
                }
            }
            else
            {
                // Clamping the robot centre into the rectangle gives the rectangle's closest point
                // to the centre.
                float closestX = float.Max(obs.X, float.Min(x, obs.X + obs.Width));
                float closestY = float.Max(obs.Y, float.Min(y, obs.Y + obs.Height));

                float dx = x - closestX;
                float dy = y - closestY;
                float dist = float.Sqrt(dx * dx + dy * dy);

                if (dist < halfDiagonal && dist > 0.001f)
                {
                    float overlap = halfDiagonal - dist;
                    x += (dx / dist) * overlap;
                    y += (dy / dist) * overlap;
                    collided = true;
                }
                else if (dist < 0.001f) // الروبوت داخل المانع تماماً
                {
                    // A centre inside the rectangle has no outward direction, so the robot is
                    // moved up to just above the obstacle's top edge.
                    y = obs.Y - halfDiagonal;
                    collided = true;
                }
            }
        }

        return (x, y, collided);
    }

    private static float PointToSegmentDistance(float px, float py, float x1, float y1, float x2, float y2)
    {
        float dx = x2 - x1, dy = y2 - y1;
        float len2 = dx * dx + dy * dy;
        if (len2 < 0.001f)
            return float.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));

        // t is the projection of the point onto the segment, clamped to the ends. For segment
        // (0,0)-(10,0) and point (15,3), t = 1.5 clamps to 1, giving (10,0) and a distance of
        // about 5.83.
        float t = float.Max(0, float.Min(1, ((px - x1) * dx + (py - y1) * dy) / len2));
        float projX = x1 + t * dx, projY = y1 + t * dy;
        return float.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
    }

    private static float RayHorizontal(float ox, float oy, float dx, float dy,
        float lineY, float xMin, float xMax, float best)
    {
        if (float.Abs(dy) < 1e-8f) return best;
        // t is measured in multiples of the direction vector, so it is a distance only when
        // (dx,dy) has unit length. A t of zero or less means the crossing lies behind the origin.
        float t = (lineY - oy) / dy;
        if (t <= 0) return best;
        float ix = ox + dx * t;
        return (ix >= xMin && ix <= xMax && t < best) ? t : best;
    }

    private static float RayVertical(float ox, float oy, float dx, float dy,
        float lineX, float yMin, float yMax, float best)
    {
        if (float.Abs(dx) < 1e-8f) return best;
        float t = (lineX - ox) / dx;
        if (t <= 0) return best;
        float iy = oy + dy * t;
        return (iy >= yMin && iy <= yMax && t < best) ? t : best;
    }

    private static float RayCircle(float ox, float oy, float dx, float dy,
        float cx, float cy, float r, float best)
    {
        float fx = ox - cx, fy = oy - cy;
        float a = dx * dx + dy * dy;
        float b = 2f * (fx * dx + fy * dy);
        float c = fx * fx + fy * fy - r * r;
        // The quadratic in t gives where the ray meets the circle. A negative discriminant means
        // it misses.
        float disc = b * b - 4f * a * c;

        if (disc < 0 || a < 1e-10f) return best;
        float sqrt = float.Sqrt(disc);
        float t1 = (-b - sqrt) / (2f * a);
        float t2 = (-b + sqrt) / (2f * a);

        // t1 is the nearer root. If the origin is inside the circle t1 is negative, and the exit
        // point t2 is used instead.
        if (t1 > 0 && t1 < best) return t1;
        if (t2 > 0 && t2 < best) return t2;
        return best;
    }
}
