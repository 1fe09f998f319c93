/*
 * Loads a file as a byte array, either as its raw bytes or by Base64-decoding its whole text. File
 * and format errors reach the caller.
 */
using System;
using System.IO;

namespace DMSHelper
{
    public static class FileHelper
    {
        public static byte[] LoadBytesFromBase64File(string fileName)
        {
            var base64FileContent = File.ReadAllText(fileName);
            return Convert.FromBase64String(base64FileContent);
        }

        public static byte[] LoadBytesFromBytesFile(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }
    }
}
