/*
 * Buddy enumerations, each member numbered from zero by position.
 */
namespace CylaRex.Models.Buddy;

public enum ActKind { Jump, Stop, Light, Alarm, Spray }

public enum BodyShape { Round, Egg, Tall }

public enum BrainAct { Light, Sound, Wave, Move, Stop }
