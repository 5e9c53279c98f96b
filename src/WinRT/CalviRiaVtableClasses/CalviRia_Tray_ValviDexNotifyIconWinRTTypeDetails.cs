/*
 * Reports the COM interfaces exposed for the type named in the class: a single IDisposable entry
 * with its ABI vtable. Warnings are disabled for the whole file.
 */
#pragma warning disable 
using System.Runtime.InteropServices;
namespace WinRT.CalviRiaVtableClasses
{
    sealed class CalviRia_Tray_ValviDexNotifyIconWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // Each call returns a new array.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]{
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry(){
                IID = global::ABI.System.IDisposableMethods.IID,
                Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
            },
            };
        }
    }
}
