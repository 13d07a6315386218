using System;
using System.Runtime.InteropServices;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The WINTRUST_DATA structure used by WinVerifyTrust, asking for the check of one file with
    /// no user interface and no revocation check.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA
    {
        public UInt32 cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UInt32 dwUIChoice;
        public UInt32 fdwRevocationChecks;
        public UInt32 dwUnionChoice;
        public IntPtr pFile;
        public UInt32 dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public UInt32 dwProvFlags;
        public UInt32 dwUIContext;

        private const UInt32 WTD_UI_NONE = 2;
        private const UInt32 WTD_REVOKE_NONE = 0;
        private const UInt32 WTD_CHOICE_FILE = 1;

        /// <summary>
        /// The file info is copied to unmanaged memory that the structure points at. Nothing frees
        /// it, so every verification, one for each software payload, leaves that small block.
        /// </summary>
        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = WTD_UI_NONE;
            fdwRevocationChecks = WTD_REVOKE_NONE;
            dwUnionChoice = WTD_CHOICE_FILE;
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = 0;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0;
            dwUIContext = 0;
        }
    }

    /// <summary>
    /// How an UnmanagedPointer's memory was allocated: with AllocHGlobal, the only way used.
    /// </summary>
    internal enum AllocMethod
    {
        HGlobal
    }

    /// <summary>
    /// Unmanaged memory from AllocHGlobal that is freed when disposed.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr pointer;

        public UnmanagedPointer(IntPtr pointer, AllocMethod method)
        {
            this.pointer = pointer;
        }

        public static explicit operator IntPtr(UnmanagedPointer unmanagedPointer)
        {
            return unmanagedPointer.pointer;
        }

        public void Dispose()
        {
            if (pointer == IntPtr.Zero)
                return;
            Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
        }
    }
}
