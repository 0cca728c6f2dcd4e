using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// Shared Common managment for module initializer locations of AutoInitialize.g.cs to reference.
    /// </summary>
    internal class AutoInitialize
    {
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            DeploymentManagerCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
