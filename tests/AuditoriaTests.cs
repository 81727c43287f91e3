/*
 * Checks that ValidaComprobante stores validation codes and state texts on documents and ledger
 * lines, moves checklists forward, reads XML lines and books, and finds pending work. Anio and Mes
 * come from the clock, so the fixture rows must sit in the current period. Most assertions compare
 * six validation columns joined by "|" as code and text pairs for the receipt, the taxpayer and
 * the address. Reset clears validation dates, codes and checklist progress so that later calls
 * validate again; one test also needs network access to a token endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using domain.files;
using usecase.auditoriat.v1;
using Xunit;

namespace tests
{
    public class AuditoriaTests
    {
        /// <summary>
        /// Both values are read once when the class loads; Mes has no leading zero, so March is "3"
        /// and is passed as both first and last month.
        /// </summary>
        private static readonly string Anio = DateTime.Now.Year.ToString();
        private static readonly string Mes = DateTime.Now.Month.ToString();

        /// <summary>
        /// Reads the first matching row, for example "1|Comprobante aceptado|00|ACTIVO|12|NO
        /// HABIDO". The table and where texts are inserted as given.
        /// </summary>
        private static string Validation(string table, string where)
        {
            return string.Join("|", Db.Rows($"SELECT VALIDACION_COMPROBANTE_CODIGO, VALIDACION_COMPROBANTE_ESTADO, VALIDACION_CONTRIBUYENTE_CODIGO, VALIDACION_CONTRIBUYENTE_ESTADO, VALIDACION_DOMICILIARIA_CODIGO, VALIDACION_DOMICILIARIA_ESTADO FROM {table} WHERE {where}")[0].Values);
        }

        private static void Reset()
        {
            // A NULL FECHA_VALIDACION_SUNAT makes a document pending again, the same condition the
            // job test counts at the end.
            Db.Run("UPDATE DOCUMENTO SET FECHA_VALIDACION_SUNAT = NULL, VALIDACION_COMPROBANTE_CODIGO = NULL; UPDATE auditoria.CHECKLIST SET IND_ESTADO = 'P', TOTAL = 0, AVANCE = 0");
        }

        [Fact]
        public void ValidarPeriodoStoresTheServicesStatesAsTextsAndAdvancesTheChecklist()
        {
            Reset();

            ValidaComprobante.ValidarPeriodo("01", "048", Anio, Mes, Mes, "CHK-PERIODO");

            Assert.Equal("1|Comprobante aceptado|00|ACTIVO|12|NO HABIDO", Validation("DOCUMENTO", "C_EMPRESA = '01' AND C_DOCUMENTO = '0000000101'"));
            Assert.Equal("2|Comunicado en una baja|00|ACTIVO|12|NO HABIDO", Validation("DOCUMENTO", "C_EMPRESA = '01' AND C_DOCUMENTO = '0000000102'"));
            Assert.Equal("1|Comprobante aceptado|02|BAJA PROV. POR OFICIO|00|HABIDO", Validation("DOCUMENTO", "C_EMPRESA = '01' AND C_DOCUMENTO = '0000000103'"));
            // The service doesn't hold this receipt and answers no states: the stored texts give the codes.
            Assert.Equal("0|Comprobante no informado|11|BAJA DE OFICIO|20|NO HALLADO", Validation("DOCUMENTO", "C_EMPRESA = '01' AND C_DOCUMENTO = '0000000104'"));
            // State "A" with AVANCE equal to TOTAL means every counted item was processed; TOTAL
            // is at least 4 because of the four documents checked above.
            var checklist = Db.Rows("SELECT IND_ESTADO, TOTAL, AVANCE FROM auditoria.CHECKLIST WHERE C_CHECKLIST = 'CHK-PERIODO'")[0];
            Assert.Equal("A", checklist["IND_ESTADO"]);
            Assert.True((int)checklist["TOTAL"] >= 4);
            Assert.Equal(checklist["TOTAL"], checklist["AVANCE"]);
        }

        [Fact]
        public void ValidarPeriodoPorIdUpdatesTheLedgerLineOfADetail()
        {
            // Clearing every line makes the second assertion show that only detail 00001 was
            // touched.
            Db.Run("UPDATE DOCUMENTO_PLE_DETALLE SET VALIDACION_COMPROBANTE_CODIGO = NULL");

            ValidaComprobante.ValidarPeriodoPorId("01", "0000000106", "063", "00001");

            Assert.Equal("1|Comprobante aceptado|00|ACTIVO|00|HABIDO", Validation("DOCUMENTO_PLE_DETALLE", "C_DOCUMENTO = '0000000106' AND C_DETALLE = '00001'"));
            // The untouched line still holds NULL, which reads back as DBNull.Value.
            Assert.Equal(DBNull.Value, Db.Value("SELECT VALIDACION_COMPROBANTE_CODIGO FROM DOCUMENTO_PLE_DETALLE WHERE C_DOCUMENTO = '0000000106' AND C_DETALLE = '00002'"));
        }

        [Fact]
        public void ValidarComprobanteWithSearchPadronTakesThePadronsStates()
        {
            string token;
            // Gets an OAuth2 client-credentials token with a form-encoded POST and reads
            // access_token from the JSON answer. An HTTP error throws WebException and fails the
            // test before validation.
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string answer = client.UploadString("https://api-seguridad.sunat.gob.pe/v1/clientesextranet/7a0d9c1e-3b52-4f7e-9d61-2c4b8e5f1a30/oauth2/token/",
                    "grant_type=client_credentials&client_id=7a0d9c1e-3b52-4f7e-9d61-2c4b8e5f1a30&client_secret=Xq4-secreto-de-prueba");
                token = Newtonsoft.Json.Linq.JObject.Parse(answer)["access_token"].ToString();
            }

            // Same receipt as 0000000104 above, but with searchPadron the taxpayer and address
            // states change from 11 and 20 to 02 and 00, while the receipt code stays 0.
            ValidaComprobante.ValidarComprobante("0000000104", "01", "048", "20512345678", "20377711188", "01", "F005", "999", "13/12/2026", "118.00", token, searchPadron: true);

            Assert.Equal("0|Comprobante no informado|02|BAJA PROV. POR OFICIO|00|HABIDO", Validation("DOCUMENTO", "C_EMPRESA = '01' AND C_DOCUMENTO = '0000000104'"));
        }

        [Fact]
        public void WrongClientSecretLeavesTheUnresolvedRow()
        {
            // Changes the stored client secret so that getting a token fails; the finally block
            // restores it so that later tests can still get one.
            Db.Run("UPDATE PARAMETRO_GENERAL SET CODIGO_PARAMETRO_4 = 'otro-secreto' WHERE TIPO_PARAMETRO = 'Datos clave sol' AND ORDEN = 2");
            try
            {
                ValidaComprobante.ValidarPeriodoPorId("01", "0000000101", "048", "");
            }
            finally
            {
                Db.Run("UPDATE PARAMETRO_GENERAL SET CODIGO_PARAMETRO_4 = 'Xq4-secreto-de-prueba' WHERE TIPO_PARAMETRO = 'Datos clave sol' AND ORDEN = 2");
            }

            // All three validations fall back to code 99 with fixed texts.
            Assert.Equal("99|Error al validar comprobante|99|No existe|99|No existe", Validation("DOCUMENTO", "C_EMPRESA = '01' AND C_DOCUMENTO = '0000000101'"));
        }

        [Fact]
        public void ConceptosReadEachLineOfTheStoredXml()
        {
            // ON CONFLICT DO NOTHING lets reruns add item 9 without failing. The expected result
            // lists only items 1 and 2, so the generation replaces the document's stored lines.
            Db.Run("UPDATE auditoria.CHECKLIST SET IND_ESTADO = 'P' WHERE C_CHECKLIST = 'CHK-CONCEPTOS'; INSERT INTO DOCUMENTO_FTE_DETALLE (C_EMPRESA, C_DOCUMENTO, C_ITEM) VALUES ('01', '0000000101', 9) ON CONFLICT DO NOTHING");

            ValidaComprobante.GenerarConceptosComprobantes("01", "048", Anio, Mes, Mes, "CHK-CONCEPTOS");

            var lines = Db.Rows("SELECT C_ITEM, ORDEN, DESCRIPCION, BASE_IMPONIBLE, IGV, CANT, AllowanceChargeReasonCode, Amount FROM DOCUMENTO_FTE_DETALLE WHERE C_EMPRESA = '01' AND C_DOCUMENTO = '0000000101' ORDER BY C_ITEM");
            // Item 2 has no allowance, so its last two columns are empty and the string ends in
            // "||".
            Assert.Equal("1|1|Cemento Portland tipo I|450.00|81.00|10.000|0|50.00#2|2|Fierro corrugado 1/2\"|500.00|90.00|20.000||", string.Join("#", lines.ConvertAll(x => string.Join("|", x.Values))));
            Assert.Equal("A", Db.Value("SELECT IND_ESTADO FROM auditoria.CHECKLIST WHERE C_CHECKLIST = 'CHK-CONCEPTOS'"));
        }

        [Fact]
        public void ValidarPleRegistersTheSalesAndPurchasesBooksLines()
        {
            // These calls fill the books read below as 063 and 064.
            ValidaComprobante.ValidarPLE("01", "vet", Anio, Mes, Mes, "CHK-PLE-VENTAS");
            ValidaComprobante.ValidarPLE("01", "com", Anio, Mes, Mes, "CHK-PLE-COMPRAS");

            // Each book's lines go to the company's latest book of that type and period.
            Func<string, string> lines = tipo => string.Join("|", Db.Rows($"SELECT DOC_NUMERO, DOC_MONEDA, DOC_BASE, DOC_IGV, DOC_MONTO FROM DOCUMENTO_PLE_DETALLE WHERE C_EMPRESA = '01' AND C_DOCUMENTO = (SELECT MAX(C_DOCUMENTO) FROM DOCUMENTO WHERE C_EMPRESA = '01' AND C_TIPO_DOCUMENTO = '{tipo}' AND PERIODO = to_char(now(), 'YYYY-MM')) ORDER BY C_DETALLE").ConvertAll(x => string.Join(" ", x.Values)));
            // Sales add the exonerated and unaffected amounts to the base; a USD line is divided by its rate.
            Assert.Equal("F001-95 PEN 300.00 54.00 354.00|F001-97 PEN 120.00 18.00 138.00|F001-96 USD 100.00 18.00 118.00|FC01-3 PEN -100.00 -18.00 -118.00", lines("063"));
            Assert.Equal("F001-150 PEN 950.00 171.00 1121.00|F010-5 USD 4200.00 720.00 4920.00", lines("064"));
            Assert.Equal(0L, Db.Value("SELECT count(*) FROM DOCUMENTO_PROCESO_MASIVO"));
            // Descending order puts CHK-PLE-VENTAS first: 4 of 4 and 2 of 2 match the four sales
            // lines and two purchase lines above.
            Assert.Equal("A 4 4|A 2 2", string.Join("|", Db.Rows("SELECT IND_ESTADO, TOTAL, AVANCE FROM auditoria.CHECKLIST WHERE C_CHECKLIST LIKE 'CHK-PLE-%' ORDER BY C_CHECKLIST DESC").ConvertAll(x => string.Join(" ", x.Values))));
        }

        [Fact]
        public void ValidarPleReportsALineItCannotRead()
        {
            // The name carries the current year and month, so the book falls in the period that
            // ValidarPLE is asked for.
            string path = Path.Combine(Db.Copy(), "LE20601234567" + DateTime.Now.ToString("yyyyMM") + "000801000011111.txt");
            // The single line has only four fields.
            File.WriteAllText(path, "20261200|C001|M1|03/12/2026\n");
            string archivo = ServiceFiles.Upload(path, "PLE", "tests", false).token;
            // The finally block deletes both rows so that company 02's extra book doesn't affect
            // other tests.
            Db.Run("INSERT INTO DOCUMENTO (C_EMPRESA, C_DOCUMENTO, C_TIPO_DOCUMENTO, PERIODO, C_USUARIO, FEC_ENV, IND_ESTADO, DOC_TXT) VALUES ('02', '0000000901', '064', to_char(now(), 'YYYY-MM'), 'auditor', now(), 'P', 'X');"
                + $"INSERT INTO DOCUMENTO_DETALLE (C_EMPRESA, C_DOCUMENTO, C_ITEM, C_TIPO_DOCUMENTO, C_ARCHIVO, FEC_CARGA) VALUES ('02', '0000000901', '001', '064', '{archivo}', now())");
            try
            {
                Assert.Throws<IndexOutOfRangeException>(() => ValidaComprobante.ValidarPLE("02", "com", Anio, Mes, Mes, "-"));
            }
            finally
            {
                Db.Run("DELETE FROM DOCUMENTO_DETALLE WHERE C_EMPRESA = '02' AND C_DOCUMENTO = '0000000901'; DELETE FROM DOCUMENTO WHERE C_EMPRESA = '02' AND C_DOCUMENTO = '0000000901'");
            }
        }

        [Fact]
        public void JobValidatesEachCompanyPeriodWithPendingReceipts()
        {
            Reset();

            // Two company periods have pending receipts, and afterwards no current-year receipt of
            // that book is left without a validation date.
            Assert.Equal(2, ValidaComprobante.Jobs.JobValidarPendientesTotal());

            Assert.Equal(0L, Db.Value($"SELECT count(*) FROM DOCUMENTO WHERE C_TIPO_DOCUMENTO = '048' AND DOC_TIPO IS NOT NULL AND IND_ESTADO <> 'D' AND left(PERIODO, 4) = '{Anio}' AND FECHA_VALIDACION_SUNAT IS NULL"));
            Assert.Equal("1", Db.Value("SELECT VALIDACION_COMPROBANTE_CODIGO FROM DOCUMENTO WHERE C_EMPRESA = '02' AND C_DOCUMENTO = '0000000101'"));
            // Another book's job validates that book's receipts.
            Assert.Equal(1, ValidaComprobante.Jobs.JobValidarPendientesTotal("047"));
            Assert.Equal("1", Db.Value("SELECT VALIDACION_COMPROBANTE_CODIGO FROM DOCUMENTO WHERE C_EMPRESA = '01' AND C_DOCUMENTO = '0000000105'"));
        }
    }
}
