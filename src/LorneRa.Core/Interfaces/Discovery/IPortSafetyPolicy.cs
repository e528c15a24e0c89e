/*
 * Gives a safety verdict for one listening port whose owner process may be unknown.
 */
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IPortSafetyPolicy
{
    PortSafetyAssessment Assess(PortInfo port, ProcessMetadata? process);
}
