/*
 * Runs the same load tests against the local mini-archive and the archive. Each test builds one
 * five-image store per source in the data folder from TestData.NewDataFolder. Open builds a
 * source's server, names its log, and wraps Prepare, Quit and a loader factory in a Source, so
 * each theory runs once per store through IImageLoaderControler. Stopping a worker before a load
 * keeps that load queued, which the cancel and dispose tests use to act on it before it runs.
 * Dispose quits both servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELROREL.DICOMSDK.ImageLoaders.FlyArchive;
using BELROREL.DICOMSDK.ImageLoaders.LocalPPACS;
using Xunit;

namespace BELROREL.DICOMSDK.ImageLoaders.Tests
{
    /// <summary>Loads from the local mini-archive and from the archive, as a viewer makes them.</summary>
    public class LocalLoadTests : IDisposable
    {
        private readonly Dictionary<string, string[]> _images;

        public LocalLoadTests()
        {
            TestData.NewDataFolder();
            // Each store name maps to the image paths that TestData.MakeStore laid out under that
            // store.
            _images = new[] { "LocalPPACS", "FlyArchive" }.ToDictionary(store => store, TestData.MakeStore);
        }

        public void Dispose()
        {
            new LocalPPACSLoadServer().Quit();
            new FlyArchiveLoadServer().Quit();
        }

        private class Source
        {
            public string Log;
            public Func<IImageLoaderControler> NewLoader;
            public Action Prepare, Quit;
        }

        private static Source Open(string name)
        {
            if (name == "LocalPPACS")
            {
                var server = new LocalPPACSLoadServer();
                server.SetLogFileName();
                return new Source { Log = "Load.LocalPPACS.Log", NewLoader = () => new LocalPPACSLoader(), Prepare = server.Prepare, Quit = server.Quit };
            }
            var archive = new FlyArchiveLoadServer();
            archive.SetLogFileName();
            return new Source { Log = "FlyArchiveLoadServer.Log", NewLoader = () => new FlyArchiveLoader(), Prepare = archive.Prepare, Quit = archive.Quit };
        }

        /// <summary>
        /// Image numbers are 1-based: Files(name, 1, 2, 3) gives the first three paths of that
        /// store.
        /// </summary>
        private string[] Files(string store, params int[] images) => images.Select(i => _images[store][i - 1]).ToArray();

        [Theory]
        [InlineData("LocalPPACS")]
        [InlineData("FlyArchive")]
        public void EachLevelLoadsExactlyItsFilesWithBoundHandleAndItsOwnTransaction(string name)
        {
            Source source = Open(name);
            source.Prepare();
            IImageLoaderControler loader = source.NewLoader();
            loader.BindNotifyHWND(11);
            loader.BindWindowHWND(22);

            int patient = TestData.NextTransactionID();
            loader.LoadByPatient("app", "P1");
            int study = TestData.NextTransactionID();
            loader.LoadByStudy("app", "S1");
            int series = TestData.NextTransactionID();
            loader.LoadBySeries("app", "S1.2");
            int image = TestData.NextTransactionID();
            loader.LoadByImage("app", "I4");
            // Settling here gets the bound loads written before ClearBind changes the handles they
            // would use.
            TestData.Settle(source.Log, id => loader.LoadByStudy("app", id));
            loader.ClearBind();
            int unbound = TestData.NextTransactionID();
            loader.LoadByImage("app", "I5");
            string[] log = TestData.Settle(source.Log, id => loader.LoadByStudy("app", id));

            // Each of the five loads must have carried its own transaction id.
            Assert.Equal(5, new[] { patient, study, series, image, unbound }.Distinct().Count());
            // Expected per level: patient P1 gives images 1 to 4, study S1 images 1 to 3, series
            // S1.2 image 3, and image I4 image 4. After ClearBind, I5 is expected with hwnd=0.
            // Multi-file loads are compared sorted, so the order of their lines does not matter.
            Assert.Equal(Files(name, 1, 2, 3, 4).Select(f => $"Notify hwnd=11 tid={patient} {f}"), log.For(patient).OrderBy(l => l, StringComparer.Ordinal));
            Assert.Equal(Files(name, 1, 2, 3).Select(f => $"Notify hwnd=11 tid={study} {f}"), log.For(study).OrderBy(l => l, StringComparer.Ordinal));
            Assert.Equal(Files(name, 3).Select(f => $"Notify hwnd=11 tid={series} {f}"), log.For(series));
            Assert.Equal(Files(name, 4).Select(f => $"Notify hwnd=11 tid={image} {f}"), log.For(image));
            Assert.Equal(Files(name, 5).Select(f => $"Notify hwnd=0 tid={unbound} {f}"), log.For(unbound));
        }

        [Theory]
        [InlineData("LocalPPACS")]
        [InlineData("FlyArchive")]
        public void IdNotInStoreShowsOnlyTheNotFoundDialog(string name)
        {
            Source source = Open(name);
            source.Prepare();
            IImageLoaderControler loader = source.NewLoader();
            loader.BindWindowHWND(22);
            int tid = TestData.NextTransactionID();
            loader.LoadBySeries("app", "S9.9");
            string[] log = TestData.Settle(source.Log, id => loader.LoadByStudy("app", id));

            // The only line expected is the not-found Dialog to the window handle, with no Notify
            // lines.
            Assert.Equal(new[] { $"Dialog hwnd=22 tid={tid} not found SERIES S9.9" }, log.For(tid));
        }

        [Theory]
        [InlineData("LocalPPACS")]
        [InlineData("FlyArchive")]
        public void LoadCancelledBeforePrepareLoadsNothing(string name)
        {
            Source source = Open(name);
            // The worker is stopped first so that the load stays queued and CancelLoad reaches it
            // before it can run.
            source.Quit();
            IImageLoaderControler loader = source.NewLoader();
            int tid = TestData.NextTransactionID();
            loader.LoadByStudy("app", "S1");
            loader.CancelLoad();
            source.Prepare();
            string[] log = TestData.Settle(source.Log, id => loader.LoadByStudy("app", id));

            // A cancelled load is expected to write nothing, not even the not-found Dialog.
            Assert.Empty(log.For(tid));
        }

        [Fact]
        public void LocalLoaderDisposeCancelsAndUnbinds()
        {
            Source source = Open("LocalPPACS");
            source.Quit();
            var loader = new LocalPPACSLoader();
            loader.BindWindowHWND(22);
            int tid = TestData.NextTransactionID();
            loader.LoadByStudy("app", "S1");
            loader.Dispose();
            source.Prepare();
            // No load is made before Settle, so Settle's own load through the callback is expected
            // to carry this id.
            int after = TestData.NextTransactionID();
            string[] log = TestData.Settle(source.Log, id => loader.LoadByStudy("app", id));

            Assert.Empty(log.For(tid));
            // The Dialog is expected with hwnd=0 although 22 was bound, so Dispose is expected to
            // clear the binding as well as cancel the queued load.
            Assert.StartsWith("Dialog hwnd=0 ", Assert.Single(log.For(after)));
        }
    }
}
