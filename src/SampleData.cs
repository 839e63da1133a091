/*
 * Creates a directory, writes two import template workbooks into it through ImportService, logs
 * the outcome and returns a status code.
 */
using System;
using System.IO;
using PiaojuPrint.Core;

namespace PiaojuPrint
{
    internal static class SampleData
    {
        /// <summary>
        /// Returns 0 once both templates are written, or 1 if any step throws, with the exception
        /// text logged.
        /// </summary>
        public static int WriteSamples(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                ImportService.WritePaymentTemplate(Path.Combine(dir, "付款申请单-导入模板.xlsx"));
                ImportService.WriteReimburseTemplate(Path.Combine(dir, "费用报销单-导入模板.xlsx"));
                Log("samples", "written to " + dir);
                return 0;
            }
            catch (Exception ex) { Log("samples", ex.ToString()); return 1; }
        }

        private static void Log(string tag, string msg)
        {
            // Logging failures are swallowed, so a log problem cannot turn a successful run into a
            // 1.
            try { File.AppendAllText(Path.Combine(Util.LogDir, "console.log"), DateTime.Now.ToString("HH:mm:ss") + " [" + tag + "] " + msg + "\r\n", System.Text.Encoding.UTF8); }
            catch { }
        }
    }
}
