/*
 * Lists, for several XAML page, view, binding and metadata types, the WinRT interfaces that a COM
 * wrapper around an instance exposes to native callers. Each class implements
 * IWinRTExposedTypeDetails with one method that returns an array pairing each interface IID with
 * the vtable pointer that routes native calls on that interface into the managed projection. No
 * class holds state and no method calls another. The sets range from a single metadata interface
 * up to eight element interfaces.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.ComWrappers;
using WinRT.PelteRelGenericHelpers;

// Internal types
namespace WinRT.PelteRelVtableClasses
{
    /// <summary>
    /// Seven entries: the UIElement override, composition animation and visual-element interfaces,
    /// the FrameworkElement and Control overrides, and the XAML component connector. Unlike the
    /// dialog and page sets below, it has no content-control or page overrides.
    /// </summary>
    internal sealed class PelteRel_Views_WifiConnectingViewWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        /// <summary>
        /// A new array is built on each call, so a caller that keeps or edits the result does not
        /// change what later calls return.
        /// </summary>
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // Each IID and its vtable come from the same ABI helper type. Taking them from
                    // different helpers would make the wrapper answer one interface with another
                    // interface's method table.
                    IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// Eight entries: the seven element interfaces of the view above plus the ContentControl
    /// override interface, listed right after the Control overrides.
    /// </summary>
    internal sealed class PelteRel_Views_TermsViewerDialogWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // The UIElement override entry leads every element set in this file. It is
                    // followed by the composition interfaces, then the overrides from the
                    // framework level down to the most derived control class.
                    IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IContentControlOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IContentControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// Three entries and none of the element overrides: the data template extension and data
    /// template component interfaces, plus the component connector.
    /// </summary>
    internal sealed class PelteRel_Views_WifiSetupView_WifiSetupView_obj12_BindingsWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            // The connector comes last here, as it does in every element set.
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // Among the sets shown, only this one carries the two data-template
                    // interfaces.
                    IID = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// Eight entries: the same element interfaces as the wifi-connecting view, plus the Page
    /// override interface in the slot where the dialog set has its content-control overrides.
    /// </summary>
    internal sealed class PelteRel_MainPageWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// A single entry, the XAML member interface, with none of the element or connector interfaces.
    /// </summary>
    internal sealed class PelteRel_PelteRel_XamlTypeInfo_XamlMemberWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // This one pairing decides everything a native caller can query on the
                    // wrapper, so the IID and vtable must stay matched.
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// A single entry, the component connector. Unlike the WifiSetupView binding set, it lacks the
    /// two data-template interfaces.
    /// </summary>
    internal sealed class PelteRel_Views_ChairIcon_ChairIcon_obj1_BindingsWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // The connector is the one interface shared by every element set and both
                    // binding sets, though not by the metadata sets or the app.
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// A single entry, the XAML type interface.
    /// </summary>
    internal sealed class PelteRel_PelteRel_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // IXamlType lets native XAML ask about a type, as IXamlMember does for a
                    // member in the set above.
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// A single entry, the XAML metadata provider interface. The App set below exposes the same IID
    /// and vtable alongside its application overrides.
    /// </summary>
    internal sealed class PelteRel_PelteRel_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// Two entries, the application override callbacks and the XAML metadata provider, so a wrapper
    /// around the app can answer both override calls such as launch and metadata lookups.
    /// </summary>
    internal sealed class PelteRel_AppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry
                {
                    // The application override interface comes first. No element, control or
                    // connector interfaces appear, because the application object is not a UI
                    // element.
                    IID = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
