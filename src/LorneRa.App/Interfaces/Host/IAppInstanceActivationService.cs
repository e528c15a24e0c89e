/*
 * Single entry point, Start, for instance activation handling.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IAppInstanceActivationService
{
    void Start();
}
