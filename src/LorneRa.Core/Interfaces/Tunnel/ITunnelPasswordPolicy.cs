/*
 * Password length bounds, a text description of the rules and validation that returns a result
 * object.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelPasswordPolicy
{
    int MinimumLength { get; }
    int MaximumLength { get; }
    string RulesDescription { get; }

    PasswordValidationResult Validate(string password);
}
