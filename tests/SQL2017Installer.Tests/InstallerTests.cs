/*
 * Tests for resource extraction, cleanup and exception logging. They check the file names and
 * contents that ResourceHandler writes under the temp folder, that extraction fails softly, and
 * that RemoveFiles spares a shared folder. A last test checks that Program.LogException appends an
 * exception chain to a log file in the current directory.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQL2017Installer.Tests
{
    public class ResourceHandlerTests
    {
        [Fact]
        public void ExtractsInstallerAndScriptsUnderTheNamesStartInstallPrints()
        {
            var handler = new ResourceHandler();

            // The flags pick the resource: true gives the installer, false with true gives the
            // Office script, and false alone gives the Provided script.
            var exe = handler.ExtractFile(true);
            var office = handler.ExtractFile(false, true);
            var provided = handler.ExtractFile(false);

            Assert.Equal(Path.Combine(Path.GetTempPath(), "SQLInstall"), handler.ExtractFilePath);
            Assert.Equal(Path.Combine(handler.ExtractFilePath, "SQLEXPR_x64_ENU.exe"), exe);
            Assert.Equal(Path.Combine(handler.ExtractFilePath, "OfficeV88.0.sql"), office);
            Assert.Equal(Path.Combine(handler.ExtractFilePath, "ProvidedV125.2.sql"), provided);
            Assert.Equal(Properties.Resources.SQLEXPR_x64_ENU, File.ReadAllBytes(exe));

            var officeScript = File.ReadAllText(office);
            Assert.StartsWith("USE [Office]", officeScript);
            Assert.Contains("VALUES (88, 0)", officeScript);

            var providedScript = File.ReadAllText(provided);
            // The version string is split on its dot, so a version such as "1.2" must show up in
            // the script as "VALUES (1, 2)".
            var version = ResourceHandler.PROVIDED_VERSION.Split('.');
            Assert.StartsWith("USE [Provided]", providedScript);
            Assert.Contains("IF OBJECT_ID(N'dbo.DatabaseVersion') IS NULL", providedScript);
            Assert.Contains($"VALUES ({version[0]}, {version[1]})", providedScript);
        }

        [Fact]
        public void ExtractFileReturnsNullWhenItsFolderCannotBeWritten()
        {
            var handler = new ResourceHandler();
            // GetTempFileName creates a file, so a folder beneath it can never be created, and
            // extraction must return null rather than throw.
            handler.ExtractFilePath = Path.Combine(Path.GetTempFileName(), "missing");

            Assert.Null(handler.ExtractFile(false, true));
        }

        [Fact]
        public void RemoveFilesDeletesTheExtractionFolderButOnlyTheScriptsInTheTempFolder()
        {
            var handler = new ResourceHandler();
            handler.ExtractFile(false);

            handler.RemoveFiles();

            Assert.False(Directory.Exists(handler.ExtractFilePath));

            // Pointing extraction at the temp folder itself checks that cleanup deletes only the
            // extracted scripts there, not the shared folder.
            handler.ExtractFilePath = Path.GetTempPath();
            var office = handler.ExtractFile(false, true);
            var provided = handler.ExtractFile(false);

            handler.RemoveFiles();

            Assert.True(Directory.Exists(Path.GetTempPath()));
            Assert.False(File.Exists(office));
            Assert.False(File.Exists(provided));
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void LogExceptionAppendsMessageStackTraceAndInnerExceptions()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var previous = Environment.CurrentDirectory;
            // LogException writes its log relative to the current directory, so the test redirects
            // that directory to a fresh folder.
            Environment.CurrentDirectory = dir;
            try
            {
                var log = Path.Combine(dir, "MibemexSQLLog.txt");
                // This earlier line must survive, proving the log is appended to rather than
                // overwritten.
                File.WriteAllText(log, "earlier entry" + Environment.NewLine);
                Exception thrown = null;
                try
                {
                    // The three-level chain checks that every nested inner exception is logged,
                    // not just the first.
                    try { throw new InvalidOperationException("inner failure"); }
                    catch (Exception inner) { throw new Exception("outer failure", new Exception("middle failure", inner)); }
                }
                catch (Exception ex) { thrown = ex; }

                Program.LogException(thrown);

                var text = File.ReadAllText(log);
                Assert.StartsWith("earlier entry", text);
                Assert.Contains("Message: outer failure", text);
                Assert.Contains("Stack Trace: " + thrown.StackTrace, text);
                Assert.Contains("Inner Exception: middle failure", text);
                Assert.Contains("Inner Exception: inner failure", text);
                Assert.Contains("Inner Stack Trace: " + thrown.InnerException.InnerException.StackTrace, text);
            }
            finally
            {
                // The directory is restored before deleting the folder, because the current
                // directory cannot be removed while in use.
                Environment.CurrentDirectory = previous;
                Directory.Delete(dir, true);
            }
        }
    }
}
