/*
 * Converts text between Unicode and a GBK (or fallback ANSI) C-string form in which characters
 * that code page cannot hold become HTML numeric entities. Input comes from the Windows clipboard
 * or from ANSI string arguments. Each public method runs it through ToHtmlEntityText or
 * FromHtmlEntityText and passes the result to WriteOutAnsiWithLimit. That method encodes the
 * result and copies it into one static unmanaged buffer. Every public method returns a pointer to
 * that same buffer, so callers must copy a result before the next call overwrites it, or frees it
 * while growing it. Any exception gives an empty string instead of propagating.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ClassLibrary2
{
    public static class ExportBridge
    {
        // ==================== WinAPI 导入 ====================
        private const uint CF_UNICODETEXT = 13;

        /// <summary>
        /// Used only by ReadClipboardUnicodeText, which needs the open, get, lock, unlock, close
        /// sequence.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        // ==================== 输出编码：GBK(936)，不可用时回退到 Encoding.Default ====================
        private static Encoding GetOutAnsi()
        {
            // If code page 936 cannot be obtained here, the process default encoding is used
            // instead.
            try { return Encoding.GetEncoding(936); } // GBK
            catch { return Encoding.Default; }
        }

        /// <summary>
        /// The exception fallbacks make GetBytes throw instead of writing '?'. IsEncodableInGbk
        /// relies on that throw to detect characters the output code page (GBK, or the fallback
        /// of GetOutAnsi) cannot hold.
        /// </summary>
        private static readonly Encoding GbkStrict =
            Encoding.GetEncoding(GetOutAnsi().CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

        // 输出统一使用 ANSI 代码页
        private static readonly Encoding OutAnsi = GetOutAnsi();

        // ==================== EXPORT ====================

        // 1) 读剪贴板 Unicode 文本 -> HTML 实体 -> 返回 ANSI(codepage) C 字符串
        public static IntPtr GetClipboardText_HtmlEntity()
        {
            try
            {
                // A null or empty clipboard read becomes an empty string, so the result is ""
                // rather than a null pointer.
                string s = ReadClipboardUnicodeText() ?? string.Empty;
                string ent = ToHtmlEntityText(s);
                return WriteOutAnsiWithLimit(ent);
            }
            catch
            {
                // The error path still returns the shared buffer, now holding just a terminating
                // zero.
                return WriteOutAnsiWithLimit(string.Empty);
            }
        }

        // 2) 输入：当前 ANSI(codepage) 传入的实体版 C 字符串
        //    先解码实体为 Unicode，再转 UTF8 字节 -> BASE64。
        public static IntPtr EntityText_ToUtf8Base64A(
            [MarshalAs(UnmanagedType.LPStr)] string ansiText)
        {
            try
            {
                // The argument is marshaled as LPStr, so it has already been decoded from the
                // process ANSI code page, not necessarily GBK.
                string entity = ansiText ?? string.Empty;
                string s = FromHtmlEntityText(entity);
                // Example: "&lt;" decodes to "<", which is byte 3C, which is "PA==".
                byte[] bytes = Encoding.UTF8.GetBytes(s);
                string b64 = Convert.ToBase64String(bytes);
                return WriteOutAnsiWithLimit(b64);
            }
            catch
            {
                return WriteOutAnsiWithLimit(string.Empty);
            }
        }

        // 3) 输入：当前 ANSI(codepage) 传入的文本，转为实体版
        public static IntPtr FilterText_HtmlEntityA(
            [MarshalAs(UnmanagedType.LPStr)] string ansiText)
        {
            try
            {
                // Only the encoding direction runs here, so text that already contains "&lt;"
                // comes out as "&amp;lt;".
                string s = ansiText ?? string.Empty;
                string ent = ToHtmlEntityText(s);
                return WriteOutAnsiWithLimit(ent);
            }
            catch
            {
                return WriteOutAnsiWithLimit(string.Empty);
            }
        }

        // ==================== 剪贴板读取（Unicode）====================
        private static string ReadClipboardUnicodeText()
        {
            // Passing no owner window is enough for reading. If another process holds the
            // clipboard, the result is empty.
            if (!OpenClipboard(IntPtr.Zero)) return string.Empty;
            try
            {
                IntPtr h = GetClipboardData(CF_UNICODETEXT);
                // A zero handle means the clipboard has no CF_UNICODETEXT data.
                if (h == IntPtr.Zero) return string.Empty;
                IntPtr p = GlobalLock(h);
                if (p == IntPtr.Zero) return string.Empty;
                try
                {
                    return Marshal.PtrToStringUni(p) ?? string.Empty;
                }
                finally
                {
                    // The inner finally unlocks before the outer finally closes the clipboard. The
                    // handle belongs to the clipboard and is never freed here.
                    GlobalUnlock(h);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        // ==================== HTML 实体转换（只编码会破坏 GB 代码页的字符）====================
        private static string ToHtmlEntityText(string s)
        {
            // The result is built in one left-to-right pass, so an '&' that is produced as part of
            // an entity is never escaped again.
            if (string.IsNullOrEmpty(s)) return string.Empty;

            // ASCII 保留以下字符的实体转义
            var sb = new StringBuilder(s.Length + 32);

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];

                // 核心特殊字符：保留实体转义（防注入 / 防解析歧义）
                if (c == '&') { sb.Append("&amp;"); continue; }
                if (c == '<') { sb.Append("&lt;"); continue; }
                if (c == '>') { sb.Append("&gt;"); continue; }
                if (c == '"') { sb.Append("&quot;"); continue; }
                if (c == '\'') { sb.Append("&#39;"); continue; }

                // 扩展区 / 辅助平面字符：ANSI 代码页无法编码
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    // For example, the pair D83D DE00 gives 0x1F600 and is written as "&#x1F600;".
                    // The i++ skips the low half. A lone surrogate falls through to
                    // IsEncodableInGbk, which rejects it, so it is written as its own code-unit
                    // entity.
                    int cp = char.ConvertToUtf32(c, s[i + 1]);
                    sb.Append("&#x").Append(cp.ToString("X")).Append(";");
                    i++;
                    continue;
                }

                // GB 代码页可编码的字符（< 0x80 或 GBK 支持的汉字）保持原样
                // 只有 GB 代码页无法编码的（扩展汉字、亚洲罕见字符等）才编码
                if (c < 0x80 || IsEncodableInGbk(c))
                {
                    // ASCII short-circuits before IsEncodableInGbk, so the costly throw-based test
                    // runs only for non-ASCII characters.
                    sb.Append(c); // GB 代码页可编码 → 保持原样
                    continue;
                }

                // GB 代码页无法编码 → 实体转义
                sb.Append("&#x").Append(((int)c).ToString("X")).Append(";");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of ToHtmlEntityText. It decodes the five named entities it emits plus decimal
        /// and hex numeric entities, and copies any '&amp;' that does not start a well-formed
        /// entity as a plain character.
        /// </summary>
        private static string FromHtmlEntityText(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;

            // 预处理：全角转半角（用户可能输入 "＆#38；"）
            s = NormalizeFullWidth(s);

            // 修复二次转义
            for (int round = 0; round < 3; round++)
            {
                // Each round collapses one level of escaping and stops once nothing changes. For
                // example, "&amp;amp;#60;" becomes "&amp;#60;", then "&#60;", and finally decodes
                // to "<". Escaping nested more than three levels deep stays partly escaped.
                int before = s.Length;
                s = s.Replace("&amp;#", "&#");
                if (s.Length == before) break;
            }

            var sb = new StringBuilder(s.Length);

            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch != '&') { sb.Append(ch); continue; }

                // 命名实体
                if (MatchLiteral(s, i, "&amp;")) { sb.Append('&'); i += 4; continue; }
                // Each advance is the literal's length minus one, because the for loop adds one
                // more.
                if (MatchLiteral(s, i, "&lt;")) { sb.Append('<'); i += 3; continue; }
                if (MatchLiteral(s, i, "&gt;")) { sb.Append('>'); i += 3; continue; }
                if (MatchLiteral(s, i, "&quot;")) { sb.Append('"'); i += 5; continue; }
                if (MatchLiteral(s, i, "&#39;")) { sb.Append('\''); i += 4; continue; }

                // 数字实体 &#…; 和 &#x…;
                if (i + 1 < s.Length && s[i + 1] == '#')
                {
                    // The scan starts after "&#". It accepts an optional x or X, then the longest
                    // run of hex or decimal digits.
                    int p = i + 2;
                    bool hex = false;

                    if (p < s.Length && (s[p] == 'x' || s[p] == 'X'))
                    {
                        hex = true;
                        p++;
                    }

                    int start = p;
                    while (p < s.Length)
                    {
                        char c = s[p];
                        if (hex)
                        {
                            if (!IsHex(c)) break;
                        }
                        else
                        {
                            if (c < '0' || c > '9') break;
                        }
                        p++;
                    }

                    // A numeric entity needs at least one digit and a closing ';'. "&#65" at the
                    // end of the string is copied unchanged.
                    if (p > start && p < s.Length && s[p] == ';')
                    {
                        string numText = s.Substring(start, p - start);
                        try
                        {
                            // Too many digits make Convert.ToInt32 overflow. Values over 0x10FFFF
                            // or in the surrogate range make ConvertFromUtf32 throw. Both land in
                            // the catch, and the text stays as written.
                            int cp = hex
                                ? Convert.ToInt32(numText, 16)
                                : Convert.ToInt32(numText, 10);

                            // "&#0;" is not decoded and stays as text.
                            if (cp > 0)
                            {
                                sb.Append(char.ConvertFromUtf32(cp));
                                // i is moved to the ';', and the loop increment then steps past
                                // it. For example, "&#x41;" appends "A" and resumes after the
                                // entity.
                                i = p;
                                continue;
                            }
                        }
                        catch
                        {
                            // 解码失败 → fallback 保留原样
                        }
                    }
                }

                // Reached for every unmatched '&'. Only the '&' is appended here, and the
                // characters after it are copied by later iterations.
                sb.Append(ch);
            }

            return sb.ToString();
        }

        // 全角转半角
        private static string NormalizeFullWidth(string s)
        {
            // Only these five full-width forms are mapped, so entities typed with full-width
            // digits or letters are still not recognised.
            return s.Replace('＆', '&')
                   .Replace('；', ';')
                   .Replace('＃', '#')
                   .Replace('ｘ', 'x')
                   .Replace('Ｘ', 'X');
        }

        // 小工具
        private static bool MatchLiteral(string s, int i, string lit)
        {
            // A literal that would run past the end of the string is reported as no match, so the
            // index check below never goes out of range.
            if (i + lit.Length > s.Length) return false;
            for (int k = 0; k < lit.Length; k++)
                if (s[i + k] != lit[k]) return false;
            return true;
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') ||
                   (c >= 'a' && c <= 'f') ||
                   (c >= 'A' && c <= 'F');
        }

        // 检查字符是否可编码为 GBK
        private static bool IsEncodableInGbk(char c)
        {
            try
            {
                // Any character the strict encoder cannot map throws and returns false, including
                // an unpaired surrogate.
                GbkStrict.GetBytes(new[] { c });
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ==================== 输出：返回 static 缓冲指针 ====================
        private static IntPtr _buf = IntPtr.Zero;
        /// <summary>
        /// _cap is the byte size of the current _buf allocation. The buffer is never freed except
        /// when it is replaced during growth.
        /// </summary>
        private static int _cap = 0;
        private const int MAX_OUT_BYTES = 1024 * 1024; // 1MB output limit

        private static IntPtr WriteOutAnsiWithLimit(string s)
        {
            // 用 OutAnsi 编码输出
            byte[] bytes = OutAnsi.GetBytes(s);

            // 输出限制
            if (bytes.Length > MAX_OUT_BYTES)
            {
                int marker = MAX_OUT_BYTES - 32; // 1048576 - 32 = 1048544
                if (marker < 0) marker = 0;

                // Because this branch is reached only when bytes exceed the limit, data always
                // holds the first 1048544 bytes.
                byte[] data = new byte[Math.Min(marker, bytes.Length)];
                Array.Copy(bytes, 0, data, 0, data.Length);

                byte[] suffix = OutAnsi.GetBytes("\r\n[TRUNCATED]");
                // With an ASCII-compatible encoding the suffix is 13 bytes, so needTotal is
                // 1048557 and the terminator makes 1048558.
                int needTotal = data.Length + suffix.Length;

                EnsureCapacity(needTotal + 1);
                Marshal.Copy(data, 0, _buf, data.Length);
                Marshal.Copy(suffix, 0, IntPtr.Add(_buf, data.Length), suffix.Length);
                // The NUL terminator is written right after the suffix, inside the capacity
                // reserved above.
                Marshal.WriteByte(_buf, needTotal, 0);
                return _buf;
            }

            // One extra byte is reserved for the NUL terminator, so an empty string needs a
            // capacity of 1.
            EnsureCapacity(bytes.Length + 1);
            Marshal.Copy(bytes, 0, _buf, bytes.Length);
            Marshal.WriteByte(_buf, bytes.Length, 0);
            return _buf;
        }

        private static void EnsureCapacity(int need)
        {
            if (_buf == IntPtr.Zero)
            {
                // The first allocation is at least 1024 bytes, even for a one-byte result.
                _cap = Math.Max(need, 1024);
                _buf = Marshal.AllocHGlobal(_cap);
                return;
            }

            if (need <= _cap) return;

            int newCap = _cap;
            while (newCap < need) newCap *= 2;

            // Capacity doubles until it fits. For example, _cap 1024 and need 3000 go 2048, then
            // 4096.
            IntPtr newBuf = Marshal.AllocHGlobal(newCap);

            // 块拷贝旧缓冲内容
            byte[] tmp = new byte[_cap];
            // The old contents are staged through a managed array because Marshal.Copy only copies
            // between managed and unmanaged memory.
            Marshal.Copy(_buf, tmp, 0, _cap);
            Marshal.Copy(tmp, 0, newBuf, _cap);

            // After this, any pointer an earlier call returned is invalid.
            Marshal.FreeHGlobal(_buf);
            _buf = newBuf;
            _cap = newCap;
        }
    }
}
