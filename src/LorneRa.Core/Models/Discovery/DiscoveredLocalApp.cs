/*
 * Groups one discovered app with the probe result and safety assessment behind it; the process
 * metadata may be absent.
 */
using LorneRa.Core.Models.System;

namespace LorneRa.Core.Models.Discovery;

public sealed class DiscoveredLocalApp
{
    public required LocalApp App { get; init; }

    public required HttpProbeResult Probe { get; init; }

    public required PortSafetyAssessment SafetyAssessment { get; init; }

    public ProcessMetadata? Process { get; init; }
}
