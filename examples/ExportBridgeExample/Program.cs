using System;
using System.Runtime.InteropServices;
using System.Text;
using ClassLibrary2;

namespace ExportBridgeExample
{
    /// <summary>
    /// Plays the native GBK caller: calls the export named on the command line, copies the bytes
    /// up to the NUL and prints them decoded as GBK.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string command = args.Length > 0 ? args[0] : "";
            string text = args.Length > 1 ? args[1] : "";
            IntPtr result;
            if (command == "filter") result = ExportBridge.FilterText_HtmlEntityA(text);
            else if (command == "base64") result = ExportBridge.EntityText_ToUtf8Base64A(text);
            else if (command == "clipboard") result = ExportBridge.GetClipboardText_HtmlEntity();
            else
            {
                Console.Error.WriteLine("usage: ExportBridgeExample filter TEXT | base64 ENTITYTEXT | clipboard");
                return 2;
            }
            Console.WriteLine(ReadGbk(result));
            return 0;
        }

        public static string ReadGbk(IntPtr p)
        {
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.GetEncoding(936).GetString(bytes);
        }
    }
}
