namespace LorneRa.Core.Models.Discovery;

/// <summary>
/// The safety verdict for sharing one listener, with the rule that decided it.
/// </summary>
public sealed record PortSafetyAssessment(PortSafetyLevel Level, string Reason);
