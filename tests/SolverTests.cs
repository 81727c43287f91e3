/*
 * Tests cover the solver cost-centre tree and the integration sync, run against the solver schema.
 * ProcesarCentroCostoDetallado returns root units, each with nested childrens and a total per
 * unit, for the arguments given. ProcesarSincronizacionSolver applies each pending integracion row
 * and returns how many rows it handled. Each failure is stored on its row rather than stopping the
 * run.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using usecase.solver.v1;
using Xunit;

namespace tests
{
    public class SolverTests
    {
        [Fact]
        public void CentroCostoGivesRootsWithChildrenAndGrandchildrenAndTheirTotals()
        {
            var tree = ProcesarQuerys.ProcesarCentroCostoDetallado("01", 2026, "", "", "", "", "PEN", 3, 5, "", "", "");

            // Roots come back in unit order, 100 then 200.
            Assert.Equal("100 200", string.Join(" ", tree.Select(x => x.c_unidad)));
            var lima = tree[0].childrens.Single(x => x.c_unidad == "110");
            // Totals are kept per grandchild; under 110, unit 111 sums to 2320.5 and 112 to 640.
            Assert.Equal("111:2320.5 112:640", string.Join(" ", lima.childrens.Select(x => $"{x.c_unidad}:{x.total}")));
            // A unit with nothing to sum still appears, with total 0.
            Assert.Equal(0, tree[0].childrens.Single(x => x.c_unidad == "120").total);
            Assert.Equal(2100, tree[1].childrens.Single().total);
        }

        [Fact]
        public void UnitWhoseParentIsNotARootAppearsOnlyUnderIt()
        {
            var tree = ProcesarQuerys.ProcesarCentroCostoDetallado("01", 2026, "", "", "", "", "", 1, 12, "", "", "");

            // 111's parent, 110, is itself a child, so 111 must be neither lifted to the root list
            // nor attached directly to the root.
            Assert.DoesNotContain(tree, x => x.c_unidad == "111");
            Assert.DoesNotContain(tree[0].childrens, x => x.c_unidad == "111");
            Assert.Contains(tree[0].childrens.Single(x => x.c_unidad == "110").childrens, x => x.c_unidad == "111");
        }

        [Fact]
        public void SincronizacionUpsertsEachPendingRowAndMarksIt()
        {
            // Resets every integracion row to pending 'P', deletes V0007 and renames unit 120, so
            // the sync has visible work to redo.
            Db.Run("UPDATE solver.integracion SET IND_ESTADO = 'P', ERRORES = NULL; DELETE FROM solver.VENTA WHERE C_VENTA = 'V0007'; UPDATE solver.UNIDAD_NEGOCIO SET NOMBRE = 'VENTAS PROVINCIAS' WHERE C_UNIDAD_NEGOCIO = '120'");

            // The count is 3 even though row 3 fails, so failed rows are counted too.
            Assert.Equal(3, ProcesarInformacion.ProcesarSincronizacionSolver());

            Assert.Equal(455.25m, Db.Value("SELECT TOTAL FROM solver.VENTA WHERE C_VENTA = 'V0007'"));
            Assert.Equal("VENTAS REGIONES", Db.Value("SELECT NOMBRE FROM solver.UNIDAD_NEGOCIO WHERE C_UNIDAD_NEGOCIO = '120'"));
            // Rows that succeed become '*' with no error; row 3 becomes 'E', and ERRORES keeps the
            // PostgreSQL code 42P01 (undefined table) with its message.
            Assert.Equal("1*  2*  3E 42P01: relation \"solver.no_existe\" does not exist", string.Join("  ", Db.Rows("SELECT C_ORDEN, IND_ESTADO, ERRORES FROM solver.integracion ORDER BY C_ORDEN").Select(x => $"{x["C_ORDEN"]}{x["IND_ESTADO"]}{(x["ERRORES"] is string e ? " " + e : "")}")));
        }

        [Fact]
        public void SincronizacionMarksTheRowsUnderAnotherCulture()
        {
            // FECHA_PROCESO is cleared so the final check proves this run set it.
            Db.Run("UPDATE solver.integracion SET IND_ESTADO = 'P', ERRORES = NULL, FECHA_PROCESO = NULL");
            var culture = Thread.CurrentThread.CurrentCulture;
            // Running under ko-KR checks that processing and marking rows do not depend on the
            // thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ko-KR");
            try
            {
                Assert.Equal(3, ProcesarInformacion.ProcesarSincronizacionSolver());
            }
            finally
            {
                // The culture is restored in finally, so later code on this thread keeps the
                // original culture even if the assert fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Every row, failed or not, gets FECHA_PROCESO set to the current date.
            Assert.Equal("1* True  2* True  3E True", string.Join("  ", Db.Rows("SELECT C_ORDEN, IND_ESTADO, FECHA_PROCESO::date = CURRENT_DATE AS HOY FROM solver.integracion ORDER BY C_ORDEN").Select(x => $"{x["C_ORDEN"]}{x["IND_ESTADO"]} {x["HOY"]}")));
        }
    }
}
