using domain.files;
using usecase.conciliacion.v1;
using Xunit;

namespace tests
{
    public class ConciliacionTests
    {
        private static string Registered(string archivo)
        {
            return string.Join("|", Db.Rows($"SELECT ITEM, FECHA_OPERACION, FECHA_PROCESO, REFERENCIA, CARGO, ABONO, OPERACION FROM caja.BANCO_CONCILIACION WHERE C_ARCHIVO = '{archivo}' ORDER BY ITEM")
                .ConvertAll(x => string.Join(";", x.Values)));
        }

        [Fact]
        public void BcpStatementIsRegisteredUntilTheFirstBlankRow()
        {
            string archivo = ServiceFiles.Upload(Db.Data("002/bcp_enero.xlsx"), "estado de cuenta", "tests", false).token;

            Assert.Equal("OK", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", archivo));

            Assert.Equal("1;05/01/2026 00:00:00;05/01/2026 00:00:00;DEP EFECTIVO AG. CENTRAL;;1500.50;123"
                + "|2;08/01/2026 00:00:00;09/01/2026 00:00:00;PAGO PROVEEDOR SUR;590.00;;124"
                + "|3;20/01/2026 00:00:00;20/01/2026 00:00:00;COMISION MANTENIMIENTO;12.00;;125", Registered(archivo));
            Assert.Equal(0L, Db.Value("SELECT count(*) FROM caja.BANCO_CONCILIACION_PROCESO"));
        }

        [Fact]
        public void BbvaStatementIsReadByItsOwnLayout()
        {
            string archivo = ServiceFiles.Upload(Db.Data("002/bbva_enero.xlsx"), "extracto", "tests", false).token;

            Assert.Equal("OK", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "011", "0011-0130-0100012345", archivo));

            Assert.Equal("1;12/01/2026 00:00:00;;TRANSF. DISTRIBUIDORA LIMA;;236.00;778001|2;25/01/2026 00:00:00;;PAGO PLANILLA;3200.00;;778002", Registered(archivo));
        }

        [Fact]
        public void StatementWithoutRowsRegistersNothingAndAnUnknownBankGivesTheError()
        {
            string archivo = ServiceFiles.Upload(Db.Data("002/bcp_sin_movimientos.xlsx"), "estado de cuenta", "tests", false).token;

            Assert.Equal("", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "002", "193-1234567-0-12", archivo));
            Assert.Equal("", Registered(archivo));
            Assert.Equal("Sequence contains no elements", ProcesarConciliacion.ProcesarFormatoConciliacion("01", 2026, 1, "999", "193-1234567-0-12", archivo));
        }
    }
}
