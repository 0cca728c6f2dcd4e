using System;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentManagerCS
{
    /// <summary>
    /// Common managment for AutoInitialize module initializers.
    /// </summary>
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            DeploymentResult deploymentResult = DeploymentManager.Initialize(Options);
            if (deploymentResult.Status != DeploymentStatus.Ok)
            {
                global::System.Environment.Exit(deploymentResult.ExtendedError.HResult);
                global::System.Environment.FailFast($"WindowsAppRuntime.DeploymentManager.Initialize error 0x{{hr:X}}");
            }
        }

        internal static DeploymentInitializeOptions Options
        {
            get
            {
                return new DeploymentInitializeOptions()
                {
                    OnErrorShowUI = true
                };
            }
        }
    }
}
