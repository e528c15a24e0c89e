/*
 * Hands out a port scanner through its single Create method.
 */
namespace LorneRa.Core.Interfaces.Discovery;

public interface IPortScannerFactory
{
    IPortScanner Create();
}
