/*
 * Holds the file details that WinVerifyTrust reads. The constructor records the struct's
 * marshalled size, the path and an optional subject GUID copied into unmanaged memory, and Dispose
 * releases that memory.
 */
using System;
using System.Runtime.InteropServices;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The WINTRUST_FILE_INFO structure used by WinVerifyTrust.
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        #region Fields

        public UInt32 cbStruct;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        #endregion Fields

        #region Constructors

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // This is the size of the marshalled layout, not the managed one, because the native
            // side reads this value.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // Guid.Empty means no known subject: the pointer stays zero and nothing is allocated,
            // which is how AuthenticodeTools builds it.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        #endregion Constructors

        #region Destructors

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Only memory the constructor allocated is freed, so disposing an instance built with
            // Guid.Empty does nothing.
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }

        #endregion Destructors
    }
}
