// Stand-in for the SDK's image manager (BELROREL.DICOMSDK.ImageManager): the local mini-archive's
// settings, and the bus server as a folder: one file a message in <data>/ServiceBUS/<target>/.
using System;
using System.IO;
using BELROREL.Stubs;

namespace BELROREL.DICOMSDK.ImageManager
{
    public class LocalPPACSConfig
    {
        public static LocalPPACSConfig Instance { get; } = new LocalPPACSConfig();

        public string AETitle { get; set; } = "PPACS";
    }
}

namespace BELROREL.DICOMSDK.ImageManager.ServiceBUS
{
    public class ServiceBUSServer
    {
        public static ServiceBUSServer Instance { get; } = new ServiceBUSServer();

        /// <summary>Writes the message to &lt;data&gt;/ServiceBUS/&lt;target&gt;/&lt;command&gt;.&lt;code&gt;.&lt;unique&gt;.msg.</summary>
        public void Send(string target, string command, int code, string body)
        {
            string folder = Store.Root("ServiceBUS", target);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"{command}.{code}.{Guid.NewGuid():N}.msg"), body);
        }
    }
}
