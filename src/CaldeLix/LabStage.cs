namespace CylaRex.CaldeLix;

/// one level of the caldelix
public sealed record LabStage(string Id, string NameAr);
