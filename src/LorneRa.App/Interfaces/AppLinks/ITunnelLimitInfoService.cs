/*
 * Shows tunnel limit information and takes no input.
 */
namespace LorneRa.App.Interfaces.AppLinks;

public interface ITunnelLimitInfoService
{
    void Show();
}
