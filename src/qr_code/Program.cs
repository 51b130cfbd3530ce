/*
 * Builds a QR code image from the contents of a text file named on the command line, and saves it
 * as PNG, copies it to the clipboard, or both. Main parses the -i, -o, -c and -h switches, then
 * passes the input path to GetEncoding, which scans the raw bytes to choose between Windows-1251
 * and UTF-8 before the file is read. The text is encoded as a 300x300 QR matrix with a UTF-8
 * character set hint, rendered to a bitmap by ZXing's BarcodeWriter, and sent to each requested
 * output. Exceptions thrown during parsing, reading or rendering are caught and reported on the
 * console.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using ZXing;
using ZXing.QrCode;

namespace qr_code
{
    class Program
    {
        /// <summary>
        /// Reads the whole file and checks that every byte above 127 starts a well-formed UTF-8
        /// sequence. Any malformed or truncated sequence yields "Win-1251", and otherwise the
        /// result is "UTF-8". When a UTF-8 BOM is present, it returns the decoded text after the
        /// BOM instead of a label.
        /// </summary>
        private static string GetEncoding(string strPath)
        {
            BinaryReader reader = new BinaryReader(File.OpenRead(strPath));
            byte[] bytes = reader.ReadBytes((int)reader.BaseStream.Length);
            reader.Close();

            //если присутствует UTF-8 BOM, то читаем как UTF-8
            if (bytes.Length > 2 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
            {
                if (bytes.Length != 3)
                    return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
                else
                    return "";
            }
            //если есть байты больше 127, то это не ASCII
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] > 0B_0111_1111)
                {
                    //байт много больше 127, значит это 2...4 байтный символ UTF-8
                    if (bytes[i] >> 5 == 0B_0000_0110)
                    {
                        // A lead byte 110xxxxx needs one continuation byte 10xxxxxx. For example,
                        // C0 41 fails because 0x41 >> 6 is 1, so the file counts as Windows-1251,
                        // while D0 9F passes and i skips the continuation byte. The length test
                        // rejects a lead byte in the last position.
                        if (i > bytes.Length - 2 || bytes[i + 1] >> 6 != 0B_0000_0010) //ошибка декодирования UTF-8
                            return "Win-1251";
                        i++;
                    }
                    else
                    if (bytes[i] >> 4 == 0B_0000_1110)
                    {
                        if (i > bytes.Length - 3 || bytes[i + 1] >> 6 != 0B_0000_0010 || bytes[i + 2] >> 6 != 0B_0000_0010) //ошибка декодирования UTF-8
                            return "Win-1251";
                        i += 2;
                    }
                    else
                    if (bytes[i] >> 3 == 0B_0001_1110)
                    {
                        // A four-byte lead 11110xxx needs three continuation bytes, following the
                        // same pattern as the two- and three-byte branches above.
                        if (i > bytes.Length - 4 || bytes[i + 1] >> 6 != 0B_0000_0010 || bytes[i + 2] >> 6 != 0B_0000_0010 || bytes[i + 3] >> 6 != 0B_0000_0010) //ошибка декодирования UTF-8
                            return "Win-1251";
                        i += 3;
                    }
                    else
                        return "Win-1251";
                }
            }

            return "UTF-8";
        }
        /// <summary>
        /// Clipboard.SetImage needs a single-threaded apartment thread, so Main is marked
        /// STAThread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Parameters are incorrect. You must specify the name of the text file and the name of the picture.");
                return;
            }
            string In_Txt = string.Empty;
            string Out_Png = string.Empty;
            bool CopyImage = false;
            bool Help = false;

            try
            {
                // Each switch is checked on its own, and a repeated switch keeps its last value.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "-i")
                    {
                        In_Txt = args[i + 1];
                    }
                    if (args[i] == "-o")
                    {
                        Out_Png = args[i + 1];
                        // Any extension given is replaced, so Pic.jpg becomes Pic.png, matching
                        // the saved format.
                        Out_Png = Path.ChangeExtension(Out_Png, ".png");
                    }
                    if (args[i] == "-c")
                    {
                        CopyImage = true;
                    }
                    if (args[i] == "-h")
                    {
                        Help = true;
                    }
                }
                // Help is checked only after all arguments are scanned, and it overrides every
                // other switch.
                if (Help)
                {
                    Console.WriteLine("qr_code.exe -i \"D:\\test\\file.txt\" -o \"D:\\test\\Pic.png\" -c");
                    return;
                }

                string Text = string.Empty;
                // At least one output is required, either a file or the clipboard.
                if (string.IsNullOrEmpty(Out_Png) && !CopyImage)
                {
                    Console.WriteLine("The name of the picture is not specified.");
                    return;
                }

                QRCodeWriter writerQR = new QRCodeWriter();

                if (string.IsNullOrEmpty(In_Txt))
                    Text = "Текст не задан";
                else
                {
                    // Both the "UTF-8" result and the BOM case fall through to File.ReadAllText.
                    if (GetEncoding(In_Txt) == "Win-1251")
                    {
                        Encoding enc = Encoding.GetEncoding("windows-1251");
                        using (StreamReader sr = new StreamReader(In_Txt, enc))
                        {
                            Text = sr.ReadToEnd();
                        }
                    }
                    else
                    {
                        Text = File.ReadAllText(In_Txt);
                    }
                }

                if (string.IsNullOrEmpty(Text))
                {
                    Text = "Файл пуст";
                }

                // Whatever encoding the file had, the decoded string is written into the QR code
                // as UTF-8.
                Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object>
                {
                    { EncodeHintType.CHARACTER_SET, "utf-8" }
                };

                // The matrix is requested at 300 by 300, and BarcodeWriter then renders it into a
                // bitmap.
                var qrValue = writerQR.encode(Text, BarcodeFormat.QR_CODE, 300, 300, hints);
                var barcodeWriter = new BarcodeWriter();
                var result = barcodeWriter.Write(qrValue);

                if (!string.IsNullOrEmpty(Out_Png))
                {
                    result.Save(Out_Png, ImageFormat.Png);
                }
                if (CopyImage)
                {
                    Clipboard.SetImage(result);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR. " + ex.Message);
                Console.WriteLine("Check that the parameters are correct.");
            }
        }
    }
}
