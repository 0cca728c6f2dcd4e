using System;

namespace Microsoft.WindowsAppSDK.Runtime
{
    /// <summary>
    /// Identity
    /// </summary>
    internal class Identity
    {
        /// <summary>
        /// Publisher
        /// </summary>
        internal const string Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";

        /// <summary>
        /// PublisherId
        /// </summary>
        internal const string PublisherId = "8wekyb3d8bbwe";
    }

    /// <summary>
    /// Version
    /// </summary>
    internal class Version
    {
        /// <summary>
        /// Major
        /// </summary>
        internal const ushort Major = 2;

        /// <summary>
        /// Minor
        /// </summary>
        internal const ushort Minor = 0;

        /// <summary>
        /// Build
        /// </summary>
        internal const ushort Build = 1;

        /// <summary>
        /// Revision
        /// </summary>
        internal const ushort Revision = 0;

        /// <summary>
        /// Version.UInt64
        /// </summary>
        internal const UInt64 UInt64 = 
            (((UInt64)Major) << 48) |
            (((UInt64)Minor) << 32) |
            (((UInt64)Build) << 16) |
            (((UInt64)Revision) << 0);

        /// <summary>
        /// Version.DotQuadString
        /// </summary>
        internal const string DotQuadString = "2.0.1.0";
    }

    namespace Packages
    {
        /// <summary>
        /// Framework
        /// </summary>
        internal class Framework
        {
            /// <summary>
            /// PackageFamilyName
            /// </summary>
            internal const string PackageFamilyName = "Microsoft.WindowsAppRuntime.2_8wekyb3d8bbwe";
        }
        /// <summary>
        /// Main
        /// </summary>
        internal class Main
        {
            /// <summary>
            /// PackageFamilyName
            /// </summary>
            internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Main.2_8wekyb3d8bbwe";
        }
        /// <summary>
        /// Singleton
        /// </summary>
        internal class Singleton
        {
            /// <summary>
            /// PackageFamilyName
            /// </summary>
            internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
        }

        namespace DDLM
        {
            /// <summary>
            /// X86 DDLM
            /// </summary>
            internal class X86
            {
                /// <summary>
                /// PackageFamilyName
                /// </summary>
                internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.0.1.0-x8_8wekyb3d8bbwe";
            }
            /// <summary>
            /// X64 DDLM
            /// </summary>
            internal class X64
            {
                /// <summary>
                /// PackageFamilyName
                /// </summary>
                internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.0.1.0-x6_8wekyb3d8bbwe";
            }
            /// <summary>
            /// Arm64 DDLM
            /// </summary>
            internal class Arm64
            {
                /// <summary>
                /// PackageFamilyName
                /// </summary>
                internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.0.1.0-a6_8wekyb3d8bbwe";
            }
        }
    }
}
