using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace FileChunk
{
    /// <summary>
    /// Reads data that a program stored in a PNG image as a chunk of its own type: the chunk's
    /// bytes are the UTF-8 JSON of the stored object.
    /// </summary>
    public static class FileChunkHelper
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Null when the file is no PNG, has no chunk of that type, or the chunk does not parse.
        /// </summary>
        public static T TryDeserializeChunkFromFile<T>(string path, string chunkType) where T : class
        {
            try
            {
                byte[] data = TryReadChunk(path, chunkType);
                return data == null ? null : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                return null;
            }
        }

        private static byte[] TryReadChunk(string path, string chunkType)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                byte[] signature = reader.ReadBytes(PngSignature.Length);
                if (signature.Length != PngSignature.Length || !CompareBytes(signature, PngSignature))
                {
                    return null;
                }
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    byte[] lengthBytes = reader.ReadBytes(4);
                    Array.Reverse(lengthBytes);
                    int length = BitConverter.ToInt32(lengthBytes, 0);
                    string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    if (length < 0 || reader.BaseStream.Position + length + 4 > reader.BaseStream.Length)
                    {
                        return null;
                    }
                    byte[] data = reader.ReadBytes(length);
                    reader.ReadBytes(4); // CRC
                    if (type == chunkType)
                    {
                        return data;
                    }
                }
                return null;
            }
        }

        private static bool CompareBytes(byte[] first, byte[] second)
        {
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
