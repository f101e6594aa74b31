using System.Runtime;

namespace VelreVia
{
    public static class DotNetChecker
    {
        /// <summary>
        /// GCSettings.LargeObjectHeapCompactionMode first came with .NET Framework 4.5.1, so a
        /// runtime that has it offers 4.5.1 or later.
        /// </summary>
        public static bool Is451Installed()
        {
            return typeof(GCSettings).GetProperty("LargeObjectHeapCompactionMode") != null;
        }
    }
}
