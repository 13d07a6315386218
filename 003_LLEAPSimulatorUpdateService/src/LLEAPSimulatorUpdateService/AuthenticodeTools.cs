/*
 * Checks a file's Authenticode signature with WinVerifyTrust from Wintrust.dll. The string
 * overload builds the file info and trust data, copies the action GUID and the trust data into
 * unmanaged buffers and passes their addresses to the native function. IsTrusted then reduces the
 * returned status code to a bool.
 */
using System;
using System.Runtime.InteropServices;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// Authenticode verification helpers.
    /// </summary>
    internal static class AuthenticodeTools
    {
        #region DllImport

        /// <summary>
        /// Raw native entry point. PreserveSig keeps the status as the return value rather than
        /// turning failures into exceptions. The private string overload below shares its name.
        /// </summary>
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern uint WinVerifyTrust(
             IntPtr hWnd,
             IntPtr pgActionID,
             IntPtr pWinTrustData);

        #endregion DllImport

        #region WinVerifyTrust

        /// <summary>
        /// Verify if file is trusted
        /// </summary>
        /// <param name="fileName">file to verify</param>
        /// <returns>0 - if trusted</returns>
        private static uint WinVerifyTrust(string fileName)
        {
            Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result;

            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                WINTRUST_DATA wvtData = new WINTRUST_DATA(fileInfo);

                IntPtr pGuid = (IntPtr)guidPtr;
                IntPtr pWVTData = (IntPtr)wvtDataPtr;

                // The native function takes addresses, so the GUID and the trust data must both be
                // marshalled into the buffers above before the call.
                Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
                Marshal.StructureToPtr(wvtData, pWVTData, true);

                // The call runs inside the using blocks, so the file info and both buffers are
                // still alive while native code reads them.
                result = WinVerifyTrust(IntPtr.Zero, pGuid, pWVTData);
            }

            return result;
        }

        /// <summary>
        /// Verify if file is trusted
        /// </summary>
        /// <param name="fileName">file to verify</param>
        /// <returns>True - if trusted</returns>
        public static bool IsTrusted(string fileName)
        {
            // WinVerifyTrust reports success as zero, so any nonzero status becomes false.
            return WinVerifyTrust(fileName) == 0;
        }

        #endregion WinVerifyTrust
    }
}
