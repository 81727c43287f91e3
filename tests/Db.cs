/*
 * Shared test helpers. Rows, Value and Run send SQL through a fresh DataSQL on the default server
 * and raise the first reported error as an exception, so a test fails at the statement that went
 * wrong. The path helpers locate the repository and the copied test data, PdfText extracts stored
 * PDF text, and Copy gives each caller its own temporary folder. Parallel test runs are switched
 * off for the assembly because every test works on the same database.
 */
using data.sql.v1.Core;
using domain.files;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Reads and resets the test database that stubs/start.sh loads.
    /// </summary>
    public static class Db
    {
        public static List<Dictionary<string, object>> Rows(string sql)
        {
            var response = new DataSQL(new DataConfig.Server()).RunQuery(sql);
            // Only the first error is raised; any others are dropped.
            if (response.Errors.Count != 0) throw new Exception(response.Errors[0]);
            return response.result.rows;
        }

        public static object Value(string sql)
        {
            // First row, first column; First() throws if the query returns no rows.
            return Rows(sql).First().Values.First();
        }

        public static void Run(string sql)
        {
            var response = new DataSQL(new DataConfig.Server()).RunCommand(sql);
            if (response.Errors.Count != 0) throw new Exception(response.Errors[0]);
        }

        public static string Repo(string path)
        {
            // Climbs four directories from the test output folder and resolves the given path from
            // there.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", path));
        }

        public static string Data(string path)
        {
            // Test data is read from a data folder beside the test binaries.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", path);
        }

        /// <summary>
        /// The text of the first page of a stored PDF, read as 005 reads it.
        /// </summary>
        public static string PdfText(string token)
        {
            // The stored file is saved to a temporary path, which PdfReader opens; only page 1 is
            // extracted.
            var reader = new PdfReader(ServiceFiles.Download(token).SaveTemporal());
            string text = PdfTextExtractor.GetTextFromPage(reader, 1, new SimpleTextExtractionStrategy());
            reader.Close();
            return text;
        }

        /// <summary>
        /// A fresh folder with copies of the given test data files.
        /// </summary>
        public static string Copy(params string[] files)
        {
            // The GUID keeps folders from separate calls apart. With no files given, the folder
            // stays empty.
            string folder = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            foreach (var file in files) File.Copy(Data(file), Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }
    }
}
