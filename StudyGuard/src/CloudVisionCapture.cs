/*
 * What the learning windows need to take a cloud vision capture: whether this window is in front on
 * the normal desktop, whether an address or a program must never be captured, and a re-encoding
 * of the picture small enough for one pipe request.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StudyGuard
{
    public static class CloudVisionCapture
    {
        /// <summary>
        /// The largest JPEG sent: as base64 inside the visionAnalyze request it stays well below
        /// the 256 KiB the agent reads from one request.
        /// </summary>
        public const int MaximumBytes = 150 * 1024;

        private static readonly string[] SensitiveWords = { "login", "logon", "signin", "sign-in", "sign_in", "signup", "register", "password", "passwd", "oauth", "captcha", "payment", "checkout", "billing", "wallet", "/pay", "chat", "message", "inbox", "登录", "注册", "密码", "支付", "付款", "聊天", "私信" };

        /// <summary>
        /// Browsers other than the learning browser (exe names, lower case, without .exe).
        /// </summary>
        public static readonly string[] BrowserNames = {
            "chrome", "msedge", "firefox", "iexplore", "opera", "brave", "vivaldi", "360se", "360chrome", "360chromex", "qqbrowser", "sogouexplorer", "liebao", "2345explorer", "maxthon", "quark" };

        /// <summary>
        /// Meeting and chat programs and the browsers above (exe names, lower case, without .exe).
        /// </summary>
        private static readonly string[] ExcludedNames = new[] {
            "wemeetapp", "wemeet", "voovmeeting", "zoom", "teams", "ms-teams",
            "wechat", "weixin", "wxwork", "qq", "tim", "dingtalk", "feishu", "lark", "telegram", "discord", "skype", "whatsapp", "slack" }.Concat(BrowserNames).ToArray();

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder value, int length, out int needed);
        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr desktop);

        /// <summary>
        /// True only while the input desktop is the user's "Default" one; the lock screen and the
        /// elevation prompt run on other desktops, which this process cannot open.
        /// </summary>
        public static bool NormalDesktop()
        {
            IntPtr desktop = OpenInputDesktop(0, false, 0x0001);
            if (desktop == IntPtr.Zero) return false;
            try
            {
                var name = new StringBuilder(256);
                int needed;
                return GetUserObjectInformation(desktop, 2, name, name.Capacity * 2, out needed) && string.Equals(name.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
            }
            finally { CloseDesktop(desktop); }
        }

        /// <summary>
        /// An address that is not plain http(s), or whose decoded path or query names signing in,
        /// passwords, payment or private messages.
        /// </summary>
        public static bool Sensitive(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) return true;
            string text = Uri.UnescapeDataString(uri.AbsolutePath + uri.Query).ToLowerInvariant();
            return SensitiveWords.Any(text.Contains);
        }

        /// <summary>
        /// Programs that are never sampled: meetings, chat and other browsers; a missing path too.
        /// The name is cut on both separators so the result is the same on every system.
        /// </summary>
        public static bool ExcludedProcess(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return true;
            string name = exePath.Trim().Substring(exePath.Trim().LastIndexOfAny(new[] { '\\', '/' }) + 1).ToLowerInvariant();
            if (name.EndsWith(".exe", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 4);
            return ExcludedNames.Contains(name);
        }

        /// <summary>
        /// Re-encodes the picture at most 1280 pixels wide with falling JPEG quality until it fits
        /// MaximumBytes; null when even the lowest quality is too large.
        /// </summary>
        public static byte[] Compress(Stream picture)
        {
            BitmapSource image = BitmapFrame.Create(picture, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (image.PixelWidth > 1280)
            {
                double scale = 1280.0 / image.PixelWidth;
                image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            }
            foreach (int quality in new[] { 80, 65, 50, 35 })
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var output = new MemoryStream())
                {
                    encoder.Save(output);
                    if (output.Length <= MaximumBytes) return output.ToArray();
                }
            }
            return null;
        }
    }
}
