/*
 * One parsed exchange-rate row, with every value kept as cleaned cell text.
 */
namespace usecase.sbs.v1
{
    public class TipoCambioEN
    {
        public string fecha { get; set; }
        public string moneda_descripcion { get; set; }
        public string precio_compra { get; set; }
        public string precio_venta { get; set; }

    }
}
