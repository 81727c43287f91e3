/*
 * Checks that DocumentAccount turns a process's uploaded files into DOCUMENTO rows with their
 * files, and that it records refused files in the process row. The helpers query one document type
 * for the fixture user and flatten the result into one string: column values joined by spaces,
 * rows by "|". Each test first deletes that type's documents, so reruns start alike; tests that
 * share type 063 or 090 rely on this.
 */
using domain.files;
using System.IO;
using System.IO.Compression;
using System.Linq;
using usecase.archivos.v1;
using Xunit;

namespace tests
{
    public class ArchivosTests
    {
        /// <summary>
        /// The detail rows go first, matched through DOCUMENTO with PostgreSQL's DELETE ... USING,
        /// because once the parent rows are gone the join can no longer find them.
        /// </summary>
        private static void Clean(string tipoDocumento)
        {
            Db.Run($"DELETE FROM DOCUMENTO_DETALLE dd USING DOCUMENTO d WHERE dd.C_EMPRESA = d.C_EMPRESA AND dd.C_DOCUMENTO = d.C_DOCUMENTO AND d.C_USUARIO = 'jperez' AND d.C_TIPO_DOCUMENTO = '{tipoDocumento}';"
                + $"DELETE FROM DOCUMENTO WHERE C_USUARIO = 'jperez' AND C_TIPO_DOCUMENTO = '{tipoDocumento}'");
        }

        /// <summary>
        /// Ordering by DOC_NUMERO makes the string stable, for example "B001-12" before "F001-95".
        /// The columns text is placed into the SELECT as given.
        /// </summary>
        private static string Documents(string tipoDocumento, string columns)
        {
            return string.Join("|", Db.Rows($"SELECT {columns} FROM DOCUMENTO WHERE C_USUARIO = 'jperez' AND C_TIPO_DOCUMENTO = '{tipoDocumento}' ORDER BY DOC_NUMERO").Select(x => string.Join(" ", x.Values)));
        }

        /// <summary>
        /// Rows are ordered by document number and then item, so one document's files appear in the
        /// order they were attached.
        /// </summary>
        private static string Files(string tipoDocumento)
        {
            return string.Join("|", Db.Rows($"SELECT d.DOC_NUMERO, w.NOMBRE FROM DOCUMENTO d JOIN DOCUMENTO_DETALLE dd ON dd.C_EMPRESA = d.C_EMPRESA AND dd.C_DOCUMENTO = d.C_DOCUMENTO JOIN W_ARCHIVO w ON w.C_ARCHIVO = dd.C_ARCHIVO WHERE d.C_USUARIO = 'jperez' AND d.C_TIPO_DOCUMENTO = '{tipoDocumento}' ORDER BY d.DOC_NUMERO, dd.C_ITEM").Select(x => string.Join(" ", x.Values)));
        }

        /// <summary>
        /// Only the first row for company '01' and this type is read; indexing [0] throws if no
        /// process row exists.
        /// </summary>
        private static string Process(string tipo)
        {
            return string.Join(" ", Db.Rows($"SELECT IND_ESTADO, ERRORES_PROCESO, DETALLE_PROCESO FROM DOCUMENTO_PROCESO WHERE C_EMPRESA = '01' AND C_TIPO = '{tipo}'")[0].Values);
        }

        [Fact]
        public void VentasRegistersEachOwnXmlWithItsPdfAndCdrAndRefusesAnotherClients()
        {
            Clean("047");

            DocumentAccount.ProcesarDocumento("01", "VENT", "0001");

            // Empty columns still take their place in the join: the boleta has no PDF or CDR, so
            // "X" is followed by two spaces.
            Assert.Equal("B001-12 45678912 59.00 X  |F001-95 20512345678 354.00 X X X", Documents("047", "DOC_NUMERO, DOC_RUC, DOC_MONTO, DOC_XML, DOC_PDF, DOC_CDR"));
            Assert.Equal("B001-12 20100066603-03-B001-12.xml|F001-95 20100066603-01-F001-95.xml|F001-95 20100066603-01-F001-95.pdf|F001-95 R-20100066603-01-F001-95.xml", Files("047"));
            // Finds any C_ARCHIVO stored in more than one W_ARCHIVO row; 0 means each file was
            // registered once.
            Assert.Equal(0L, Db.Value("SELECT count(*) FROM (SELECT C_ARCHIVO FROM W_ARCHIVO GROUP BY C_ARCHIVO HAVING count(*) > 1) x"));
            // The joined value is state, errors and detail. "* {}" means finished with an empty
            // error object, so the refused client's XML shows up in the detail column instead.
            Assert.StartsWith("* {}", Process("VENT"));
            Assert.Contains("El xml de ventas no pertenece al cliente [COMERCIAL ANDINA S.A.C.].", Process("VENT"));
        }

        [Fact]
        public void ComprasFindsThePdfByItsText()
        {
            Clean("048");

            DocumentAccount.ProcesarDocumento("01", "COMP", "0001");

            Assert.Equal("F001-150 20498765432 X X X", Documents("048", "DOC_NUMERO, DOC_RUC, DOC_XML, DOC_PDF, DOC_CDR"));
            // The PDF's name carries no receipt number, so its link to F001-150 cannot come from
            // the name.
            Assert.Contains("F001-150 factura_proveedor.pdf", Files("048"));
        }

