using System;
using System.IO;
using System.Linq;

namespace WelroLia
{
    /// <summary>
    /// The companion support program.
    /// </summary>
    public static class HPSA
    {
        /// <summary>
        /// True when its program folder lies under a folder that ProgramFiles or ProgramFiles(x86)
        /// names.
        /// </summary>
        public static bool IsInstalled()
        {
            return new[] { "ProgramFiles", "ProgramFiles(x86)" }
                .Select(Environment.GetEnvironmentVariable)
                .Any(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(Path.Combine(folder, "HP", "HP Support Assistant")));
        }
    }
}
