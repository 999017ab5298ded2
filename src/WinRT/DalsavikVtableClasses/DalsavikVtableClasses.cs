#pragma warning disable 0169 // The field 'xxx' is never used

namespace WinRT.DalsavikVtableClasses;

using global::System;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::WinRT;

#pragma warning disable CS0067 // The event '_____' is never used

/// <summary>
/// Exposes one interface, IXamlType, for the XAML user type info objects.
/// </summary>
sealed class TeldaTec_TeldaTec_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// The expression body allocates a new array on every call; nothing is cached between calls.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() => new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
    {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            // IID and Vtable must come from the same Methods class; mixing them would pair one
            // interface's ID with another interface's function table.
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
        }
    };
}
/// <summary>
/// Three entries for this bindings type: IDataTemplateExtension, IDataTemplateComponent and
/// IComponentConnector, returned in the order written.
/// </summary>
sealed class TeldaTec_MainWindow_MainWindow_obj20_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() => new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
    {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
        }
    };
}
/// <summary>
/// Exposes only IXamlMetadataProvider, the interface through which XAML type metadata is queried.
/// </summary>
sealed class TeldaTec_TeldaTec_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() => new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
    {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
        }
    };
}
/// <summary>
/// MainWindow exposes only IComponentConnector, so it needs a single entry.
/// </summary>
sealed class TeldaTec_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() => new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
    {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
        }
    };
}
/// <summary>
/// App exposes two interfaces, IApplicationOverrides and IXamlMetadataProvider. The metadata
/// provider entry uses the same IID and vtable pair as the standalone provider type above.
/// </summary>
sealed class TeldaTec_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() => new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
    {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
        }
    };
}
/// <summary>
/// Exposes one interface, IXamlMember, for the XAML member info objects.
/// </summary>
sealed class TeldaTec_TeldaTec_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() => new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
    {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
        }
    };
}
