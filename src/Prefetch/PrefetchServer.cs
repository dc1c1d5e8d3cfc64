/*
 * Asks the service bus to queue a study-level retrieve from a remote PACS on behalf of the local
 * store's AE title. Both methods build a key-value message with the encoder, fill in the remote
 * address, port and called AE title, take the calling AE title from the local store configuration,
 * and send the message's text form over the bus; PrefetchEx adds patient and study details.
 * Neither method returns a result.
 */
using BELROREL.DICOMSDK.ZeroConfig;
using System;
using System.Collections.Generic;

namespace BELROREL.DICOMSDK.ImageLoaders.Prefetch
{
    public class PrefetchServer
    {
        /// <summary>
        /// The calling AE is always the local store's AE title.
        /// </summary>
        public void Prefetch(string ip, string port, string calledAETitle, string studyUID)
        {
            //四个参数依次是 PACS服务器IPAddress、PACS服务器端口、PACS服务器的AETitle、申请预取的StudyUID
            ServiceBusMessage.FastMessageEncoder encoder = new ServiceBusMessage.FastMessageEncoder();
            encoder["StudyInstanceUID"] = studyUID;
            // Fixed, so every request retrieves a whole study, identified by the UID above.
            encoder["Level"] = "STUDY";
            encoder["IPAddress"] = ip;
            encoder["TCPPort"] = port;
            encoder["CallingAETitle"] = ImageManager.LocalPPACSConfig.Instance.AETitle;
            encoder["CalledAETitle"] = calledAETitle;
            String requestString = encoder.ToString();
            // The target names and port number are fixed here; the caller's ip and port only
            // travel inside the message.
            ImageManager.ServiceBUS.ServiceBUSServer.Instance.Send("RDWe.App", "Queue.Retrieve", 7090, requestString);
        }

        public void PrefetchEx(string ip, string port, string calledAETitle, string studyUID, string patientName, string accessionnumber, string studydate, string studytime, string studyid, string modality)
        {
            //前四个参数依次是 PACS服务器IPAddress、PACS服务器端口、PACS服务器的AETitle、申请预取的StudyUID
            ServiceBusMessage.FastMessageEncoder encoder = new ServiceBusMessage.FastMessageEncoder();
            encoder["StudyInstanceUID"] = studyUID;
            encoder["Level"] = "STUDY";
            encoder["IPAddress"] = ip;
            encoder["TCPPort"] = port;
            encoder["CallingAETitle"] = ImageManager.LocalPPACSConfig.Instance.AETitle;
            encoder["CalledAETitle"] = calledAETitle;
            // Values are stored as given; nothing here checks them or fills in defaults.
            encoder["PatientName"] = patientName;
            encoder["AccessionNumber"] = accessionnumber;
            encoder["StudyDate"] = studydate;
            encoder["StudyTime"] = studytime;
            encoder["StudyID"] = studyid;
            encoder["Modality"] = modality;
            String requestString = encoder.ToString();
            ImageManager.ServiceBUS.ServiceBUSServer.Instance.Send("RDWe.App", "Queue.Retrieve", 7090, requestString);
        }
        
    }
}
