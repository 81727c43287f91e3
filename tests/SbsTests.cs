/*
 * Tests cover the exchange-rate reader in UI. TipoCambio fetches rates for a date range and saves
 * them to TIPO_CAMBIO, and the job fetches the current day's rate. __Regex.Create turns table HTML
 * into rows, and ValueTrimFull cleans cell text. Dates are passed as day-month-year with dashes
 * and come back with slashes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using usecase.sbs.v1;
using Xunit;

namespace tests
{
    public class SbsTests
    {
        [Fact]
        public async Task TipoCambioFetchesAWeekAndSavesItsRates()
        {
            // Clearing the week first means the SELECT below can only see rows written by this
            // run.
            Db.Run("DELETE FROM TIPO_CAMBIO WHERE C_FECHA BETWEEN '2026-12-07' AND '2026-12-13'");

            var result = await new UI.SBS().TipoCambio("07-12-2026", "13-12-2026");

            Assert.True(result.success);
            Assert.Null(result.mensaje);
            // Only five of the seven requested days come back, in date order.
            Assert.Equal(new[] { "07/12/2026", "08/12/2026", "09/12/2026", "10/12/2026", "11/12/2026" }, result.tipo_cambio.Select(x => x.fecha));
            Assert.Equal("Dólar de N.A. 3.371 3.376", $"{result.tipo_cambio[0].moneda_descripcion} {result.tipo_cambio[0].precio_compra} {result.tipo_cambio[0].precio_venta}");
            Assert.Equal(3.3770m, Db.Value("SELECT PRECIO_VENTA FROM TIPO_CAMBIO WHERE C_FECHA = '2026-12-11'"));
        }

        [Fact]
        public async Task JobFetchesTodaysRate()
        {
            // The job is expected to return 1 on weekdays and 0 on Saturday or Sunday.
            int expected = DateTime.Now.DayOfWeek == DayOfWeek.Saturday || DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? 0 : 1;

            Assert.Equal(expected, await UI.Jobs.JobObtenerTipoCambioSbs());
        }

        [Fact]
        public void CreateSkipsTheHeaderAndStopsAtARowWithTooFewCells()
        {
            var regex = new UI.__Regex();

            // A table holding only the header row yields success false.
            Assert.False(regex.Create("<table><tr><td>FECHA</td></tr></table>").success);
            // The third row has only two cells, so parsing stops there: the first data row is
            // kept, the fourth is never read, success is false and mensaje is set.
            var result = regex.Create("<tr><td>FECHA</td></tr><tr><td>01/12/2026</td><td>D</td><td>3.1</td><td>3.2</td></tr><tr><td>02/12/2026</td><td>D</td></tr><tr><td>03/12/2026</td><td>D</td><td>3.3</td><td>3.4</td></tr>");
            Assert.False(result.success);
            Assert.NotNull(result.mensaje);
            Assert.Equal("01/12/2026", result.tipo_cambio.Single().fecha);
        }

        [Fact]
        public void ValueTrimFullDropsTagsLineBreaksAndSpaceRuns()
        {
            var ui = new UI();

            // With true, tags are removed as well; tabs and line breaks are dropped, and runs of
            // spaces collapse to one.
            Assert.Equal("Dólar de N.A.", ui.ValueTrimFull("\r\n  <td class='x'>Dólar\t de <b>N.A.</b></td>  ", true));
            // Without the flag, tags stay and the run of 21 spaces becomes a single space.
            Assert.Equal("<b>a b</b>", ui.ValueTrimFull("<b>a" + new string(' ', 21) + "b</b>"));
        }
    }
}
