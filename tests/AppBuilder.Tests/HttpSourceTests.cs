/*
 * Runs PreCompilesMgr against an http source root backed by an S3 bucket. Each instance picks a
 * free loopback port and creates its own temp folder and top-folder name, so instances do not
 * collide. StartS3rver launches s3rver with node and must run before any upload. Tests then upload
 * objects with plain HTTP PUTs and write a settings XML whose http root points at the bucket. They
 * check which files the manager downloads, which pairs it returns and what it reports. The
 * reachability test never starts the server, so nothing listens on the port.
 */
namespace AppBuilder
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Threading;
    using Xunit;

    // P5: an S3 bucket as precompile source, served here by the stand-in s3rver (stubs/s3) on 127.0.0.1.
    public class HttpSourceTests : IDisposable
    {
        /// <summary>
        /// The same name goes to --configure-bucket, into every upload URL and into the settings
        /// source URL, so all three must stay equal.
        /// </summary>
        private const string Bucket = "precompiles";
        /// <summary>
        /// Created in the field initializer, before any test runs. It holds settings.xml, the
        /// server's data folder and the final destination, and Dispose deletes it.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AppBuilderTests" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The local precompile folder named from this value is not under root, which is why
        /// Dispose removes it separately through the manager.
        /// </summary>
        private readonly string top = "Top" + Guid.NewGuid().ToString("N");
        private readonly PreCompilesMgr mgr = new PreCompilesMgr();
        private readonly int port = FreePort();
        private Process s3rver;

        public void Dispose()
        {
            // The field stays null in tests that never start the server.
            if (s3rver != null)
            {
                // Waiting after the kill lets the process end before the data folder under root is
                // deleted below.
                s3rver.Kill();
                s3rver.WaitForExit();
            }
            // Both top folders written by WriteSettings are removed: Main uses top, Empty uses top
            // + "Empty".
            mgr.DeletePreCompLocalFolder(new PreCompile { TopFolder = top });
            mgr.DeletePreCompLocalFolder(new PreCompile { TopFolder = top + "Empty" });
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free port, which is read back and released so
        /// s3rver can bind it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return freePort;
        }

        private void StartS3rver()
        {
            // Climbs five folders up from the test binaries' folder to stubs/s3, whose
            // node_modules the command line below runs s3rver from.
            string standIn = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/s3"));
            s3rver = Process.Start(new ProcessStartInfo("node", $"node_modules/s3rver/bin/s3rver.js -s -a 127.0.0.1 -p {port} -d \"{Path.Combine(root, "s3")}\" --configure-bucket {Bucket}")
            {
                WorkingDirectory = standIn,
                UseShellExecute = false
            });
            // Polls until the server accepts a connection, waiting 100 ms between tries. After 300
            // failed tries, about 30 seconds, the filter turns false and the SocketException fails
            // the test.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // A successful connect means the server is listening, so the probe connection
                    // is closed at once.
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Builds a one-entry zip in memory whose entry holds its own name as text, so a test can
        /// tell which archive was extracted by reading the file.
        /// </summary>
        private void PutZip(HttpClient client, string key, string entryName)
        {
            MemoryStream zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive
            // finishes writing only on dispose, so ToArray must come after this block.
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            {
                writer.Write(entryName);
            }
            PutObject(client, key, zip.ToArray());
        }

        private void PutObject(HttpClient client, string key, byte[] content)
        {
            // Keys go under {top}/1.0/ to match topFolder and subFolder in the settings. Escaping
            // turns "package 64bit.zip" into "package%2064bit.zip".
            string url = $"http://127.0.0.1:{port}/{Bucket}/{top}/1.0/{Uri.EscapeDataString(key)}";
            // Waits synchronously. A non-success status throws, so a failed upload fails the test
            // here instead of in a later assertion.
            client.PutAsync(url, new ByteArrayContent(content)).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        private string WriteSettings()
        {
            string file = Path.Combine(root, "settings.xml");
            // Both precompiles use destination index 0, root/final/bin. Main's prefix gets the
            // uploaded zips, while nothing is ever put under the Empty one.
            File.WriteAllText(file, "<APPBUILDER>"
                + $"<SOURCEROOTDIR type=\"http\" source=\"http://127.0.0.1:{port}/{Bucket}\" />"
                + "<FINALDESTINATIONROOT finalDestinationRootFolder=\"" + Path.Combine(root, "final") + "\" />"
                + "<FINALDESTINATIONDIR finalDestinationSubFolder=\"bin\" />"
                + $"<PRECOMPILE description=\"Main\" topFolder=\"{top}\" subFolder=\"1.0\" finalDestDirIndexZeroBased=\"0\" feature=\"core\" />"
                + $"<PRECOMPILE description=\"Empty\" topFolder=\"{top}Empty\" subFolder=\"1.0\" finalDestDirIndexZeroBased=\"0\" feature=\"core\" />"
                + "</APPBUILDER>");
            return file;
        }

        /// <summary>
        /// Both precompiles have feature "core", so both are processed; "\n" separates the
        /// collected messages.
        /// </summary>
        private string[] PopulateAll(bool overWriteLocal, out string messages)
        {
            messages = string.Empty;
            string delimiter = "\n";
            return mgr.PopulateLocalSourceFolderAndReturnSourceDestPairs_AllComponents("core", overWriteLocal, false, ref messages, ref delimiter);
        }

        [Fact]
        public void PopulateAllComponents_FromBucket_DownloadsZipsOfThisPlatform()
        {
            StartS3rver();
            using (HttpClient client = new HttpClient())
            {
                PutZip(client, "package 64bit.zip", "app64.dll");
                PutZip(client, "package 32bit.zip", "app32.dll");
            }
            mgr.LoadXmlLists(WriteSettings(), "", true);
            string messages;

            string[] pairs = PopulateAll(false, out messages);

            string local = mgr.GetLocalPreCompileFolderFullName(top);
            // Only the 64-bit entry is returned, as a flat pair: the local extracted file, then
            // its place in the final destination.
            Assert.Equal(new[] { Path.Combine(local, "app64.dll"), Path.Combine(root, "final", "bin", "app64.dll") }, pairs);
            Assert.Equal("app64.dll", File.ReadAllText(Path.Combine(local, "app64.dll")));
            Assert.False(File.Exists(Path.Combine(local, "app32.dll")));
            // A first download leaves the awslastMod.txt marker in the local folder and reports
            // that it was missing beforehand.
            Assert.True(File.Exists(Path.Combine(local, "awslastMod.txt")));
            Assert.Contains("file 'awslastMod.txt' is missing", messages);
            // The Empty precompile is reported as an error while Main is still populated.
            Assert.Contains($"Error: {top}Empty/1.0/ in 127 could not be found", messages);

            // With the marker present and no overwrite, nothing is downloaded again;
            // overwrite=true forces a download.
            PopulateAll(false, out messages);
            Assert.Contains("no download required", messages);
            PopulateAll(true, out messages);
            Assert.Contains("download forced by calling argument", messages);

            // a zip that cannot be extracted is downloaded again next time
            using (HttpClient client = new HttpClient())
            {
                // Three bytes replace the 64-bit object, giving the manager a file it cannot
                // extract.
                PutObject(client, "package 64bit.zip", new byte[] { 1, 2, 3 });
            }
            PopulateAll(true, out messages);
            Assert.Contains("Error with file", messages);
            // The failed extraction leaves no marker, so the next non-forced run reports it
            // missing and downloads again.
            PopulateAll(false, out messages);
            Assert.Contains("file 'awslastMod.txt' is missing", messages);
        }

        [Fact]
        public void LoadXmlLists_ReportsBucketThatCannotBeReached()
        {
            string report = mgr.LoadXmlLists(WriteSettings(), "", true);

            Assert.Contains("HTTP not accessible", report);
            // The unreachable http root is reported and kept out of SourceRoots.
            Assert.Empty(mgr.SourceRoots);
        }
    }
}
