// Stands in for the outside Common library's IOHelper.
using System.IO.Compression;

namespace Common
{
    public static class IOHelper
    {
        public static void DecompressZip(string zipFile, string directory)
        {
            ZipFile.ExtractToDirectory(zipFile, directory, true);
        }

        public static void DeleteDirectory(string directory)
        {
            Directory.Delete(directory, true);
        }
    }
}
