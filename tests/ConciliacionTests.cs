/*
 * Tests ProcesarConciliacion.ProcesarFormatoConciliacion, which reads an uploaded statement
 * workbook using the layout stored for its bank code. It registers the movements in
 * caja.BANCO_CONCILIACION under the file token. Each test uploads a workbook through ServiceFiles,
 * either from test data or built by Statement, then calls the use case and compares the registered
 * rows as flattened by Registered. The method returns "OK" on success, an empty string when
 * nothing was read, and the error message otherwise. Rows staged in
 * caja.BANCO_CONCILIACION_PROCESO for the file are expected to be gone afterwards.
 */
using ClosedXML.Excel;
using domain.files;
using System.IO;
using usecase.conciliacion.v1;
using Xunit;

namespace tests
{
    public class ConciliacionTests
    {
        private static string Registered(string archivo)
        {
            // Flattens the file's registered rows into "a;b;...|..." in ITEM order. Nulls become
            // empty fields, which is why a missing charge or payment shows as ";;".
            return string.Join("|", Db.Rows($"SELECT ITEM, FECHA_OPERACION, FECHA_PROCESO, REFERENCIA, CARGO, ABONO, OPERACION FROM caja.BANCO_CONCILIACION WHERE C_ARCHIVO = '{archivo}' ORDER BY ITEM")
                .ConvertAll(x => string.Join(";", x.Values)));
        }

        /// <summary>
        /// Stores a statement whose rows start at row fila, a cell per value.
        /// </summary>
        private static string Statement(int fila, params string[][] rows)
        {
            // Db.Copy with no files just makes a fresh empty folder, so each call writes its
            // workbook somewhere new.
            string path = Path.Combine(Db.Copy(), "extracto.xlsx");
            using (var book = new XLWorkbook())
            {
                var sheet = book.AddWorksheet("Hoja1");
                // Row i goes to sheet row fila + i, and value j to column j + 1, because ClosedXML
                // counts cells from 1.
                for (int i = 0; i < rows.Length; i++)
                    for (int j = 0; j < rows[i].Length; j++)
                        sheet.Cell(fila + i, j + 1).Value = rows[i][j];
                book.SaveAs(path);
            }
            // Only the upload token is returned; both the use case and Registered find the file by
            // it.
            return ServiceFiles.Upload(path, "extracto", "tests", false).token;
        }

        [Fact]
        public void BcpStatementIsRegisteredUntilTheFirstBlankRow()
        {
            string archivo = ServiceFiles.Upload(Db.Data("002/bcp_enero.xlsx"), "estado de cuenta", "tests", false).token;

            // After the company and period come the bank code and account; "002" picks the layout
            // this workbook follows.
            Assert.Equal("OK", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", archivo));

            // Three movements are expected, so reading stops at the first blank row. Amounts come
            // back with two decimals, and whichever of charge or payment is unused stays empty.
            Assert.Equal("1;05/01/2026 00:00:00;05/01/2026 00:00:00;DEP EFECTIVO AG. CENTRAL;;1500.50;123"
                + "|2;08/01/2026 00:00:00;09/01/2026 00:00:00;PAGO PROVEEDOR SUR;590.00;;124"
                + "|3;20/01/2026 00:00:00;20/01/2026 00:00:00;COMISION MANTENIMIENTO;12.00;;125", Registered(archivo));
            // Once the file is registered, nothing is left staged.
            Assert.Equal(0L, Db.Value("SELECT count(*) FROM caja.BANCO_CONCILIACION_PROCESO"));
        }

        [Fact]
        public void BbvaStatementIsReadByItsOwnLayout()
        {
            string archivo = ServiceFiles.Upload(Db.Data("002/bbva_enero.xlsx"), "extracto", "tests", false).token;

            Assert.Equal("OK", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "011", "0011-0130-0100012345", archivo));

            // This layout fills no process date, which is why the third field of each row is
            // empty.
            Assert.Equal("1;12/01/2026 00:00:00;;TRANSF. DISTRIBUIDORA LIMA;;236.00;778001|2;25/01/2026 00:00:00;;PAGO PLANILLA;3200.00;;778002", Registered(archivo));
        }

