/*
 * Starts executables through the shell and wraps the resulting process in an IProcess. The wrapper
 * tolerates a null process by reporting it as exited with exit code -1 and with no main window.
 */
using System;
using System.Diagnostics;

namespace Oblerio.ToolCommunicationServer
{
    /// <summary>
    /// Starts processes using <see cref="System.Diagnostics"/>.
    /// </summary>
    public class DefaultProcessStarter : IProcessStarter
    {
        /// <inheritdoc />
        public IProcess Start(string executable, string arguments)
        {
            // With UseShellExecute, Process.Start can return null when no new process is started;
            // DefaultProcess handles that case.
            var process = System.Diagnostics.Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = true });
            return new DefaultProcess(process);
        }

        private class DefaultProcess : IProcess
        {
            private readonly System.Diagnostics.Process _process;

            public DefaultProcess(System.Diagnostics.Process process)
            {
                _process = process;
            }

            public bool HasExited => _process?.HasExited ?? true;

            public int ExitCode => _process?.ExitCode ?? -1;

            /// <summary>
            /// WaitForInputIdle(0) does not wait; it only checks that the window's process is
            /// already idle.
            /// </summary>
            public bool HasMainWindow => _process != null && _process.MainWindowHandle != IntPtr.Zero && _process.WaitForInputIdle(0);
        }
    }
}
