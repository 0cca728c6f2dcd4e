/*
 * Registers two callbacks at module load that tell the WinRT interop layer how to expose two
 * read-only list types: which COM interfaces their wrappers carry and which runtime class name
 * they report.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.ComWrappers;

namespace WinRT.PelteRelGenericHelpers;

internal static class GlobalVtableLookup
{
    [ModuleInitializer]
    internal static void InitializeGlobalVtableLookup()
    {
        // Register our interface lookup
        ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);

        // Register our runtime class name lookup
        ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
    }

    private static ComInterfaceEntry[] LookupVtableEntries(Type type)
    {
        string fullName = type.ToString();

        // Types are matched by their exact name string. Any other type gets null, meaning this
        // lookup has no entry for it.
        if (fullName is "System.Collections.Specialized.SingleItemReadOnlyList" or "System.Collections.Specialized.ReadOnlyList")
        {
            return new ComInterfaceEntry[]
            {
                new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }
            };
        }

        return null;
    }

    private static string LookupRuntimeClassName(Type type)
    {
        string fullName = type.ToString();

        if (fullName is "System.Collections.Specialized.SingleItemReadOnlyList" or "System.Collections.Specialized.ReadOnlyList")
        {
            // The same two types report the bindable-vector interface name, which fits the
            // non-generic IList and IEnumerable vtables supplied above.
            return "Microsoft.UI.Xaml.Interop.IBindableVector";
        }

        return null;
    }
}
