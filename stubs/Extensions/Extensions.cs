// Stand-in for the maker's Platform.Extensions library, which cannot be had here: only the
// members that Platform.Modules calls.
using System.IO;
using System.Linq;
using System.Reflection;

namespace Platform.Extensions
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The folder that holds the assembly's file.
        /// </summary>
        public static string GetFolder(this Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Replaces each character that is not valid in a path on this system.
        /// </summary>
        public static string MakeValidFilePath(this string value, char replacement)
        {
            return Replace(value, Path.GetInvalidPathChars(), replacement);
        }

        /// <summary>
        /// Replaces each character that is not valid in a file name on this system.
        /// </summary>
        public static string MakeValidFileName(this string value, char replacement)
        {
            return Replace(value, Path.GetInvalidFileNameChars(), replacement);
        }

        private static string Replace(string value, char[] invalid, char replacement)
        {
            return new string(value.Select(c => invalid.Contains(c) ? replacement : c).ToArray());
        }
    }
}
