/*
 * Plain enumerations, each numbered from zero in declaration order since none sets a value.
 */
namespace CylaRex.CaldeLix;

public enum CaldeLixLevel { Explorer, Trainer, Engineer }

public enum FlowKind { Start, Step, Ask, End }

public enum RuleAction { None, Stop, Go, Back, Other }

public enum StopWhen { Never, Always, Closer, FartherOrEqual }
