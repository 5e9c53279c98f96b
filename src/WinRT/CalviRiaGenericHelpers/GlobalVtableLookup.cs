/*
 * Registers two type lookups with the WinRT COM wrapper support when the module loads. A
 * System.ComponentModel.Container gets one IDisposable interface entry and the runtime class name
 * Windows.Foundation.IClosable. Every other type gets null from this mapping.
 */
namespace WinRT.CalviRiaGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// As a module initializer, this runs before other code in the module, so the lookups are
        /// in place before any object is wrapped.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
        {
            string typeFullName = type.ToString();
            // Types are matched by the full name from ToString, not by Type identity.
            if (typeFullName == "System.ComponentModel.Container")
            {
                return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]{
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry(){
                IID = global::ABI.System.IDisposableMethods.IID,
                Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
            },
            };
            }
            return null; // No match in this mapping
        }
        private static string LookupRuntimeClassName(global::System.Type type)
        {
            string typeFullName = type.ToString();
            if (typeFullName == "System.ComponentModel.Container")
            {
                return "Windows.Foundation.IClosable";
            }
            return null; // No match in this mapping
        }
    }
}
