namespace usecase.efacturacion.v1.Entities
{
    /// <summary>
    /// One row of the table PARAMETRO.
    /// </summary>
    public class Parametro
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Valor { get; set; }
        public string Descripcion { get; set; }
    }
}
