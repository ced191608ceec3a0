// Stands in for the outside Common library's EnvironmentHelper.
namespace Common
{
    public static class EnvironmentHelper
    {
        /// <summary>
        /// Makes the program's own folder current, since a Windows service starts in the system folder.
        /// </summary>
        public static void ChangeDirectory(string[] args)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }
    }
}
