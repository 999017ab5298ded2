/*
 * At module load, registers two type-keyed callbacks with the WinRT ComWrappers support.
 * FileStream and MemoryStream then get a COM interface table exposing IDisposable's ABI vtable and
 * report the runtime class name Windows.Foundation.IClosable. Both callbacks key on
 * Type.ToString() and return null for every other type.
 */
namespace WinRT.DalsavikGenericHelpers;

using global::System;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::WinRT;
using global::System.Runtime.InteropServices;

internal static class GlobalVtableLookup
{
    /// <summary>
    /// Resolves vtables for global, COM reference and argument types.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitializeGlobalVtableLookup()
    {
        global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
        global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
    }

    /// <summary>
    /// Resolves vtables for COM reference and argument types.
    /// </summary>
    private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
    {
        // Matching is on the exact type name, so a subclass of FileStream or MemoryStream produces
        // a different string and falls through to null.
        switch (type.ToString())
        {
            case "System.IO.FileStream":
            case "System.IO.MemoryStream":
                return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                {
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                    {
                        // In WinRT, IDisposable projects as IClosable, which is why this entry
                        // pairs with the class name returned below.
                        IID = global::ABI.System.IDisposableMethods.IID,
                        Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                    }
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves runtime class names for COM reference and argument types.
    /// </summary>
    private static string LookupRuntimeClassName(global::System.Type type)
    {
        // Keep this list in step with LookupVtableEntries: the same two names and the same null
        // fallback for everything else.
        switch (type.ToString())
        {
            case "System.IO.FileStream":
            case "System.IO.MemoryStream":
                return "Windows.Foundation.IClosable";
            default:
                return null;
        }
    }
}
