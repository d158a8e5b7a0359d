namespace CylaRex.CaldeLix.Engine;

/// <summary>One rule line the student edits on the think track: if <see cref="Sensor"/>
/// reads less than (or at least) <see cref="Cm"/>, then <see cref="Then"/>. The editable
/// form of one <see cref="RuleCondition"/> and its <see cref="Rule"/>.</summary>
public sealed class StudentLine
{
    public int Sensor { get; set; }
    public bool Less { get; set; }
    public int Cm { get; set; }
    public DriveAction Then { get; set; }
}
