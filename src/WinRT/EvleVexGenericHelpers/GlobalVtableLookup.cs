/*
 * Registers two type-based lookups with the CsWinRT ComWrappers support, so two list types can
 * cross into native WinRT code. Both lookups match a type by the exact string from
 * Type.ToString(). A matching type is exposed as an IList and IEnumerable pair under the
 * IBindableVector runtime class name, and both lookups return null for any other type.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WinRT.EvleVexGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// Runs once when the module loads, before other code in the assembly, so both lookups are
        /// in place before the first object reaches native code.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            // Plug into the built-in one
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        private static ComWrappers.ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            // SingleItemReadOnlyList<T>
            if (type.ToString().Equals("System.Collections.Specialized.SingleItemReadOnlyList") ||
                type.ToString().Equals("System.Collections.Specialized.ReadOnlyList"))
            {
                return
                [
                    new ComWrappers.ComInterfaceEntry
                    {
                        IID = global::ABI.System.Collections.IListMethods.IID,
                        Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr,
                    },
                    new ComWrappers.ComInterfaceEntry
                    {
                        IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                        Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr,
                    }
                ];
            }

            return null;
        }

        private static string LookupRuntimeClassName(Type type)
        {
            // SingleItemReadOnlyList<T>
            if (type.ToString().Equals("System.Collections.Specialized.SingleItemReadOnlyList") ||
                type.ToString().Equals("System.Collections.Specialized.ReadOnlyList"))
            {
                // This agrees with the IList entry above, which the projection presents to XAML as
                // IBindableVector.
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }

            return null;
        }
    }
}//WinRT.EvleVexGenericHelpers
