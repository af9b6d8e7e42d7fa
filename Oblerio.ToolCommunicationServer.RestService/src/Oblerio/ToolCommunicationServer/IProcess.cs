/*
 * Starts an external executable and observes its exit state, exit code and main window.
 */
namespace Oblerio.ToolCommunicationServer
{
    public interface IProcess
    {
        bool HasExited { get; }
        int ExitCode { get; }
        bool HasMainWindow { get; }
    }

    public interface IProcessStarter
    {
        IProcess Start(string executable, string arguments);
    }
}
