/*
 * Tests the qr_code program by invoking its entry point in-process with command-line arguments and
 * capturing what it prints. Each test gets a fresh temporary folder as the current directory, so
 * relative names like file.txt and pic.png resolve there. The folder is removed in Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using ZXing;

namespace qr_code.Tests
{
    // Все тесты в одном классе: они по очереди подменяют Console.Out и текущую папку.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A random name gives each test instance its own folder, because xUnit builds a new
        /// instance per test.
        /// </summary>
        private readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string OldDir = Environment.CurrentDirectory;

        public ProgramTests()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        public void Dispose()
        {
            // The old directory is restored first, so the folder is no longer current when it is
            // deleted recursively.
            Environment.CurrentDirectory = OldDir;
            Directory.Delete(Dir, true);
        }

        // Запускает Main программы qr_code и возвращает то, что она напечатала.
        private static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Main is static, so the target is null, and args is wrapped as the single string[]
            // parameter.
            Assembly.Load("qr_code").EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        /// <summary>
        /// An empty file and a missing -i still produce a QR code, holding the program's message
        /// instead of file text.
        /// </summary>
        [Theory]
        [InlineData("utf-8", "Привет, мир — €𝄞", "Привет, мир — €𝄞")]
        [InlineData("utf-8 BOM", "Привет, мир", "Привет, мир")]
        [InlineData("windows-1251", "Привет, мир", "Привет, мир")]
        [InlineData("windows-1251", "Hello, я", "Hello, я")]
        [InlineData("utf-8", "", "Файл пуст")]
        [InlineData(null, null, "Текст не задан")]
        public void EncodesFileTextIntoPng(string encoding, string text, string expected)
        {
            string[] args = { "-o", "pic.jpg" };
            if (encoding != null)
            {
                // UTF8Encoding(true) writes a byte-order mark and plain "utf-8" writes none.
                Encoding enc = encoding == "windows-1251" ? Encoding.GetEncoding(encoding) : new UTF8Encoding(encoding == "utf-8 BOM");
                File.WriteAllText("file.txt", text, enc);
                args = new[] { "-i", "file.txt", "-o", "pic.jpg" };
            }

            // Empty output means success, and a picture is expected at pic.png even though -o gave
            // pic.jpg.
            Assert.Equal("", Run(args));

            using (Bitmap picture = new Bitmap("pic.png"))
            {
                Assert.Equal(new Size(300, 300), picture.Size);
                Assert.Equal(expected, new BarcodeReader().Decode(picture).Text);
            }
        }

        [Fact]
        public void CopiesPictureToClipboard()
        {
            File.WriteAllText("file.txt", "Привет");
            // Clearing first means a later image on the clipboard can only come from this run.
            Clipboard.Clear();

            Assert.Equal("", Run("-i", "file.txt", "-c"));

            Assert.True(Clipboard.ContainsImage());
        }

        [Theory]
        [InlineData(new[] { "-h" }, "qr_code.exe -i \"D:\\test\\file.txt\" -o \"D:\\test\\Pic.png\" -c")]
        [InlineData(new string[0], "Parameters are incorrect.")]
        [InlineData(new[] { "-i", "file.txt" }, "The name of the picture is not specified.")]
        [InlineData(new[] { "-i", "missing.txt", "-o", "pic.png" }, "Check that the parameters are correct.")]
        public void PrintsHelpAndWrongUse(string[] args, string message)
        {
            // Contains checks only that the message appears somewhere in the printed text.
            Assert.Contains(message, Run(args));
        }
    }
}