        [Fact]
        public void PleRegistersTheBookWithItsFilesAndRefusesAnotherPeriod()
        {
            Clean("063");

            DocumentAccount.ProcesarDocumento("01", "PLE", "0001");

            Assert.Equal("LE20100066603202612001401000011111.txt X X X Registro de Ventas e ingresos", Documents("063", "DOC_NUMERO, DOC_TXT, DOC_XPLE, DOC_PDF, COMENTARIO"));
            Assert.Equal(3, Files("063").Split('|').Length);
            // ERRORES_PROCESO is a JSON object mapping a prefixed file name to its list of
            // messages.
            Assert.Contains("{\"2_LE20100066603202611001401000011111.txt\":[\"El xml de ventas no pertenece al periodo [2026-12].\"]}", Process("PLE"));
        }

        [Fact]
        public void PleSkipsTextsAndPdfsWhoseNamesAreShorterThanABooks()
        {
            Clean("063");
            // The folder holds the book plus a text file and a PDF with short names. The whole
            // folder is zipped, uploaded and registered below as process 0002.
            string folder = Db.Copy("ple/LE20100066603202612001401000011111.txt");
            File.WriteAllText(Path.Combine(folder, "leeme.txt"), "Libros de diciembre");
            File.WriteAllText(Path.Combine(folder, "resumen.pdf"), "%PDF-1.4");
            string zip = Path.Combine(Db.Copy(), "ple_otros.zip");
            ZipFile.CreateFromDirectory(folder, zip);
            string archivo = ServiceFiles.Upload(zip, "PLE", "tests", false).token;
            // Deleting first clears a row left by an earlier run whose assertions failed before
            // the cleanup at the end.
            Db.Run("DELETE FROM DOCUMENTO_PROCESO WHERE C_PROCESO = '0002'; INSERT INTO DOCUMENTO_PROCESO (C_EMPRESA, C_TIPO, C_PROCESO, PERIODO, C_ARCHIVO_PROCESO, NO_EXTRACT_ZIP, C_USUARIO_REGISTRO, COMENTARIO, IND_AUDITORIAT, IND_ESTADO, FEC_REGISTRO)"
                + $" VALUES ('01', 'PLE', '0002', '2026-12', '{archivo}', '', 'jperez', 'PLE con otros archivos', 'S', '*', now())");

            DocumentAccount.ProcesarDocumento("01", "PLE", "0002");

            // Only the book becomes a document, and the short-named files add no entry to the
            // errors.
            Assert.Equal("LE20100066603202612001401000011111.txt X", Documents("063", "DOC_NUMERO, DOC_TXT"));
            Assert.Equal("* {}", string.Join(" ", Db.Rows("SELECT IND_ESTADO, ERRORES_PROCESO FROM DOCUMENTO_PROCESO WHERE C_PROCESO = '0002'")[0].Values));
            // This cleanup is not in a finally block, so a failed assertion leaves the row; the
            // delete at the start of the next run removes it.
            Db.Run("DELETE FROM DOCUMENTO_PROCESO WHERE C_PROCESO = '0002'");
        }

        [Fact]
        public void OtrosRegistersOneDocumentWithEachFile()
        {
            Clean("090");

            DocumentAccount.ProcesarDocumento("01", "OTRO", "0001");

            Assert.Equal("X 20100066603", Documents("090", "DOC_OTRO, DOC_RUC"));
            // Each file is its own document with an empty DOC_NUMERO, hence the leading space
            // before each name.
            Assert.Equal(" acta_directorio.txt| contrato_alquiler.txt", Files("090"));
        }

        [Fact]
        public void JobProcessesThePendingProcesses()
        {
            Clean("090");
            // Only OTRO processes are made pending ('P') and every other one is finished ('*'), so
            // the job should pick up exactly one.
            Db.Run("UPDATE DOCUMENTO_PROCESO SET IND_ESTADO = CASE WHEN C_TIPO = 'OTRO' THEN 'P' ELSE '*' END");

            Assert.Equal(1, DocumentAccount.ProcesarPendientes());

            Assert.StartsWith("*", Process("OTRO"));
            Assert.Equal("X 20100066603", Documents("090", "DOC_OTRO, DOC_RUC"));
        }

        [Fact]
        public void SearchCodePleGivesTheBooksCode()
        {
            Assert.Equal("063 Registro de Ventas e ingresos", string.Join(" ", DocumentAccount.search_code_ple("140100").Values));
            Assert.Equal("064 Registro de Compras", string.Join(" ", DocumentAccount.search_code_ple("080100").Values));
            Assert.Equal("062 Constancia de libros electrónicos", string.Join(" ", DocumentAccount.search_code_ple("060000").Values));
            // An unknown code yields two empty values, which join as a single space.
            Assert.Equal(" ", string.Join(" ", DocumentAccount.search_code_ple("999999").Values));
        }

        [Fact]
        public void GetFilesUnpacksNestedZips()
        {
            string folder = Db.Copy("005/ventas_202612.zip");

            var files = DocumentAccount.get_files(folder);

            // The expected names are sorted and compared with a sorted result, so the order
            // get_files returns does not matter.
            Assert.Equal(new[] { "20100066603-01-F001-95.pdf", "20100066603-01-F001-95.xml", "20100066603-03-B001-12.xml", "20498765432-01-F001-150.xml", "R-20100066603-01-F001-95.xml" }, files.Select(Path.GetFileName).OrderBy(x => x));
            // After get_files the zip copied into the folder no longer exists, leaving only its
            // extracted files.
            Assert.False(File.Exists(Path.Combine(folder, "ventas_202612.zip")));
        }
    }
}
