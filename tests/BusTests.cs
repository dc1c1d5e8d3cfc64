/*
 * Drives the bus loader and the bus pre-fetcher against the data folder that
 * TestData.NewDataFolder gives, with a bus store PACS1 holding the test images, and checks the
 * lines the loads write to their logs. The constructor names the bus load server's log and starts
 * it. Dispose quits the bus load, bus fetch and local mini-archive servers, because the fetch test
 * starts the latter two. Each test reads the next transaction id just before a load call and picks
 * that load's lines out of the log with For(tid), so it expects the load to carry exactly that id.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BELROREL.DICOMSDK.ImageLoaders.BUSFetch;
using BELROREL.DICOMSDK.ImageLoaders.LocalPPACS;
using BELROREL.DICOMSDK.ImageLoaders.ServiceBUS;
using BELROREL.DICOMSDK.ZeroConfig;
using BELROREL.ServiceBus.Controller;
using Xunit;

namespace BELROREL.DICOMSDK.ImageLoaders.Tests
{
    /// <summary>Loads and pre-fetches over the message bus, with a viewer node's settings.</summary>
    public class BusTests : IDisposable
    {
        private const string Log = "Load.BUS.Log";
        private readonly string _data = TestData.NewDataFolder();
        /// <summary>
        /// Paths of the images in the bus store PACS1; the first three are the files of study S1,
        /// in the order a study load is expected to report them.
        /// </summary>
        private readonly string[] _images = TestData.MakeStore(Path.Combine("ServiceBUS", "PACS1"));
        private readonly BUSLoadServer _server = new BUSLoadServer();

        public BusTests()
        {
            _server.SetLogFileName();
            _server.Prepare();
        }

        public void Dispose()
        {
            _server.Quit();
            // Quitting here stops these workers even when the fetch test fails before it quits
            // them itself.
            new BUSFetchServer().Quit();
            new LocalPPACSLoadServer().Quit();
        }

        /// <summary>The lines that a study load through the loader wrote.</summary>
        private static string[] LoadStudy(BUSLoader loader, string appID, string studyInstanceUID, out int tid)
        {
            // The id is read before the load so that For(tid) returns this load's lines and none
            // from other transactions.
            tid = TestData.NextTransactionID();
            loader.LoadByStudy(appID, studyInstanceUID);
            return TestData.Settle(Log, id => loader.LoadByStudy(appID, id)).For(tid);
        }

        [Fact]
        public void NodeLoaderRequestsTheStudyAndLoadsItsFiles()
        {
            var loader = new BUSLoader(new FlyViewerNode { IPAddress = "127.0.0.1", BUSID = "PACS1" });
            loader.BindNotifyHWND(5);
            loader.ConnectTo();
            string[] lines = LoadStudy(loader, "viewer", "S1", out int tid);

            // A bus load is expected to write its Request line first and then one Notify line per
            // file. The node sets no port, so the bus's default command port appears. The flags
            // are all False because the node leaves them at their defaults. hwnd=5 comes from
            // BindNotifyHWND.
            Assert.Equal(new[] { $"Request tid={tid} 127.0.0.1:{BUSClient.GetDefCommandPort()} busid=PACS1 app=viewer STUDY S1 access=False lossless=False lossy=False ratio=0" }
                .Concat(_images.Take(3).Select(f => $"Notify hwnd=5 tid={tid} {f}")), lines);
        }

        /// <summary>
        /// The rows expect the following. An empty BUSID gives busid=FlyViewerServer, and an empty
        /// ApplicationID falls back to the appID argument "viewer". CR turns on lossless, and JPEG
        /// turns on lossy. The access flag is True when AccessCode is set or the password is
        /// non-empty ("" and null give False). The JPEG ratio is 10 times a level held in 1..10, so
        /// 0 gives 10, 3 gives 30 and 15 gives 100, matching PosToRatio.
        /// </summary>
        [Theory]
        [InlineData("", "", CompressType.LEL, 0, false, null, "busid=FlyViewerServer app=viewer STUDY S1 access=False lossless=False lossy=False ratio=0")]
        [InlineData("PACS1", "nodeApp", CompressType.CR, 0, true, null, "busid=PACS1 app=nodeApp STUDY S1 access=True lossless=True lossy=False ratio=0")]
        [InlineData("PACS1", "", CompressType.JPEG, 0, false, "secret", "busid=PACS1 app=viewer STUDY S1 access=True lossless=False lossy=True ratio=10")]
        [InlineData("PACS1", "", CompressType.JPEG, 3, false, "", "busid=PACS1 app=viewer STUDY S1 access=False lossless=False lossy=True ratio=30")]
        [InlineData("PACS1", "", CompressType.JPEG, 15, false, null, "busid=PACS1 app=viewer STUDY S1 access=False lossless=False lossy=True ratio=100")]
        public void NodeSettingsShowInTheRequest(string busID, string applicationID, CompressType compress, int ratio, bool accessCode, string password, string expected)
        {
            var loader = new BUSLoader(new FlyViewerNode
            {
                IPAddress = "127.0.0.1", BUSID = busID, ApplicationID = applicationID, CompressType = compress,
                CompressRatio = ratio, AccessCode = accessCode, AccessPassword = password,
            });
            loader.ConnectTo();

            // Only the tail is compared, because the head of the line holds the transaction id,
            // which differs per run.
            Assert.EndsWith(" " + expected, LoadStudy(loader, "viewer", "S1", out _)[0]);
        }

        [Fact]
        public void AddressLoaderUsesTheBusServerID()
        {
            var loader = new BUSLoader("127.0.0.1", "104");
            loader.ConnectTo();

            // A loader built from an address and port uses that port (104) rather than the default
            // and sends to the bus id __BUSServer.
            Assert.Contains(" 127.0.0.1:104 busid=__BUSServer app=viewer ", LoadStudy(loader, "viewer", "S1", out _)[0]);
        }

        [Fact]
        public void FetcherCopiesTheStudyIntoTheLocalArchiveAndReleaseQueueDropsWaitingFetches()
        {
            var server = new BUSFetchServer();
            server.SetLogFileName();
            // The fetch worker is stopped here so that the next two fetches stay queued until
            // Prepare, which gives ReleaseQueue something to drop.
            server.Quit();
            var fetcher = new BUSFetcher(new FlyViewerNode { IPAddress = "127.0.0.1" });
            fetcher.ConnectTo();
            fetcher.LoadByStudy("PACS1", "viewer", "S2");
            // Drops the waiting S2 fetch; the S1 fetch queued after it is expected to survive.
            fetcher.ReleaseQueue();
            fetcher.LoadByStudy("PACS1", "viewer", "S1");
            server.Prepare();
            string local = Path.Combine(_data, "LocalPPACS");
            // Each fetched file keeps its path relative to the bus store. For example,
            // <data>/ServiceBUS/PACS1/P1/S1/x.dcm is expected at <data>/LocalPPACS/P1/S1/x.dcm.
            string[] fetched = _images.Take(3).Select(f => local + f.Substring(Path.Combine(_data, "ServiceBUS", "PACS1").Length)).ToArray();
            // Waits until the third file's line is written, which is the last line expected from
            // the S1 fetch.
            string[] log = TestData.WaitForLog("BUSFetchServer.Log", line => line.EndsWith(fetched[2]));

            // The log is expected to hold only the three S1 lines: nothing from the released S2
            // fetch.
            Assert.Equal(fetched.Select(f => "Fetched STUDY S1 " + f), log);
            Assert.All(fetched, f => Assert.True(File.Exists(f), f));

            // Loading S1 from the local mini-archive afterwards is expected to find exactly the
            // fetched copies. hwnd=0 is expected because this loader binds no handle.
            var localServer = new LocalPPACSLoadServer();
            localServer.SetLogFileName();
            localServer.Prepare();
            var loader = new LocalPPACSLoader();
            int tid = TestData.NextTransactionID();
            loader.LoadByStudy("viewer", "S1");
            string[] loaded = TestData.Settle("Load.LocalPPACS.Log", id => loader.LoadByStudy("viewer", id)).For(tid);
            Assert.Equal(fetched.Select(f => $"Notify hwnd=0 tid={tid} {f}"), loaded);
        }

        /// <summary>
        /// NoInlining keeps both objects confined to this method's frame, so once it returns
        /// nothing in the test method keeps them reachable and GC.Collect can finalize them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CreateAndDispose()
        {
            var node = new FlyViewerNode { IPAddress = "127.0.0.1" };
            new BUSLoader(node).Dispose();
            new BUSFetcher(node).Dispose();
        }

        [Fact]
        public void DisposeThenFinalizerDoesNotThrow()
        {
            // The test passes if running finalizers on already disposed loaders throws nothing.
            CreateAndDispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
