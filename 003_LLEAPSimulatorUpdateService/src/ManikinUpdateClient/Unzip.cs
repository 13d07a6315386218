/*
 * Extracts every entry of a zip archive into a new folder named by a fresh GUID, under the temp
 * path or the given base folder, and returns that folder with a trailing separator. Before
 * anything is written, each entry's target folder is resolved to a full path and checked against
 * that root. The first entry outside the root, or a truncated entry, ends the call with an empty
 * string and leaves files already extracted in place.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace ManikinUpdateClient
{
    static public class Unzip
    {
        public static String UnzipFile(String ZipFileName, String baseFolder = null)
        {
            if (!File.Exists(ZipFileName))
            {
                throw new System.IO.FileNotFoundException();
            }

            using ZipInputStream s = new ZipInputStream(File.OpenRead(ZipFileName));

            // The base folder is joined by plain concatenation, so it needs a trailing separator:
            // C:\base yields C:\base<guid>\ rather than a subfolder.
            String tempDir = (baseFolder == null) ? Path.GetTempPath() : baseFolder;
            ZipEntry theEntry;
            String directoryName, fileName;
            Guid tempdir = Guid.NewGuid();

            directoryName = Path.GetDirectoryName(tempDir + tempdir.ToString() + Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String rootFullPath = Path.GetFullPath(directoryName);

            while ((theEntry = s.GetNextEntry()) != null)
            {

                // Trap the error -- Zip contains folders name of file.

                string directoryName1 = Path.GetDirectoryName(directoryName + theEntry.Name);
                String fileName1 = Path.GetFileName(theEntry.Name);

                // Adding one separator after trimming makes the prefix test compare whole folder
                // names, so a sibling folder whose name merely starts with the GUID does not pass.
                // An entry such as ../x.txt resolves outside the root and also fails.
                String entryFullDir = Path.GetFullPath(directoryName1).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!entryFullDir.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    s.Close();
                    return String.Empty;
                }

                if (!System.IO.Directory.Exists(directoryName1))
                {
                    System.IO.Directory.CreateDirectory(directoryName1);
                }

                // Directory entries such as docs/ have an empty file name and only create their
                // folder.
                if (fileName1 != String.Empty)
                {
                    using FileStream streamWriter = File.Create(directoryName1 + Path.DirectorySeparatorChar + fileName1);

                    int size = 0;
                    int totalsize = 0;
                    byte[] data = new byte[2048];
                    // A size of -1 (not known before the data, as in a streamed archive) reads to the
                    // entry's end.
                    while (theEntry.Size < 0 || totalsize < theEntry.Size)
                    {
                        size = s.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                            streamWriter.Write(data, 0, size);
                            totalsize += size;
                        }
                        else if (theEntry.Size < 0)
                        {
                            break;
                        }
                        else
                        {
                            // The stream ended before the declared size was copied, so the entry
                            // is truncated.
                            return String.Empty;
                        }
                    }
                    streamWriter.Close();
                }
            }

            s.Close();

            return directoryName;
        }
    }
}
