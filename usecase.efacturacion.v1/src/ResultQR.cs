/*
 * Pairs a System.Drawing bitmap with a base64 string as one result.
 */
namespace usecase.efacturacion.v1
{
    public class ResultQR
    {
        public System.Drawing.Bitmap image;
        /// <summary>
        /// Starts as an empty string rather than null, unlike image.
        /// </summary>
        public string base64="";
    }
}
