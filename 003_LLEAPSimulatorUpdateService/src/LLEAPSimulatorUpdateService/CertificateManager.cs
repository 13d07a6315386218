/*
 * Decides whether a file passes the update service's signature check. A path containing
 * "trackerserver" in any letter case first gets a chance through an MD5 digest matched against two
 * fixed values. Every other file, and one whose digest doesn't match, must pass WinVerifyTrust
 * through AuthenticodeTools and carry a signer certificate with one of two fixed serial numbers.
 * Each outcome is logged, and any exception yields false.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography;

namespace LLEAPSimulatorUpdateService
{
    internal static class CertificateManager
    {
        public static bool IsTrusted(string fileName)
        {
            try
            {
                // The whole lowercased path is searched, so a match anywhere counts, directory
                // names included.
                if (fileName.ToLowerInvariant().Contains("trackerserver"))
                {
                    UpdateService.Log.Info("Encountered TrackerServer");

                    /////common method to get the hash is with certutil on windows server: certutil -hashfile <path>\TrackerServer.exe MD5
                    /////see http://stackoverflow.com/questions/21218252/c-sharp-compute-md5-of-file for examples how to get the hash in C#
                    string signatureHash = "";
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(fileName))
                        {
                            byte[] hash = md5.ComputeHash(stream);
                            StringBuilder sb = new StringBuilder(hash.Length * 2);

                            foreach (byte b in hash)
                            {
                                // Each byte becomes two lowercase hex digits, so the 16-byte
                                // digest becomes 32 characters; for example, byte 0x0A gives "0a".
                                // The literals below are compared in that form.
                                sb.AppendFormat("{0:x2}", b);
                            }

                            signatureHash = sb.ToString();
                        }
                    }
                    
                    // A digest that doesn't match doesn't reject the file; it falls through to the
                    // certificate check.
                    if (signatureHash == "38ff2cafe53851327fcc41caffcb42e9" || signatureHash == "7777bc38dfde37f196dfd34c3361ab5f") //MD5 hash from when I accpeted and listed with certutil
                    {
                        UpdateService.Log.Info("TrackerServer accepted");
                        return true;
                    }
                }

                // This throws for a file without an embedded signature, and the catch turns that
                // into false.
                X509Certificate ct = X509Certificate.CreateFromSignedFile(fileName);
                bool issigned = AuthenticodeTools.IsTrusted(fileName);
                string serialnumber = ct.GetSerialNumberString();

                if (issigned)
                {
                    if (serialnumber == "029C4F22146F8437E1A76C4A309477C7" || serialnumber == "7E6B317AE38AA382A258235405411355")
                    {
                        UpdateService.Log.Info("Signing verified");

                        return true;
                    }
                }

                // The log line doesn't distinguish a failed trust check from an unmatched serial
                // number.
                UpdateService.Log.Info("Signing verification fail on " + ct.Subject + " issues by " + ct.Issuer);

                return false;
            }
            catch(Exception ex)
            {
                UpdateService.Log.Error(ex, "Not signed");
                return false;
            }

        }
    }
}
