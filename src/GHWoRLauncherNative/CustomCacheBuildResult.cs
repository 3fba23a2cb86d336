/*
 * Mutable record of one custom cache build: whether it ran or was skipped, package, manifest,
 * metadata and song counts, backend, fingerprint, message and warnings.
 */
using System.Collections.Generic;

namespace GHWoRLauncherNative
{
    internal sealed class CustomCacheBuildResult
    {
        public bool Built;
        public bool Skipped;
        public int SourcePackages;
        public int CustomPackages;
        public int ManifestCount;
        public int MetadataCount;
        public int SongCount;
        public string Backend;
        public string Fingerprint;
        public string Message;
        public readonly List<string> Warnings = new List<string>();
    }
}
