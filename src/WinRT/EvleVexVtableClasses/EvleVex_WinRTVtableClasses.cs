/*
 * Supplies, for each exposed type, the fixed set of COM interfaces a managed object offers when it
 * is handed to native WinRT code. Each class implements IWinRTExposedTypeDetails with one method
 * that builds an array of ComInterfaceEntry values. Each entry pairs an interface IID with the ABI
 * vtable that forwards native calls into the managed implementation. The classes hold no state and
 * do not depend on one another, so their methods can be called in any order and any number of
 * times.
 */
using WinRT;
using System.Runtime.InteropServices;

namespace WinRT.EvleVexVtableClasses
{
    /// <summary>
    /// Lists eight interfaces: the override layers of a page-level control, running through
    /// UIElement, FrameworkElement, Control and Page overrides. It adds the Composition animation
    /// and visual element interfaces and IComponentConnector.
    /// </summary>
    internal sealed class EvleVex_Pages_DataControlsPageWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // A new array is built on every call, so a caller that changes it does not affect
            // later calls.
            return
            [
                new ComWrappers.ComInterfaceEntry
                {
                    // Each IID is paired with the vtable from the same ABI Methods class; mixing
                    // them would send native calls for one interface into the methods of another.
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            ];
        }

    }
    /// <summary>
    /// Exposes only IComponentConnector, the interface through which XAML markup connects elements
    /// to the object.
    /// </summary>
    internal sealed class EvleVex_MainWindow_MainWindow_obj1_BindingsWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            ];
        }

    }
    /// <summary>
    /// A single IXamlMetadataProvider entry, through which native XAML asks for type information by
    /// name or type.
    /// </summary>
    internal sealed class EvleVex_EvleVex_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            ];
        }

    }
    /// <summary>
    /// A single IXamlType entry, the interface XAML reads to learn about one type and create
    /// instances of it.
    /// </summary>
    internal sealed class EvleVex_EvleVex_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            ];
        }

    }
    /// <summary>
    /// A single IXamlMember entry, the interface XAML uses to get and set one property on an
    /// instance.
    /// </summary>
    internal sealed class EvleVex_EvleVex_XamlTypeInfo_XamlMemberWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            ];
        }

    }
    /// <summary>
    /// Two entries. IApplicationOverrides lets the native application call launch overrides such as
    /// OnLaunched. IXamlMetadataProvider lets the application object itself answer XAML type
    /// lookups.
    /// </summary>
    internal sealed class EvleVex_AppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            ];
        }

    }
}//WinRT.EvleVexVtableClasses
