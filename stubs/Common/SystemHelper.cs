// Stands in for the outside Common library's SystemHelper.
using System.Diagnostics;

namespace Common
{
    public static class SystemHelper
    {
        public static void LinuxShell(string command)
        {
            Shell("bash", "-c", command);
        }

        public static void WindowsShell(string command)
        {
            Shell("cmd", "/c", command);
        }

        private static void Shell(string fileName, string option, string command)
        {
            using var process = Process.Start(fileName, new[] { option, command });
            process.WaitForExit();
        }
    }
}
