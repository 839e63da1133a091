/*
 * Returns the full path of an optional image beside the executable, or an empty string when it is
 * absent, so callers can test for emptiness.
 */
using System.IO;

namespace PiaojuPrint.Core
{
    /// <summary>赞助卡片：只显示本机图片，不联网。</summary>
    public static class Sponsor
    {
        /// <summary>程序目录下的微信收款码 sponsor-wechat.png；未放置时为空串。</summary>
        public static string QrWechat
        {
            get
            {
                string p = Path.Combine(Util.InstallDir, "sponsor-wechat.png");
                return File.Exists(p) ? p : "";
            }
        }
    }
}
