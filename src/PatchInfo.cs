using System.Collections.Generic;

namespace NexusLauncher
{
    /// <summary>
    /// One numbered patch archive listed in the remote patch index.
    /// </summary>
    public sealed class PatchInfo
    {
        /// <summary>
        /// Gets or sets the patch number; patches are applied in ascending order.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Gets or sets the archive path, relative to the patch server's base URL.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the archive size in bytes, or -1 if unknown.
        /// </summary>
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// Orders patches by their number.
    /// </summary>
    public sealed class PatchInfoComparer : IComparer<PatchInfo>
    {
        /// <summary>
        /// Compares two patches by number.
        /// </summary>
        public int Compare(PatchInfo x, PatchInfo y)
        {
            return x.Number.CompareTo(y.Number);
        }
    }
}
