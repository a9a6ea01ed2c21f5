/*
 * Exercises LN file transfer for a cloud printing connection, end to end against a TestServer.
 * Each test seeds files in the server's appdata folder and in local temp folders, and builds a
 * connection element with downloadFolder or uploadFolder children. It then hands that element to
 * PrintingTests.Run along with a condition over the files, and finally asserts where each file
 * ended up. The Write helper creates any missing parent folders, so a nested tree can be seeded
 * with one call per file.
 */
using System.IO;
using System.Xml;
using Dorveren.Cloud.Printing;
using Dorveren.Cloud.Printing.LN;
using Xunit;

namespace DorverenCloudPrinting.Tests
{
    public class TransferFolderTests
    {
        /// <summary>
        /// Returns the full path it wrote, which the upload test keeps so that it can hold that
        /// file open.
        /// </summary>
        private static string Write(string folder, string relativePath, string content)
        {
            string file = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void DownloadFoldersFetchTheRemoteFilesAndArchiveOrRemoveThem()
        {
            using (var server = new TestServer())
            {
                // Server-side files live under appdata in the server's data folder, and the
                // asserts show that downloadFolder sources and archives such as "out" resolve
                // relative to it.
                string appData = Path.Combine(server.Data, "appdata");
                Write(appData, "out/report.txt", "new");
                Write(appData, "out/sub/nested.txt", "nested");
                Write(appData, "out/archive/old.txt", "archived before");
                Write(appData, "once/gone.txt", "once");
                Write(appData, "deep/in/new.txt", "new");
                Write(appData, "deep/in/done/done.txt", "archived before");
                // other names a subfolder that does not exist yet, so gone.txt can only arrive
                // there once the target has been created.
                string target = TestServer.NewFolder("downloads"), other = Path.Combine(TestServer.NewFolder("downloads"), "missing");
                string third = TestServer.NewFolder("downloads");
                // A local report.txt already in target means d1, with overwrite='false', keeps
                // "old" and saves the remote copy as report_1.txt, as asserted below.
                Write(target, "report.txt", "old");

                XmlElement connection = server.Connection(
                    "<downloadFolder name='d1' overwrite='false'><source>out</source><target>" + target + "</target><archive>out/archive</archive></downloadFolder>" +
                    "<downloadFolder name='d2' archive='false'><source>once</source><target>" + other + "</target></downloadFolder>" +
                    "<downloadFolder name='d3'><source>deep\\in</source><target>" + third + "</target><archive>deep\\in\\done</archive></downloadFolder>");
                // Besides waiting for the three files to arrive, the condition waits until the
                // server's download folder holds no files.
                PrintingTests.Run(connection,
                    () => File.Exists(Path.Combine(target, "sub", "nested.txt")) && File.Exists(Path.Combine(other, "gone.txt"))
                          && File.Exists(Path.Combine(third, "new.txt")) && Directory.GetFiles(Path.Combine(server.Data, "download")).Length == 0);

                Assert.Equal("old", File.ReadAllText(Path.Combine(target, "report.txt")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(target, "report_1.txt")));
                // old.txt was only in d1's archive, which lies inside its source, so its absence
                // shows the archive folder is skipped when downloading.
                Assert.False(File.Exists(Path.Combine(target, "old.txt")));
                Assert.False(File.Exists(Path.Combine(appData, "out", "report.txt")));
                Assert.True(File.Exists(Path.Combine(appData, "out", "archive", "report.txt")));
                Assert.True(File.Exists(Path.Combine(appData, "out", "archive", "sub", "nested.txt")));
                Assert.True(File.Exists(Path.Combine(appData, "out", "archive", "old.txt")));
                // d2 has archive='false', so the once folder is emptied instead of having its
                // files moved to an archive.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(appData, "once")));
                // an archive inside a source written with backslashes is left out as well
                Assert.False(Directory.Exists(Path.Combine(third, "done")));
                // the agent is gone, but the connection's shared handler still serves others
                Assert.True(new LNFileTransferHandler(connection).CheckFolder(null, "out").Exists);
            }
        }

        [Fact]
        public void UploadFoldersSendTheLocalFilesAndArchiveOrDeleteThem()
        {
            using (var server = new TestServer())
            {
                string appData = Path.Combine(server.Data, "appdata");
                // The existing in/a.txt on the server gives u1 (overwrite='false') a name clash,
                // so the local a.txt goes up as a_1.txt.
                Write(appData, "in/a.txt", "already there");
                string source = TestServer.NewFolder("uploads"), plain = TestServer.NewFolder("uploads"), third = TestServer.NewFolder("uploads");
                Write(source, "a.txt", "a");
                Write(source, "sub/c.txt", "c");
                Write(source, "tool.exe", "executable");
                Write(source, "archive/old.txt", "archived before");
                string open = Write(source, "open.txt", "being written");
                Write(plain, "p.txt", "p");
                Write(third, "t.txt", "t");
                Write(third, "archive/old.txt", "archived before");

                // The handle on open.txt stays open with ReadWrite sharing for the whole run, and
                // the asserts below show that this file is neither uploaded nor moved.
                using (new FileStream(open, FileMode.Open, FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                {
                    // u2's source ends with a slash and has archive='false', so p.txt is deleted
                    // after upload. u3's archive also ends with a slash.
                    PrintingTests.Run(server.Connection(
                        "<uploadFolder name='u1' overwrite='false'><source>" + source + "</source><target>in</target><archive>" + Path.Combine(source, "archive") + "</archive></uploadFolder>" +
                        "<uploadFolder name='u2' archive='false'><source>" + plain + "/</source><target>plain</target></uploadFolder>" +
                        "<uploadFolder name='u3'><source>" + third + "</source><target>third</target><archive>" + third + "/archive/</archive></uploadFolder>"),
                        () => File.Exists(Path.Combine(source, "archive", "sub", "c.txt")) && !File.Exists(Path.Combine(plain, "p.txt"))
                              && File.Exists(Path.Combine(third, "archive", "t.txt")));
                }

                Assert.Equal("already there", File.ReadAllText(Path.Combine(appData, "in", "a.txt")));
                Assert.Equal("a", File.ReadAllText(Path.Combine(appData, "in", "a_1.txt")));
                Assert.Equal("c", File.ReadAllText(Path.Combine(appData, "in", "sub", "c.txt")));
                Assert.Equal("p", File.ReadAllText(Path.Combine(appData, "plain", "p.txt")));
                // The three files are exactly a.txt, a_1.txt and sub/c.txt. tool.exe, open.txt and
                // the previously archived old.txt are not sent.
                Assert.Equal(3, Directory.GetFiles(Path.Combine(appData, "in"), "*", SearchOption.AllDirectories).Length);
                Assert.True(File.Exists(Path.Combine(source, "archive", "a.txt")));
                // tool.exe is neither uploaded nor archived, so it stays in the source.
                Assert.True(File.Exists(Path.Combine(source, "tool.exe")));
                Assert.True(File.Exists(open));
                // The absence of archive/archive shows that the archive folder inside the source
                // was not itself archived.
                Assert.False(Directory.Exists(Path.Combine(source, "archive", "archive")));
                // an archive written with a trailing separator is left out as well
                Assert.Equal(new[] { Path.Combine(appData, "third", "t.txt") }, Directory.GetFiles(Path.Combine(appData, "third"), "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void TheSanityCheckCreatesMissingFoldersAndDisablesFoldersThatCannotBeReady()
        {
            using (var server = new TestServer())
            {
                string appData = Path.Combine(server.Data, "appdata");
                Directory.CreateDirectory(Path.Combine(appData, "out"));
                string source = TestServer.NewFolder("uploads");
                string created = Path.Combine(TestServer.NewFolder("downloads"), "created");
                string neverCreated = Path.Combine(TestServer.NewFolder("downloads"), "never");

                // The source of the broken folder, "nowhere", is missing on the server, and the
                // asserts show that neither its local target nor its archive is created. The other
                // two folders get their missing target and archive folders created.
                PrintingTests.Run(server.Connection(
                    "<downloadFolder name='ready'><source>out</source><target>" + created + "</target><archive>out/archive</archive></downloadFolder>" +
                    "<downloadFolder name='broken'><source>nowhere</source><target>" + neverCreated + "</target><archive>nowhere/archive</archive></downloadFolder>" +
                    "<uploadFolder name='up'><source>" + source + "</source><target>newin</target><archive>" + Path.Combine(source, "done") + "</archive></uploadFolder>"),
                    () => Directory.Exists(Path.Combine(appData, "newin")) && Directory.Exists(Path.Combine(source, "done")) && Directory.Exists(created)
                          && Directory.Exists(Path.Combine(appData, "out", "archive")));

                Assert.False(Directory.Exists(neverCreated));
                Assert.False(Directory.Exists(Path.Combine(appData, "nowhere", "archive")));
            }
        }

        [Fact]
        public void AServerWithoutTheFileLibraryIsReportedAsSuch()
        {
            // FileTransferLibrary=false starts the server without the file library, so both a
            // download and a folder check are expected to throw LibraryUnavailableException.
            using (var server = new TestServer(s => s.FileTransferLibrary = false))
            {
                XmlElement connection = server.Connection("<downloadFolder name='d'><source>out</source><target>/tmp</target></downloadFolder>");
                // Here the handler is built from an LNConnection, whereas the first test passes
                // the connection element directly.
                var handler = new LNFileTransferHandler(new LNConnection(connection));
                var folder = new DownloadFolder((XmlElement)connection.SelectSingleNode("downloadFolder"));

                Assert.Throws<LibraryUnavailableException>(() => handler.GetFilesForDownload(folder));
                Assert.Throws<LibraryUnavailableException>(() => handler.CheckFolder(null, "out"));
            }
        }
    }
}
