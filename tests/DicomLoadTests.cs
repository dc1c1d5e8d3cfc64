/*
 * Starts Orthanc as a PACS on loopback with its own config and storage in a temp folder, waits for
 * its DICOM port, and stores three images in it: IM1 and IM2 in series 1, IM3 in series 2. It
 * makes the images with dump2dcm and sends them with storescu. Through IClassFixture, xUnit builds
 * one OrthancFixture for all tests of DicomLoadTests and disposes it after them; Dispose kills
 * Orthanc and deletes the folder. Each test gets a new data folder and a started DICOM load
 * server. The tests then check the Notify or Dialog lines that each transaction writes to that
 * server's log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BELROREL.DICOMSDK.ImageLoaders.DICOM;
using Xunit;

namespace BELROREL.DICOMSDK.ImageLoaders.Tests
{
    /// <summary>
    /// Orthanc on 127.0.0.1 with a config of its own, holding one study of patient PAT1 in two
    /// series (SE1: IM1, IM2; SE2: IM3), made with dump2dcm and sent with storescu.
    /// </summary>
    public class OrthancFixture : IDisposable
    {
        /// <summary>
        /// Series UIDs extend the study UID. Each image's SOP Instance UID is the series UID plus
        /// the digit of the image name, so IM3 gets Series2 + ".3".
        /// </summary>
        public const string Host = "127.0.0.1", Study = "1.2.826.0.1.3680043.99.1", Series1 = Study + ".1", Series2 = Study + ".2";
        /// <summary>
        /// Port 0 makes the OS pick a free port; the listener is stopped again so that Orthanc can
        /// bind it.
        /// </summary>
        public readonly string Port = FreePort().ToString();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "orthanc-" + Guid.NewGuid().ToString("N"));
        private readonly Process _orthanc;

        public OrthancFixture()
        {
            Directory.CreateDirectory(_folder);
            string config = Path.Combine(_folder, "orthanc.json");
            // DicomCheckCalledAet makes Orthanc refuse calls not addressed to ORTHANC, which the
            // WRONG load below relies on. DicomAlwaysAllowGet and DicomAlwaysAllowStore let the
            // unregistered VIEWER retrieve and store. Doubled quotes and braces are escapes of the
            // verbatim interpolated string.
            File.WriteAllText(config, $@"{{ ""Name"": ""tests"", ""StorageDirectory"": ""{_folder}/db"", ""IndexDirectory"": ""{_folder}/db"",
  ""DicomAet"": ""ORTHANC"", ""DicomPort"": {Port}, ""HttpPort"": {FreePort()}, ""RemoteAccessAllowed"": false,
  ""DicomCheckCalledAet"": true, ""DicomAlwaysAllowGet"": true, ""DicomAlwaysAllowStore"": true, ""Plugins"": [] }}");
            _orthanc = Process.Start(new ProcessStartInfo("Orthanc", config) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Both redirected streams are drained asynchronously so that Orthanc's output never
            // fills a pipe and blocks it.
            _orthanc.BeginErrorReadLine();
            _orthanc.BeginOutputReadLine();
            // The images can only be stored once Orthanc accepts connections.
            WaitForPort();
            var images = new[] { (Series1, "IM1"), (Series1, "IM2"), (Series2, "IM3") };
            foreach (var (series, image) in images)
            {
                string dump = Path.Combine(_folder, image + ".txt");
                // DICOM dump lines with SOP class, SOP Instance UID, modality, patient name and
                // id, study and series UIDs; the series and study UIDs place each image in the
                // hierarchy the loads query.
                File.WriteAllLines(dump, new[] {
                    "(0008,0016) UI =SecondaryCaptureImageStorage", $"(0008,0018) UI [{series}.{image.Substring(2)}]",
                    "(0008,0060) CS [OT]", "(0010,0010) PN [Test^Patient]", "(0010,0020) LO [PAT1]",
                    $"(0020,000d) UI [{Study}]", $"(0020,000e) UI [{series}]" });
                Run("dump2dcm", $"-g {dump} {dump}.dcm");
                Run("storescu", $"-aet VIEWER -aec ORTHANC {Host} {Port} {dump}.dcm");
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void WaitForPort()
        {
            // Retries every 200 ms. Once tries reaches 100, the filter no longer matches and the
            // SocketException escapes, failing the fixture after about 20 seconds.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient(Host, int.Parse(Port))) return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static void Run(string program, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A failing tool stops the fixture with its error output rather than leaving the
                // PACS without images.
                if (process.ExitCode != 0) throw new Exception(program + " " + args + ": " + errors);
            }
        }

        public void Dispose()
        {
            // Orthanc is waited for after the kill so that it no longer holds its database files
            // when the folder is deleted.
            _orthanc.Kill();
            _orthanc.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>Loads from a real PACS (Orthanc) through DICOMLoader and the getscu stand-in.</summary>
    public class DicomLoadTests : IClassFixture<OrthancFixture>, IDisposable
    {
        private const string Log = "DICOMLoadServer.Log";
        private readonly OrthancFixture _pacs;
        private readonly DICOMLoadServer _server = new DICOMLoadServer();

        public DicomLoadTests(OrthancFixture pacs)
        {
            _pacs = pacs;
            TestData.NewDataFolder();
            _server.SetLogFileName();
            _server.Prepare();
        }

        public void Dispose() => _server.Quit();

        /// <summary>The files that one transaction loaded, as the names that getscu gave them.</summary>
        private static string[] Loaded(string[] log, int tid, uint hwnd = 7)
        {
            // Every line of the transaction must be a Notify to the expected handle. Split with a
            // limit of 4 keeps the whole path in part 3 even if it contains spaces. For example,
            // "Notify hwnd=7 tid=12 <folder>/SC.x" yields SC.x. Names are sorted so that callers
            // can compare them against a fixed list.
            string[] lines = log.For(tid);
            Assert.All(lines, line => Assert.StartsWith($"Notify hwnd={hwnd} tid={tid} ", line));
            string[] files = lines.Select(line => line.Split(' ', 4)[3]).ToArray();
            Assert.All(files, file => Assert.True(File.Exists(file), file));
            return files.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void LoadsEachLevelFromThePacsWithTheSettingsOfTheLastConnectTo()
        {
            // The constructor's settings are overridden by the next ConnectTo; the WRONG called AE
            // is expected to apply only to the load made before the second ConnectTo.
            var loader = new DICOMLoader(OrthancFixture.Host, _pacs.Port, "VIEWER", "ORTHANC");
            loader.BindNotifyHWND(7);
            loader.BindWindowHWND(8);
            loader.ConnectTo(OrthancFixture.Host, _pacs.Port, "VIEWER", "WRONG");
            int wrong = TestData.NextTransactionID();
            loader.LoadByStudy("app", OrthancFixture.Study);
            loader.ConnectTo(OrthancFixture.Host, _pacs.Port, "VIEWER", "ORTHANC");
            int study = TestData.NextTransactionID();
            loader.LoadByStudy("app", OrthancFixture.Study);
            int series = TestData.NextTransactionID();
            loader.LoadBySeries("app", OrthancFixture.Series1);
            int image = TestData.NextTransactionID();
            loader.LoadByImage("app", OrthancFixture.Series2 + ".3");
            int patient = TestData.NextTransactionID();
            loader.LoadByPatient("app", "PAT1");
            // Settle is given a study load so that it can make further loads of its own through
            // the loader.
            string[] log = TestData.Settle(Log, id => loader.LoadByStudy("app", id));

            // Orthanc refuses the WRONG call, so that load finds no files and is expected to write
            // only the not-found Dialog to window handle 8.
            Assert.Equal(new[] { $"Dialog hwnd=8 tid={wrong} not found STUDY {OrthancFixture.Study}" }, log.For(wrong));
            // Expected getscu file names: SC. followed by the SOP Instance UID. The study and
            // patient loads give all three, series 1 the first two, and image Series2.3 the third.
            string[] all = { $"SC.{OrthancFixture.Series1}.1", $"SC.{OrthancFixture.Series1}.2", $"SC.{OrthancFixture.Series2}.3" };
            Assert.Equal(all, Loaded(log, study));
            Assert.Equal(all.Take(2), Loaded(log, series));
            Assert.Equal(all.Skip(2), Loaded(log, image));
            Assert.Equal(all, Loaded(log, patient));
        }

        [Fact]
        public void StudyThePacsDoesNotHoldShowsNotFound()
        {
            var loader = new DICOMLoader(OrthancFixture.Host, _pacs.Port, "VIEWER", "ORTHANC");
            loader.BindWindowHWND(8);
            int tid = TestData.NextTransactionID();
            loader.LoadByStudy("app", "1.2.3.404");

            // A not-found load writes a single line, so waiting for the first line of this
            // transaction is enough.
            string[] log = TestData.WaitForLog(Log, line => line.Contains($" tid={tid} "));
            Assert.Equal(new[] { $"Dialog hwnd=8 tid={tid} not found STUDY 1.2.3.404" }, log.For(tid));
        }

        [Fact]
        public void DisposeCancelsTheLastLoadAndUnbinds()
        {
            // With the worker stopped, the load stays queued, and Dispose runs before it can
            // start.
            _server.Quit();
            var loader = new DICOMLoader(OrthancFixture.Host, _pacs.Port, "VIEWER", "ORTHANC");
            loader.BindWindowHWND(8);
            int tid = TestData.NextTransactionID();
            loader.LoadByStudy("app", OrthancFixture.Study);
            loader.Dispose();
            _server.Prepare();
            // No load is made between here and Settle, so the load that Settle makes through the
            // callback is expected to carry this id.
            int after = TestData.NextTransactionID();
            string[] log = TestData.Settle(Log, id => loader.LoadByStudy("app", id));

            // The disposed load is expected to write nothing. The later load's Dialog is expected
            // to show hwnd=0 although 8 was bound, so Dispose clears the binding.
            Assert.Empty(log.For(tid));
            Assert.StartsWith("Dialog hwnd=0 ", Assert.Single(log.For(after)));
        }
    }
}
