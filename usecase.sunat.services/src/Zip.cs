namespace usecase.sunat.services
{
    using System.IO;
    using System.IO.Compression;

    public static class Zip
    {
        /// <summary>
        /// Writes a zip at zipPath holding each file under its own name.
        /// </summary>
        public static void Compress(string zipPath, string[] files)
        {
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
                }
            }
        }
    }
}
