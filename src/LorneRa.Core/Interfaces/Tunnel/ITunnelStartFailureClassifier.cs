/*
 * Maps a tunnel start failure to a classification.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelStartFailureClassifier
{
    TunnelStartFailureClassification Classify(TunnelStartFailure failure);
}
