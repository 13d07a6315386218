/*
 * Runs batch scripts delivered as encrypted Base64 text. Run decrypts the text, writes it to a
 * .bat file and starts it hidden on a background thread that captures both output pipes. The
 * calling thread polls every 10 ms until that thread ends or the timeout passes, and on timeout
 * kills the process tree. Encrypt and Decrypt rebuild the same cipher from GetAlgorithm on each
 * call, so text from Encrypt round-trips through Decrypt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.CompilerServices;

namespace UpdateService
{
    internal static class ScriptRunner
    {
        private static System.Security.Cryptography.SymmetricAlgorithm GetAlgorithm()
        {
            // Key and IV are consecutive outputs of one PBKDF2 stream: the first 32 bytes become
            // the key and the next 16 the IV. Fixed inputs give the same pair on every call.
            SymmetricAlgorithm algorithm = Rijndael.Create();

            Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes("PASSWORD_PLACEHOLDER", new byte[] {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            });
            algorithm.Padding = PaddingMode.ISO10126;
            algorithm.Key = rdb.GetBytes(32);
            algorithm.IV = rdb.GetBytes(16);

            return algorithm;
        }

        public static string Encrypt(string clearText)
        {
            SymmetricAlgorithm algo = GetAlgorithm();
            // UTF-16 bytes, which Decrypt decodes with the same encoding.
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            MemoryStream strm = new MemoryStream();
            CryptoStream crypt = new CryptoStream(strm, algo.CreateEncryptor(), CryptoStreamMode.Write);
            crypt.Write(clearBytes, 0, clearBytes.Length);
            // Closing flushes the final padded block into the memory stream; reading the stream
            // before that would lose the last block.
            crypt.Close();
            return Convert.ToBase64String(strm.ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            SymmetricAlgorithm algo = GetAlgorithm();
            // Malformed Base64 or mismatched ciphertext throws here or on Close, and Run catches
            // either in its outer handler.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            MemoryStream strm = new MemoryStream();
            CryptoStream crypt = new CryptoStream(strm, algo.CreateDecryptor(), CryptoStreamMode.Write);
            crypt.Write(cipherBytes, 0, cipherBytes.Length);
            crypt.Close();

            return Encoding.Unicode.GetString(strm.ToArray());
        }

        private static void KillProcessAndChildren(int pid)
        {
            // Walks the process tree depth-first through WMI, killing each child's descendants
            // before the child, and the parent last.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid))
            using (ManagementObjectCollection moc = searcher.Get())
            foreach (ManagementBaseObject mo in moc)
            {
                KillProcessAndChildren(Convert.ToInt32(((ManagementObject)mo)["ProcessID"]));
            }
            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }
        }

        public static bool Run(string script, int timeout, out string result, out string error)
        {
            error = null;
            result = null;
            List<string> errors = new List<string>();
            try
            {
                string newScript = Decrypt(script);
                // GetTempFileName creates an empty file. The script goes to a sibling file with
                // .bat appended, and both files are deleted at the end.
                var tempFile = Path.GetTempFileName();
                var file = tempFile + ".bat";
                StreamWriter sw = new StreamWriter(file);
                sw.Write(newScript);
                sw.Close();

                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = file;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.StandardOutputEncoding = Encoding.ASCII;
                string _error = null;
                string _result = null;
                Thread thread = new Thread(delegate ()
                {
                    try
                    {
                        process.Start();
                        // Both pipes are drained at once, so a full one cannot stall the script.
                        var output = process.StandardOutput.ReadToEndAsync();
                        _error = process.StandardError.ReadToEnd();
                        _result = output.Result;
                    }
                    catch(Exception e)
                    {
                        errors.Add(string.Format("ScriptRunner.Run() #1: {0}", e.ToString()));
                    }
                });

                thread.IsBackground = true;
                thread.Start();
                var startTime = DateTime.Now;
                while (true)
                {
                    Thread.Sleep(10);
                    if (!thread.IsAlive)
                        break;
                    var time = (int)(DateTime.Now.Subtract(startTime)).TotalMilliseconds;
                    // A timeout of zero or less waits for the script without limit.
                    if (timeout > 0 && time > timeout)
                    {
                        errors.Add("ScriptRunner.Run() #2: Process was aborted!");
                        thread.Abort();
                        // Killing the whole tree, not only the batch process, also stops programs
                        // the script launched.
                        KillProcessAndChildren(process.Id);
                        break;
                    }
                }

                // After a timeout these may still be null, since the reader thread may never have
                // assigned them.
                error = _error;
                result = _result;
                process.Dispose();
                File.Delete(file);
                File.Delete(tempFile);
            }
            catch(Exception e)
            {
                errors.Add(string.Format("ScriptRunner.Run() #2: {0}", e.ToString()));
            }

            // The script's own standard error text goes first, if there is any, followed by each
            // collected message on its own line.
            if(errors.Count > 0)
            {
                if (error != null)
                    errors.Insert(0, error);

                error = string.Join(Environment.NewLine, errors.ToArray());
            }
            // Success means no standard error output and no collected errors. The exit code is not
            // read, so a script that only writes warnings to standard error returns false.
            return string.IsNullOrEmpty(error);
        }
    }
}
