/*
 * A wire joining a source pin to a target pin, with its own GUID id and a hex colour string that
 * callers may override.
 */
namespace CylaRex.Models;

public class Connection
{
    public string Id         { get; set; } = Guid.NewGuid().ToString();
    public Pin    SourcePin  { get; set; }
    public Pin    TargetPin  { get; set; }
    public string WireColor  { get; set; } = "#FF4444";
    public Connection(Pin source, Pin target, string wireColor = "#FF4444")
    { SourcePin=source; TargetPin=target; WireColor=wireColor; }
}
