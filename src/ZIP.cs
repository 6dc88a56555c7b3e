/*
 * Extracts every entry of a zip archive into a folder with Ionic.Zip, overwriting existing files,
 * and can delete the archive afterwards.
 */
using Ionic.Zip;
using System.IO;

namespace F4Updater
{
    public class ZIP
    {
        /// <summary>
        /// A null or empty path does nothing. By default the archive is deleted after extraction.
        /// </summary>
        public void UnZipFiles(string sourceFilePath, string destinationFolder, bool removeZipFileWhenExtracted = true)
        {
            if (!string.IsNullOrEmpty(sourceFilePath))
            {
                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                using (ZipFile zipFile = ZipFile.Read(sourceFilePath))
                {
                    foreach (ZipEntry e in zipFile)
                    {
                        try
                        {
                            e.Extract(destinationFolder, ExtractExistingFileAction.OverwriteSilently);
                        }
                        catch (IOException ioException)
                        {
                            // After an IOException, leftover files named after the entry path plus
                            // ".tmp" or ".PendingOverwrite" are removed. For example, bin/a.dll
                            // leaves bin/a.dll.tmp. The entry is retried once only if such a file
                            // was found; otherwise the exception is thrown again. A second failure
                            // is not caught here.
                            bool foundAndDeleted = false;
                            foreach (string extension in new string[] { ".tmp", ".PendingOverwrite" })
                            {
                                string tempFilePath = Path.Combine(destinationFolder, e.FileName) + extension;
                                if (File.Exists(tempFilePath))
                                {
                                    File.Delete(tempFilePath);
                                    foundAndDeleted = true;
                                }
                            }
                            if (!foundAndDeleted)
                            {
                                throw ioException;
                            }
                            e.Extract(destinationFolder, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
                // Reached only after all entries extracted without an exception escaping.
                if (removeZipFileWhenExtracted)
                {
                    File.Delete(sourceFilePath);
                }
            }
        }
    }
}
