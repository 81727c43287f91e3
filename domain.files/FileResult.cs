using System;
using System.IO;

namespace domain.files
{
    /// <summary>
    /// A stored file: its token in W_ARCHIVO, its name and its bytes.
    /// </summary>
    public class FileResult
    {
        public string token { get; set; } = "";
        public string name { get; set; } = "";
        public byte[] content { get; set; } = new byte[0];

        /// <summary>
        /// Writes the file under its own name into a folder of its own under Temporal, so that a
        /// caller may delete the whole folder afterwards, and returns its path.
        /// </summary>
        public string SaveTemporal()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A fresh stream over the bytes on each call.
        /// </summary>
        public Stream GetStream()
        {
            return new MemoryStream(content, false);
        }
    }
}
