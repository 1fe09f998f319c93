/*
 * Tests the helper classes without any server. They cover the MD5 digest as uppercase hex and as
 * raw bytes, reading files as base64 text and as raw bytes, and building paths on an object's
 * assembly folder. Each test instance gets a temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DMSHelper.Tests
{
    public class HelperTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("dmshelper-").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MD5HandlerGivesTheDigestAsUppercaseHexAndAsRawBytes()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Handler.GetMD5Hash("abc"));
            // Parsing the hex back to bytes ties the raw digest to the same value as the string
            // form.
            Assert.Equal(Convert.FromHexString("900150983CD24FB0D6963F7D28E17F72"), MD5Handler.GetRawMD5Hash("abc"));
        }

        [Fact]
        public void FileHelperDecodesBase64AndReadsRawFilesUnchanged()
        {
            var base64File = Path.Combine(folder, "base64.txt");
            File.WriteAllText(base64File, Convert.ToBase64String(Encoding.ASCII.GetBytes("license")));
            Assert.Equal(Encoding.ASCII.GetBytes("license"), FileHelper.LoadBytesFromBase64File(base64File));

            var rawFile = Path.Combine(folder, "raw.bin");
            // The bytes include zero, 255 and both line-end characters, which a text read could
            // alter, so an exact match shows that the read is raw.
            File.WriteAllBytes(rawFile, new byte[] { 0, 255, 10, 13 });
            Assert.Equal(new byte[] { 0, 255, 10, 13 }, FileHelper.LoadBytesFromBytesFile(rawFile));
            // Raw bytes that are not base64 text make the base64 loader throw.
            Assert.Throws<FormatException>(() => FileHelper.LoadBytesFromBase64File(rawFile));
        }

        [Fact]
        public void FolderHelperBuildsPathsOnTheFolderOfTheObjectsAssembly()
        {
            // A string's assembly lies in the shared framework, not in the tests' own folder.
            var assemblyFolder = Path.GetDirectoryName(typeof(string).Assembly.Location);
            var helper = new FolderHelper("reference");

            Assert.Equal(Path.Combine(assemblyFolder, "a.txt"), helper.LocalFileFullPath("a.txt"));
            Assert.Equal(Path.Combine(assemblyFolder, "x", "a.txt"), helper.LocalFileFullPath("x", "a.txt"));
            Assert.Equal(Path.Combine(assemblyFolder, "x", "y", "a.txt"), helper.LocalFileFullPath("x", "y", "a.txt"));
            // Path.Combine drops the earlier parts when a later one is rooted, so the absolute
            // temp folder replaces both the assembly folder and "x".
            Assert.Equal(Path.Combine(folder, "a.txt"), helper.LocalFileFullPath("x", folder, "a.txt"));
        }
    }
}
