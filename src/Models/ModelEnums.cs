/*
 * Shared model enumerations, numbered from zero by position, so each type's first member is its
 * default value.
 */
namespace CylaRex.Models;

public enum ErrorSeverity { Warning, Error }

public enum PinMode { Input, Output, InputPullup }

public enum PinState { High, Low, Floating }

public enum PinType { Digital, Power, Ground, Analog }

public enum SkillLevel { Beginner, Intermediate, Advanced }

public enum SubscriptionTier { None, Basic, Advanced }
