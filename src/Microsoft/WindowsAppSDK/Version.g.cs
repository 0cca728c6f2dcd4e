namespace Microsoft.WindowsAppSDK
{
    /// <summary>
    /// Windows App SDK Release
    /// </summary>
    internal class Release
    {
        /// <summary>
        /// Major version
        /// </summary>
        internal const ushort Major = 2;

        /// <summary>
        /// Minor version
        /// </summary>
        internal const ushort Minor = 0;

        /// <summary>
        /// Patch
        /// </summary>
        internal const ushort Patch = 1;

        /// <summary>
        /// Major.Minor
        /// </summary>
        internal const uint MajorMinor = (((uint)(Major)) << 16) | ((uint)(Minor));

        /// <summary>
        /// Channel
        /// </summary>
        internal const string Channel = "stable";

        /// <summary>
        /// Version Tag
        /// </summary>
        internal const string VersionTag = "";

        /// <summary>
        /// Version Short Tag
        /// </summary>
        internal const string VersionShortTag = "";

        /// <summary>
        /// Formatted Version Tag
        /// </summary>
        internal const string FormattedVersionTag = "";

        /// <summary>
        /// Formatted Version Short Tag
        /// </summary>
        internal const string FormattedVersionShortTag = "";
    }
}
