/*
 * Answers, for one process id, whether that process is a service.
 */
namespace LorneRa.Core.Interfaces.Discovery;

public interface IServiceProcessDetector
{
    bool IsServiceProcess(int processId);
}
