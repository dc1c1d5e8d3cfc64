/*
 * Declares what an image loader controller exposes: binding window handles, connecting, requesting
 * loads by patient, study, series or single instance, cancelling, and disposal.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders
{
    public interface IImageLoaderControler 
    {
        string BusID
        { get; set;}
        /// <summary>
        /// Window handles are passed as UInt32 values, not IntPtr.
        /// </summary>
        void BindNotifyHWND(UInt32 hwnd);
        void BindWindowHWND(UInt32 hwnd);
        void CancelLoad();
        void ClearBind();
        void ConnectTo();
        void LoadByImage(string appID, string sopInstanceUID);
        void LoadByPatient(string appID, string patientID);
        void LoadBySeries(string appID, string seriesInstanceUID);
        void LoadByStudy(string appID, string studyInstanceUID);
        void Dispose();
    }
}
