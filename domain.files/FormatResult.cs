namespace domain.files
{
    public class FormatResult
    {
        /// <summary>
        /// Token of the stored document in W_ARCHIVO.
        /// </summary>
        public string token { get; set; } = "";
    }
}
