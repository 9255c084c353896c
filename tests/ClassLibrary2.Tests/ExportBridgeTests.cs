/*
 * Checks the exported text functions by reading each returned pointer as a NUL-terminated GBK
 * string. FilterText must turn HTML special characters, and characters that GBK cannot encode,
 * into entities. The clipboard test fills the X11 clipboard through xclip, so xclip must be
 * installed with a display available. EntityText must decode entities and return the UTF-8 bytes
 * in Base64, and long results are cut at a fixed size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ClassLibrary2;
using Xunit;

namespace ClassLibrary2.Tests
{
    public class ExportBridgeTests
    {
        // Reads the result as the native caller does: the bytes up to the NUL, decoded as GBK.
        private static string ReadGbk(IntPtr p)
        {
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.GetEncoding(936).GetString(bytes);
        }

        [Fact]
        public void FilterText_EncodesSpecialCharactersAndWhatGbkCannotHold()
        {
            // 中文 passes through because GBK encodes it, while U+1F600 and halfwidth U+FF80 come
            // back as hex entities; the second case expects a lone high surrogate to become
            // &#xD800; and the apostrophe &#39;.
            Assert.Equal("a&lt;b &amp; 中文 &#x1F600; &#xFF80;",
                ReadGbk(ExportBridge.FilterText_HtmlEntityA("a<b & 中文 😀 ﾀ")));
            Assert.Equal("&gt;&quot;&#39;&#xD800;x",
                ReadGbk(ExportBridge.FilterText_HtmlEntityA(">\"'\uD800x")));
        }

        [Fact]
        public void GetClipboardText_ReadsTheX11ClipboardAsEntityText()
        {
            // xclip serves one request and exits, which leaves the clipboard empty again.
            var start = new ProcessStartInfo("xclip", "-selection clipboard -loops 1") { UseShellExecute = false, RedirectStandardInput = true };
            using (Process xclip = Process.Start(start))
            {
                using (var stdin = new StreamWriter(xclip.StandardInput.BaseStream, new UTF8Encoding(false)))
                    stdin.Write("x<y 中 😀 ﾀ");
                xclip.WaitForExit();
            }
            Assert.Equal("x&lt;y 中 &#x1F600; &#xFF80;", ReadGbk(ExportBridge.GetClipboardText_HtmlEntity()));
            // A second read of the now empty clipboard must still give a readable buffer holding
            // just the NUL.
            Assert.Equal("", ReadGbk(ExportBridge.GetClipboardText_HtmlEntity()));
        }

        [Fact]
        public void EntityText_DecodesToUtf8Base64()
        {
            // &lt; decodes to "<", the single byte 0x3C, whose Base64 is PA==.
            Assert.Equal("PA==", ReadGbk(ExportBridge.EntityText_ToUtf8Base64A("&lt;")));
        }

        /// <summary>
        /// The rows expect fullwidth ＆ and ； to work as entity marks, &amp;amp;#20013; to decode
        /// all the way to 中, and uppercase X to be accepted. In the last row, &amp;#0;, an empty
        /// number, a value above U+10FFFF, a surrogate, an over-long number and an entity lacking
        /// ';' all stay as typed.
        /// </summary>
        [Theory]
        [InlineData("＆#x1F600；", "😀")]
        [InlineData("&amp;#20013;&#X4E2D;", "中中")]
        [InlineData("&gt;&quot;&#39;&amp;", ">\"'&")]
        [InlineData("&#0; &#; &#x110000; &#xD800; &#99999999999; &#65", "&#0; &#; &#x110000; &#xD800; &#99999999999; &#65")]
        public void EntityText_DecodesEntitiesAndKeepsBrokenOnesAsText(string entity, string decoded)
        {
            string b64 = ReadGbk(ExportBridge.EntityText_ToUtf8Base64A(entity));
            Assert.Equal(decoded, Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
        }

        [Fact]
        public void OutputOverOneMiB_IsCutAndMarked()
        {
            string result = ReadGbk(ExportBridge.FilterText_HtmlEntityA(new string('a', 1024 * 1024 + 1)));
            // The kept prefix is 1048576 − 32 = 1048544 characters, followed by the 13-character
            // \r\n[TRUNCATED] marker; the next call checks that a short input afterwards comes
            // back whole.
            Assert.Equal(new string('a', 1048544) + "\r\n[TRUNCATED]", result);
            Assert.Equal("a", ReadGbk(ExportBridge.FilterText_HtmlEntityA("a")));
        }
    }
}