        [Fact]
        public void StatementWithoutRowsRegistersNothingAndAnUnknownBankGivesTheError()
        {
            string archivo = ServiceFiles.Upload(Db.Data("002/bcp_sin_movimientos.xlsx"), "estado de cuenta", "tests", false).token;

            // A workbook without movements gives an empty result instead of "OK" and registers
            // nothing.
            Assert.Equal("", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", archivo));
            Assert.Equal("", Registered(archivo));
            // An unknown bank code has no layout, and the message LINQ raises for an empty
            // sequence is returned as the result.
            Assert.Equal("Sequence contains no elements", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "999", "193-1234567-0-12", archivo));
        }

        [Fact]
        public void StatementLeavesTheRowsStagedForAnotherFile()
        {
            // A row staged under another token must survive, showing that staging cleanup is
            // limited to the processed file.
            Db.Run("INSERT INTO caja.BANCO_CONCILIACION_PROCESO (C_ARCHIVO, ID, REFERENCIA) VALUES ('otro-archivo', 1, 'DE OTRA CONCILIACION')");
            string archivo = ServiceFiles.Upload(Db.Data("002/bcp_enero.xlsx"), "estado de cuenta", "tests", false).token;

            Assert.Equal("OK", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", archivo));

            Assert.Equal(3, Registered(archivo).Split('|').Length);
            Assert.Equal("DE OTRA CONCILIACION", Db.Value("SELECT REFERENCIA FROM caja.BANCO_CONCILIACION_PROCESO WHERE C_ARCHIVO = 'otro-archivo'"));
            // Removes the extra row so that later tests counting the staging table start from
            // zero.
            Db.Run("DELETE FROM caja.BANCO_CONCILIACION_PROCESO");
        }

        [Fact]
        public void StatementIsReadToItsLastRowWhenNoFieldSitsInColumnOne()
        {
            // Bank 099 gets a header and a layout mapping reference, charge, payment and operation
            // to columns 2 to 5, with no date fields. ON CONFLICT DO NOTHING lets the inserts
            // repeat across runs.
            Db.Run("INSERT INTO caja.BANCO_ESTRUCTURA_CABECERA VALUES ('099', 'BANCO SIN FECHAS', 2) ON CONFLICT DO NOTHING;"
                + "INSERT INTO caja.BANCO_ESTRUCTURA_DETALLE VALUES ('099', 'REFERENCIA', 2), ('099', 'CARGO', 3), ('099', 'ABONO', 4), ('099', 'OPERACION', 5) ON CONFLICT DO NOTHING");
            // Column one is blank in every row, so no field read there can mark the end. Row 1
            // holds titles and the next two rows are movements.
            string archivo = Statement(1, new[] { "", "DESCRIPCION", "CARGO", "ABONO", "OPERACION" }, new[] { "", "REF A", "10.5", "", "1" }, new[] { "", "REF B", "", "20", "2" });

            Assert.Equal("OK", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "099", "099-1", archivo));

            // Charge 10.5 is stored as 10.50 and payment 20 as 20.00. Both date fields stay empty
            // because the layout has none.
            Assert.Equal("1;;;REF A;10.50;;1|2;;;REF B;;20.00;2", Registered(archivo));
        }

        [Fact]
        public void StatementThatCannotBeSavedOrRegisteredGivesTheError()
        {
            // Both workbooks are read with code 002 from row 6. The first has a sixty-character
            // operation; the second has a day its month lacks.
            string tooLong = Statement(6, new[] { "05/01/2026", "05/01/2026", "DEPOSITO", "", "10", new string('X', 60) });
            string badDate = Statement(6, new[] { "31/02/2026", "31/02/2026", "DEPOSITO", "", "10", "1" });

            // The database error text is passed back as the result, so only a fragment of it is
            // checked.
            Assert.Contains("value too long", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", tooLong));
            Assert.Contains("out of range", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", badDate));
            // A failed date leaves no row registered for that file and nothing staged.
            Assert.Equal("", Registered(badDate));
            Assert.Equal(0L, Db.Value("SELECT count(*) FROM caja.BANCO_CONCILIACION_PROCESO"));
        }
    }
}
