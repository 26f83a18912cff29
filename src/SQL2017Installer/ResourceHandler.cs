/*
 * Writes embedded resources into a working folder under the system temp directory and later
 * removes them: an installer executable and two GZip-compressed scripts. The constructor chooses
 * that folder. It creates a SQLInstall subfolder, or falls back to the temp directory itself if
 * creation throws. ExtractFile and RemoveFiles both depend on that choice, which is held in
 * ExtractFilePath. Extraction errors are reported on the console and logged through
 * Program.LogException instead of being thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SQL2017Installer
{
    class ResourceHandler
    {
        /// <summary>
        /// Folder every extracted file goes into, either TempPath\SQLInstall or TempPath itself.
        /// RemoveFiles compares it with TempPath to decide whether the whole folder may be deleted.
        /// </summary>
        public string ExtractFilePath;
        private string TempPath;

        /// <summary>
        /// These names are used both when writing and when deleting, which keeps extraction and
        /// cleanup pointing at the same files.
        /// </summary>
        public const string OFFICE_SCRIPT = "OfficeV88.0.sql";
        public const string PROVIDED_SCRIPT = "ProvidedV125.2.sql";
        public const string PROVIDED_VERSION = "125.2";
        public const string SQL_INSTALLER_FILE = "SQLEXPR_x64_ENU.exe";

        /// <summary>
        /// An existing SQLInstall folder is reused as is. If creating it throws, files go straight
        /// into the shared temp directory.
        /// </summary>
        public ResourceHandler()
        {
            TempPath = Path.GetTempPath();
            var dir = Path.Combine(TempPath, "SQLInstall");

            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    ExtractFilePath = dir;
                }
                catch (Exception)
                {
                    ExtractFilePath = TempPath;
                }
            }
            else
            {
                ExtractFilePath = dir;
            }
        }

        /// <summary>
        /// isInstaller takes precedence over isOffice. So ExtractFile() writes the installer,
        /// ExtractFile(false, true) writes the Office script, and ExtractFile(false) writes the
        /// Provided script. Returns the written path, or null if any step threw, so callers need to
        /// check for null.
        /// </summary>
        public string ExtractFile(bool isInstaller = true, bool isOffice = false)
        {
            string extractedFilePath = null;

            try
            {
                if (isInstaller)
                {
                    Console.WriteLine("--Extracting the SQL Installer--");


                    // The installer is written as raw bytes, whereas the scripts below are
                    // decompressed first and written as UTF-8 text.
                    var resourceBytes = Properties.Resources.SQLEXPR_x64_ENU;
                    var fileName = Path.Combine(ExtractFilePath, SQL_INSTALLER_FILE);

                    File.WriteAllBytes(fileName, resourceBytes);

                    extractedFilePath = fileName;
                }
                else if (isOffice)
                {
                    var scriptText = DecompressScript(Properties.Resources.Office);
                    var fileName = Path.Combine(ExtractFilePath, OFFICE_SCRIPT);

                    File.WriteAllText(fileName, scriptText, Encoding.UTF8);

                    extractedFilePath = fileName;
                }
                else
                {
                    var scriptText = DecompressScript(Properties.Resources.Provided);
                    var fileName = Path.Combine(ExtractFilePath, PROVIDED_SCRIPT);

                    File.WriteAllText(fileName, scriptText, Encoding.UTF8);

                    extractedFilePath = fileName;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while extracting resources.");
                Console.WriteLine("Please ensure that you have permission to write to this directory: " + ExtractFilePath);
                Console.WriteLine(ex.Message);
                Program.LogException(ex);
            }

            return extractedFilePath;
        }

        /// <summary>
        /// Returns true when the root starts with a backslash, as a UNC share does. Otherwise it
        /// asks DriveInfo whether the drive type is Network. The root is taken from
        /// ExtractFilePath, not from the path argument.
        /// </summary>
        private bool IsNetworkPath(string path)
        {
            var root = Path.GetPathRoot(ExtractFilePath);
            var returnVal = false;

            if (!root.StartsWith(@"\"))
            {
                var drive = new DriveInfo(root);
                if (drive.DriveType == DriveType.Network)
                {
                    returnVal = true;
                }
            }
            else
            {
                returnVal = true;
            }

            return returnVal;
        }

        /// <summary>
        /// Inflates the GZip data fully into memory and decodes it as UTF-8. A null input yields an
        /// empty string, and so does decompressed output of one byte or less.
        /// </summary>
        private static string DecompressScript(byte[] script)
        {
            var scriptText = "";

            if (script == null)
            {
                return scriptText;
            }

            byte[] bytes;

            using (var ms = new MemoryStream(script))
            {
                using (var msOut = new MemoryStream())
                {
                    using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        zip.CopyTo(msOut);
                    }

                    bytes = msOut.ToArray();
                }
            }

            if (bytes.Length > 1)
            {
                scriptText = Encoding.UTF8.GetString(bytes);
            }

            return scriptText;
        }

        /// <summary>
        /// The whole folder is deleted recursively only when it is the private SQLInstall folder.
        /// When files went into the shared temp directory, or the recursive delete throws, it falls
        /// back to removing known names one by one.
        /// </summary>
        public void RemoveFiles()
        {
            if (ExtractFilePath != TempPath)
            {
                try
                {
                    Directory.Delete(ExtractFilePath, true);
                }
                catch (Exception) {
                    RemoveIndividualFiles();
                }
            }
            else
            {
                RemoveIndividualFiles();
            }
        }

        /// <summary>
        /// Each removal has its own try block, so one failure does not stop the others and no
        /// exception escapes.
        /// </summary>
        private void RemoveIndividualFiles()
        {
            try
            {
                if (File.Exists(Path.Combine(ExtractFilePath, SQL_INSTALLER_FILE)))
                {
                    // Cuts the installer name at its first dot and keeps the dot. For
                    // SQLEXPR_x64_ENU.exe the dot is at index 15, so Substring(0, 16) yields the
                    // name up to and including the dot. A directory with that name is removed if
                    // present.
                    var extensionIndex = SQL_INSTALLER_FILE.IndexOf(".");
                    if (extensionIndex > 0)
                    {
                        var folderName = SQL_INSTALLER_FILE.Substring(0, extensionIndex + 1);
                        var directory = Path.Combine(ExtractFilePath, folderName);
                        if (Directory.Exists(directory)) {
                            Directory.Delete(directory, true);
                        }
                    }
                }
            }
            catch (Exception) { }

            try
            {
                var fileName = Path.Combine(ExtractFilePath, OFFICE_SCRIPT);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception) { }

            try
            {
                var fileName = Path.Combine(ExtractFilePath, PROVIDED_SCRIPT);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception) { }
        }
    }
}
