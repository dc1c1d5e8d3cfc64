/*
 * Checks that a study prefetch writes exactly one retrieve request file into ServiceBUS/RDWe.App
 * under a fresh data folder, and compares its lines in order. Each test reads back that file
 * through Message.
 */
using System.IO;
using BELROREL.DICOMSDK.ImageLoaders.Prefetch;
using Xunit;

namespace BELROREL.DICOMSDK.ImageLoaders.Tests
{
    /// <summary>Study prefetch requests sent to RDWe.App on the bus.</summary>
    public class PrefetchServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder, and
        /// IMAGELOADERS_DATA points to it.
        /// </summary>
        private readonly string _data = TestData.NewDataFolder();

        /// <summary>The one message on the bus for RDWe.App, as its lines.</summary>
        private string[] Message()
        {
            // This fails if the prefetch wrote no file or more than one.
            string file = Assert.Single(Directory.GetFiles(Path.Combine(_data, "ServiceBUS", "RDWe.App")));
            Assert.StartsWith("Queue.Retrieve.7090.", Path.GetFileName(file));
            return File.ReadAllLines(file);
        }

        [Fact]
        public void PrefetchQueuesAStudyRetrieveFromTheLocalArchiveAE()
        {
            new PrefetchServer().Prefetch("127.0.0.1", "104", "PACS1", "1.2.3");

            Assert.Equal(new[] { "StudyInstanceUID=1.2.3", "Level=STUDY", "IPAddress=127.0.0.1", "TCPPort=104",
                "CallingAETitle=" + ImageManager.LocalPPACSConfig.Instance.AETitle, "CalledAETitle=PACS1" }, Message());
        }

        [Fact]
        public void PrefetchExAddsTheStudyFieldsAsGiven()
        {
            // The empty last argument still gives a "Modality=" line with no value.
            new PrefetchServer().PrefetchEx("127.0.0.1", "104", "PACS1", "1.2.3", "Doe^John", "ACC1", "20261213", "101500", "ID7", "");

            Assert.Equal(new[] { "StudyInstanceUID=1.2.3", "Level=STUDY", "IPAddress=127.0.0.1", "TCPPort=104",
                "CallingAETitle=" + ImageManager.LocalPPACSConfig.Instance.AETitle, "CalledAETitle=PACS1",
                "PatientName=Doe^John", "AccessionNumber=ACC1", "StudyDate=20261213", "StudyTime=101500", "StudyID=ID7", "Modality=" }, Message());
        }
    }
}
