/*
 * Starts and stops the local store loading component and sets where it writes its log. Prepare and
 * Quit are guarded by one static flag, so across all instances the component is started at most
 * once until Quit runs, and Quit does nothing if it was never started. SetLogFileName builds the
 * path from the application base directory plus a log folder and a fixed file name.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.LocalPPACS
{
    public class LocalPPACSLoadServer : IServer
    {
        #region 内部服务（预加载元件）

        private static bool _isPrepare;
        public void Prepare()
        {
            if (_isPrepare) return;

            TraceOut("Start BELROREL.LoadFileToViewer.LoadFromLocalPPACS.Prepare()");
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.Prepare();
            TraceOut("End BELROREL.LoadFileToViewer.LoadFromLocalPPACS.Prepare()");
            _isPrepare = true;
        }

        /// <summary>
        /// 启动后，建议调用这个方法，将日志打在程序目录下的log目录中。
        /// </summary>
        public void SetLogFileName()
        {
            string logroot = String.Format(@"{0}log", AppDomain.CurrentDomain.BaseDirectory);
            CommonTools.CreatePath(logroot);
            // With a base directory ending in a separator, this gives
            // <base>log\Load.LocalPPACS.Log.
            SetLogFileName(String.Format(@"{0}\{1}", logroot, @"Load.LocalPPACS.Log"));
        }

        /// <summary>
        /// 设置接收预回调函数的log文件路径（需要确保文件路径真实有效）。
        /// </summary>
        /// <param name="logFileName"></param>
        private void SetLogFileName(String logFileName)
        {
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.SetLogFileName(logFileName);
            TraceOut("BELROREL.LoadFileToViewer.LoadFromLocalPPACS.SetLogFileName(" + logFileName + ")");
        }

        public void Quit()
        {
            if (!_isPrepare) return;

            TraceOut("Start BELROREL.LoadFileToViewer.LoadFromLocalPPACS.Quit()");
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.Quit();
            TraceOut("End BELROREL.LoadFileToViewer.LoadFromLocalPPACS.Quit()");

            // Reset only when Quit returned normally; a throwing Quit leaves the component marked
            // as prepared.
            _isPrepare = false;
        }

        private static void TraceOut(String message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} LocalPPACSLoadServer {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }

        #endregion
    }
}
