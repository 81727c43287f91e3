/*
 * Tests cover the file store, the bulk-file helper, PDF generation and mail sending, all run
 * against the program's database and folders. Upload returns a token that Download resolves to a
 * file. MasiveFiles is driven as AddFile, then SaveFiles, ProcessFiles and CleanFiles, with
 * failures collected in _ErrProcessFiles. CreateFormatPDF returns a token whose text Db.PdfText
 * reads. EmailData writes its message where the test reads it back from MailFolder. Because tables
 * and folders are shared, rows and mails are picked out by a fresh Guid or address.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using domain.files;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace tests
{
    public class FilesTests
    {
        /// <summary>
        /// Folder where mail sent through EmailData is read back; each message is found by the
        /// unique address it was sent to.
        /// </summary>
        public static string MailFolder = Db.Repo("stubs/out/mail");

        [Fact]
        public void StoredFileIsReadBackTwiceThroughGetStream()
        {
            string folder = Db.Copy("ubl/20100066603-01-F001-95.xml");
            var stored = ServiceFiles.Upload(Path.Combine(folder, "20100066603-01-F001-95.xml"), "prueba", "tests", false);

            // The token from Upload is the only key needed to get the stored file back.
            var file = ServiceFiles.Download(stored.token);

            var expected = File.ReadAllBytes(Db.Data("ubl/20100066603-01-F001-95.xml"));
            // The stream is read twice, so GetStream must give a readable stream from its start on
            // every call, not one already consumed.
            foreach (var _ in new[] { 1, 2 })
                using (var stream = new MemoryStream())
                {
                    file.GetStream().CopyTo(stream);
                    Assert.Equal(expected, stream.ToArray());
                }
            string temporal = file.SaveTemporal();
            Assert.Equal("20100066603-01-F001-95.xml", Path.GetFileName(temporal));
            // Two SaveTemporal calls keep the original file name but land in different folders, so
            // their copies cannot overwrite each other.
            Assert.NotEqual(Path.GetDirectoryName(temporal), Path.GetDirectoryName(file.SaveTemporal()));
            // Assert.Throws requires exactly Exception, so an unknown token must raise that type
            // and not a subclass.
            Assert.Throws<Exception>(() => ServiceFiles.Download(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void MasiveFilesStoreUnderTheGivenTokensAndListFailures()
        {
            // Both files share one token, so both rows are stored under the same C_ARCHIVO.
            string token = Guid.NewGuid().ToString();
            var files = new MasiveFiles();
            files.AddFile(Encoding.UTF8.GetBytes("<xml/>"), "a.xml", token);
            files.AddFile(Encoding.UTF8.GetBytes("%PDF"), "a.pdf", token);

            // The rows are checked only after CleanFiles, so cleaning must not remove what
            // SaveFiles and ProcessFiles stored.
            Assert.True(files.SaveFiles());
            Assert.True(files.ProcessFiles());
            files.CleanFiles();
            // ORDER BY ID shows the rows are stored in the order AddFile was called.
            Assert.Equal("a.xml a.pdf", string.Join(" ", Db.Rows($"SELECT NOMBRE FROM W_ARCHIVO WHERE C_ARCHIVO = '{token}' ORDER BY ID").Select(x => x["NOMBRE"])));

            var broken = new MasiveFiles();
            // Null content makes SaveFiles return false and record exactly one entry in
            // _ErrProcessFiles, rather than throwing.
            broken.AddFile(null, "vacio.xml", token);
            Assert.False(broken.SaveFiles());
            Assert.Single(broken._ErrProcessFiles);
            broken.CleanFiles();
        }

        [Fact]
        public void PdfHoldsTheHeaderValuesAndEachDetailLine()
        {
            // The header keys are the placeholder names the template fills with these values.
            var cabecera = new Dictionary<string, object>() { ["razon_social_emisor"] = "COMERCIAL ANDINA S.A.C.", ["nro_doc_emisor"] = "20100066603", ["nombre_documento_comprobante"] = "FACTURA ELECTRÓNICA", ["nro_documento_comprobante"] = "F001-900", ["total_venta_comprobante_pdf"] = "1,770.00" };
            var detalle = new List<Dictionary<string, object>>() {
                new Dictionary<string, object>() { ["detalle_orden"] = 1, ["descripcion"] = "Consultoría contable", ["valor_venta_pdf"] = "1,000.00" },
                new Dictionary<string, object>() { ["detalle_orden"] = 2, ["descripcion"] = "Licencia anual", ["valor_venta_pdf"] = "500.00" } };

            var format = ServiceFormats.CreateFormatPDF("formato_estandar_comprobante_fte", "F001-900.pdf", "prueba", "tests", new Dictionary<string, object>() { ["cabecera"] = cabecera, ["detalle"] = detalle }, "A4");

            string text = Db.PdfText(format.token);
            Assert.Contains("RUC 20100066603", text);
            Assert.Contains("FACTURA ELECTRÓNICA F001-900", text);
            // The detail lines carry no cod_producto key, and the expected text keeps
            // {cod_producto} literally, so an unmatched placeholder is printed as written.
            Assert.Contains("1  {cod_producto}  Consultoría contable", text);
            Assert.Contains("2  {cod_producto}  Licencia anual", text);
            Assert.Contains("Importe total: 1,770.00", text);
        }

        [Fact]
        public void MailReachesTheSmtpStandInWithItsAttachmentsAndAnUnknownFormatIsReported()
        {
            string folder = Db.Copy("ubl/20100066603-01-F001-95.xml", "ubl/R-20100066603-01-F001-95.xml");
            var tokens = Directory.GetFiles(folder).Select(x => ServiceFiles.Upload(x, "prueba", "tests", false).token);
            string email = $"prueba-{Guid.NewGuid():N}@correo.example";
            var sql = new DataSQL(new DataConfig.Server());
            // The request differs only by format code, so the two EmailData calls below compare a
            // known format with an unknown one.
            Func<string, DBRequest> request = format => new DBRequest()
            {
                items = new List<DBRequest.ItemDBRequest>() {
                    new DBRequest.ItemDBRequest() { name = "codigo_formato", value = format },
                    new DBRequest.ItemDBRequest() { name = "email", value = email },
                    new DBRequest.ItemDBRequest() { name = "cc", value = "" },
                    new DBRequest.ItemDBRequest() { name = "attachment", value = ";" + string.Join(";", tokens) },
                    new DBRequest.ItemDBRequest() { name = "script", value = "gbl_obtener_cabecera_comprobante_fte" },
                    new DBRequest.ItemDBRequest() { name = "comprobante", value = 2 },
                    new DBRequest.ItemDBRequest() { name = "emisor", value = 1 } }
            };

            // A known format gives an empty Errors list; an unknown one is reported in Errors as
            // text instead of being thrown.
            Assert.Empty(sql.EmailData(request("correo_estandar_envio_comprobante_fte"), sql.ConfigServer._transactRules, sql.ConfigServer._transactField).Errors);
            Assert.Contains("No existe el formato [no_existe].", sql.EmailData(request("no_existe"), sql.ConfigServer._transactRules, sql.ConfigServer._transactField).Errors);

            // Single fails when no message or more than one holds the address, which is why each
            // run uses a new Guid address.
            string mail = Directory.GetFiles(MailFolder).Select(File.ReadAllText).Single(x => x.Contains(email));
            Assert.Contains("B001-45", mail);
            // Each attachment appears in the message under its own file name.
            Assert.Contains("filename=20100066603-01-F001-95.xml", mail);
            Assert.Contains("filename=R-20100066603-01-F001-95.xml", mail);
        }
    }
}
