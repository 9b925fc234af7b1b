/*
 * Gives the folder an assembly was loaded from, as the directory of its file location.
 */
using System.IO;
using System.Reflection;

namespace Csc.Infrastructure.Utililities
{
    public static class ReflectionHelpers
    {
        public static string GetDirectoryName(Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }
}
