/*
 * Text lines are built from a FORMATO row read on the default connection and laid out top-down in
 * 9-point text with the font at FontPath. The built PDF is stored in W_ARCHIVO on SRVSQL_FILE as a
 * permanent file under a new GUID token, which is returned.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace domain.files
{
    public static class ServiceFormats
    {
        private const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        /// <summary>
        /// Prints the FORMATO row named code: its CUERPO with {column} placeholders filled from
        /// data["cabecera"], one DETALLE line a row of data["detalle"], then its PIE, onto pages
        /// of the size given, and stores the PDF as fileName.
        /// </summary>
        public static FormatResult CreateFormatPDF(string code, string fileName, string description, string origin, Dictionary<string, object> data, string pageSize)
        {
            var response = new DataSQL(new DataConfig.Server()).RunQuery("SELECT ASUNTO, CUERPO, DETALLE, PIE FROM FORMATO WHERE CODIGO = @CODIGO",
                new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest() { name = "CODIGO", value = code } });
            // A failed query also yields no rows, so its errors go into the exception's message.
            if (response.result.rowsCount == 0)
                throw new Exception($"No existe el formato [{code}]. {string.Join(" ", response.Errors)}");
            var format = response.result.rows[0];
            // cabecera must hold an IDictionary and detalle an enumerable of them, or the casts
            // throw.
            var header = data.ContainsKey("cabecera") ? (IDictionary)data["cabecera"] : new Dictionary<string, object>();

            var lines = new List<string>();
            lines.AddRange(Fill(format["CUERPO"], header));
            if (data.ContainsKey("detalle"))
                foreach (IDictionary row in (IEnumerable)data["detalle"])
                    lines.AddRange(Fill(format["DETALLE"], row));
            lines.AddRange(Fill(format["PIE"], header));

            var builder = new PdfDocumentBuilder();
            var font = builder.AddTrueTypeFont(File.ReadAllBytes(FontPath));
            // pageSize must name a PageSize member exactly, as "A4"; any other text makes
            // Enum.Parse throw.
            var size = (PageSize)Enum.Parse(typeof(PageSize), pageSize);
            PdfPageBuilder page = null;
            double y = 0;
            foreach (var line in lines)
            {
                // Lines step 13 down from 50 below the top, and a new page starts once y falls
                // under 40. On an 842-high A4 page, y runs 792, 779, … 51, so 58 lines fit.
                if (page == null || y < 40)
                {
                    page = builder.AddPage(size);
                    y = page.PageSize.Height - 50;
                }
                // Empty lines draw nothing but still take their step, which leaves a blank line.
                if (line.Length != 0) page.AddText(line, 9, new PdfPoint(40, y), font);
                y -= 13;
            }
            // With no lines at all, one blank page is still added before Build.
            if (page == null) builder.AddPage(size);

            var file = new FileResult() { token = Guid.NewGuid().ToString(), name = fileName, content = builder.Build() };
            var saved = new DataSQL(new DataConfig.Server("SRVSQL_FILE")).InsertData(ServiceFiles.Request(file, "W_ARCHIVO", description, origin, true));
            if (saved.Errors.Count != 0)
                throw new Exception(saved.Errors[0]);
            return new FormatResult() { token = file.token };
        }

        private static IEnumerable<string> Fill(object template, IDictionary values)
        {
            // A null or empty section gives no lines, so DETALLE or PIE may be left blank.
            if (template == null || template == DBNull.Value || template.ToString().Length == 0) return Enumerable.Empty<string>();
            // Only {word} placeholders whose key is in values are replaced: "Total {monto}" with
            // monto 150 gives "Total 150", and an unknown {x} stays as written.
            string text = Regex.Replace(template.ToString(), @"\{(\w+)\}", m => values.Contains(m.Groups[1].Value) ? Convert.ToString(values[m.Groups[1].Value]) : m.Value);
            return text.Replace("\r", "").Replace("\t", "    ").Split('\n');
        }
    }
}
