/*
 * Supplies the transaction numbers shared by all loaders, and a directory helper that reports
 * failure as false instead of throwing.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders
{
    public class CommonTools
    {
        private static int _tid=0;

        /// <summary>
        /// 生成递增的Transaction ID。
        /// </summary>
		public static int TransactionID
        {
            get
            {
                // Pre-increment: the first read returns 1, keeping IDs above the zero that the
                // loaders treat as none; each read uses up a number.
                return ++_tid;
            }
        }        

        public static bool CreatePath(string path)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    return true;
                }
                else
                {
                    System.IO.Directory.CreateDirectory(path);
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                return false;
            }
        }
    }
}
