namespace CylaRex.CaldeLix.Engine;

/// <summary>A 2-D point or direction on the think tracks.</summary>
public readonly record struct P2(double X, double Y)
{
    public static P2 operator +(P2 a, P2 b) => new(a.X + b.X, a.Y + b.Y);
    public static P2 operator -(P2 a, P2 b) => new(a.X - b.X, a.Y - b.Y);
    public static P2 operator *(P2 a, double k) => new(a.X * k, a.Y * k);

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>The same direction, length one.</summary>
    public P2 Unit => this * (1 / Length);

    /// <summary>Turned a quarter towards the left edge (the edge the track builds with +normal).</summary>
    public P2 LeftNormal => new(-Y, X);

    public double Dot(P2 o) => X * o.X + Y * o.Y;
}

/// <summary>One straight wall of a think track, from A to B.</summary>
public readonly record struct Wall(P2 A, P2 B);
