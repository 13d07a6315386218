using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using UpdateService;

namespace LLEAPSimulatorUpdateService.App_Start
{
    public static class FileHandler
    {
        /// <summary>
        /// Returns the text between filename=" and the last quote on the second line of the first
        /// 256 bytes of the body, e.g. cb500.payload from the header sketched below.
        /// </summary>
        public static string GetFilename(HttpRequestMessage request)
        {
            Stream st = request.Content.ReadAsStreamAsync().Result;
            int N = 256;
            byte[] bytes = new byte[N];
            st.Read(bytes, 0, N); // 256 chars readed
            string s = Encoding.UTF8.GetString(bytes);

            //          ------WebKitFormBoundaryaIeB4mrmjxxSZ4t2
            // 1        Content-Disposition: form-data; name="payloadFile"; filename="cb500.payload"
            // 2        Content-Type: application/octet-stream
            // 3
            //          ----WebKitFormBoundaryaIeB4mrmjxxSZ4t2

            int iLinea1 = s.IndexOf("\n");
            string linea0 = s.Substring(0, iLinea1 + 1);
            int iLinea2 = s.IndexOf("\n", iLinea1 + 1);
            string linea1 = s.Substring(iLinea1 + 1, iLinea2 - iLinea1);
            // The extra 1 skips the opening quote after filename=.
            string fn = linea1.Substring(linea1.IndexOf("filename=") + "filename=".Length + 1);
            fn = fn.Substring(0, fn.LastIndexOf("\""));    // remove trailing blanks and quote

            return fn;
        }

        /// <summary>
        /// Receives a stream as an installer file
        /// </summary>
        /// <param name="request">request with stream inside</param>
        /// <param name="target">folder target</param>
        /// <param name="isRawBinary"></param>
        public static void Receive(HttpRequestMessage request, string target, bool isRawBinary)
        {
            Log.Info("FileHandler.Receive to " + target);
            string targetFolder = Path.GetDirectoryName(target);
            if (!Directory.Exists(targetFolder)) { Directory.CreateDirectory(targetFolder); }
            // The body is sought below, which the self-host only allows once it is buffered.
            request.Content.LoadIntoBufferAsync().Wait();
            Stream st = request.Content.ReadAsStreamAsync().Result;
            int iOffset = 0;
            long lSize = st.Length;

            try
            {
                int N = 512;
                byte[] bytes = new byte[N];
                // Only the bytes actually read are decoded, so a body shorter than 512 bytes adds
                // no trailing NUL characters to the search.
                string s = Encoding.UTF8.GetString(bytes, 0, st.Read(bytes, 0, N)); // up to 512 chars readed

                // Without a multipart header the whole body is the file, copied from offset 0.
                if (s.Contains("Content-Disposition: form-data;"))
                {
                    //          ------WebKitFormBoundaryaIeB4mrmjxxSZ4t2
                    // 0        Content-Disposition: form-data; name="payloadFile"; filename="cb500.payload"
                    // 1        Content-Type: application/octet-stream
                    // 2
                    //          ----WebKitFormBoundaryaIeB4mrmjxxSZ4t2

                    int iLinea0 = s.IndexOf("\n");
                    string linea0 = s.Substring(0, iLinea0 + 1);
                    int iLinea1 = s.IndexOf("\n", iLinea0 + 1);
                    string linea1 = s.Substring(iLinea0 + 1, iLinea1 - iLinea0);
                    int iLinea2 = s.IndexOf("\n", iLinea1 + 1);
                    string linea2 = s.Substring(iLinea1 + 1, iLinea2 - iLinea1);

                    int i = linea2.IndexOf(":");
                    linea2.Substring(i + 1).Trim();

                    // Skips the third header line's \n and the blank line's \r\n. Character
                    // indices stand in for byte offsets, which holds while the header is ASCII.
                    iOffset = iLinea2 + 3;      // add /r/n
                    // Example: a 1000-byte body with iLinea2 = 150 and a 42-character boundary
                    // line gives 1000 - 150 - 42 - 7 = 801 bytes to copy.
                    lSize = st.Length - iLinea2 - linea0.Length - 7;    // 7 = ---- (x4) + \r + \n + \n
                }
                else
                    lSize = st.Length;
            }
            catch (Exception ex)
            {
                // A multipart header that cannot be parsed would be saved as part of the file.
                throw new InvalidDataException("Unable to read the multipart header", ex);
            }

            // check if we have enough space
            DriveInfo drive = new DriveInfo(target.Substring(0, 1));
            // Free space is checked on the drive named by target's first character, so target must
            // be a rooted path that starts with a drive letter.
            if (drive.AvailableFreeSpace < lSize)
            {
                throw new Exception("Not enough size to store file");
            }

            // File.Create truncates any file already at target.
            using (FileStream fs = File.Create(target))
            {
                // Seeking relies on the body having been buffered above.
                st.Seek(iOffset, System.IO.SeekOrigin.Begin);
                fs.Seek(0, SeekOrigin.Begin);

                // write from lecture point
                long restaLong = lSize;
                int tamBloque = 8192;           // 8Kb
                byte[] LongBuffer = new byte[tamBloque];
                while (restaLong > 0)
                {
                    int offset = (int)restaLong;
                    if (offset > tamBloque) offset = tamBloque;     // it's smaller than int
                    offset = st.Read(LongBuffer, 0, offset);
                    // A body shorter than lSize ends here, and the partial file stays at target.
                    if (offset == 0) throw new EndOfStreamException("The request ended before the file did");
                    fs.Write(LongBuffer, 0, offset);
                    restaLong -= offset;
                }
            }

        }
    }
}
