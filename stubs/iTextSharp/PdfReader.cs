// Stand-in for iTextSharp (not served by NuGet here): only the members that 005 calls, with the
// text extraction handed on to PdfPig.
using UglyToad.PdfPig;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly PdfDocument Document;

        public PdfReader(string filename)
        {
            Document = PdfDocument.Open(filename);
        }

        public void Close()
        {
            Document.Dispose();
        }
    }
}
