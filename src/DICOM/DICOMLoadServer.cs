/*
 * Prepares and shuts down the DICOM loading component and directs its log to a file in the
 * application's log folder. A static flag shared by all instances lets Prepare run the component's
 * Prepare only while not already prepared, and Quit only while prepared, so repeated or unmatched
 * calls are skipped. The start and end of each step go to the trace output.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.DICOM
{
    public class DICOMLoadServer : IServer
    {
        #region 内部服务（预加载元件）

        private static bool _isPrepare;
        public void Prepare()
        {
            if (_isPrepare) return;

            TraceOut("Start BELROREL.LoadFileToViewer.LoadFromDicom.Prepare()");
            BELROREL.LoadFileToViewer.LoadFromDicom.Prepare();
            TraceOut("End BELROREL.LoadFileToViewer.LoadFromDicom.Prepare()");
            // Set after the component returns; an exception leaves it false so Prepare can be
            // retried.
            _isPrepare = true;
        }

        /// <summary>
        /// 启动后，建议调用这个方法，将日志打在程序目录下的log目录中。
        /// </summary>
        public void SetLogFileName()
        {
            string logroot = String.Format(@"{0}log", AppDomain.CurrentDomain.BaseDirectory);
            CommonTools.CreatePath(logroot);
            SetLogFileName(String.Format(@"{0}\{1}", logroot, @"DICOMLoadServer.Log"));
        }

        /// <summary>
        /// 设置接收预回调函数的log文件路径（需要确保文件路径真实有效）。
        /// </summary>
        /// <param name="logFileName"></param>
        private void SetLogFileName(String logFileName)
        {
            BELROREL.LoadFileToViewer.LoadFromDicom.SetLogFileName(logFileName);
            TraceOut("BELROREL.LoadFileToViewer.LoadFromDicomSetLogFileName(" +logFileName+")");
        }

        public void Quit()
        {
            if (!_isPrepare) return;

            TraceOut("Start BELROREL.LoadFileToViewer.LoadFromDicom.Quit()");
            BELROREL.LoadFileToViewer.LoadFromDicom.Quit();
            TraceOut("End BELROREL.LoadFileToViewer.LoadFromDicom.Quit()");

            // Cleared so that a later Prepare starts the component again.
            _isPrepare = false;
        }

        private static void TraceOut(String message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} DICOMLoadServer {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }

        #endregion
        
    }
}
