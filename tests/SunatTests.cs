/*
 * Tests cover SunatFacade, BillService and CDR against the billService endpoint at Url and a local
 * HttpListener. Documents are copied and signed with the project certificate before sending. As
 * these tests show, Estado is 3 for an accepted answer, 2 for a rejection, 1 for a fault or other
 * response code, and 0 when no usable answer comes back. ResponseText joins code, description or
 * message, and notes with "|".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using usecase.efacturacion.v1.Helper;
using usecase.sunat.services;
using Xunit;

namespace tests
{
    public class SunatTests
    {
        /// <summary>
        /// Endpoint for the service calls; User and Password are the credentials it accepts, as the
        /// wrong-password case below shows.
        /// </summary>
        private const string Url = "http://127.0.0.1:8881/ol-ti-itcpfegem-beta/billService";
        private const string User = "20100066603MODDATOS";
        private const string Password = "moddatos";

        /// <summary>
        /// Signs a copy from Db.Copy and returns its path, so the unsigned sample under Db.Data
        /// stays as it is for the unsigned-file test.
        /// </summary>
        public static string Signed(string file)
        {
            string path = Path.Combine(Db.Copy(file), Path.GetFileName(file));
            new XmlCertificate(File.ReadAllBytes(Db.Repo("usecase.efacturacion.v1/src/Resources/C21062546004.pfx")), "Emisor2024").SignXml(path);
            return path;
        }

        /// <summary>
        /// Builds a minimal ApplicationResponse with the notes before ResponseCode, zips it as
        /// R-{code}.xml and returns the zip as Base64, which is the input ExtractFromBase64 takes.
        /// </summary>
        private static string CdrBase64(string code, params string[] notes)
        {
            string xml = "<ar:ApplicationResponse xmlns:ar='urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2' xmlns:cbc='urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2'>"
                + string.Concat(Array.ConvertAll(notes, x => $"<cbc:Note>{x}</cbc:Note>"))
                + $"<cbc:ResponseCode>{code}</cbc:ResponseCode><cbc:Description>Respuesta {code}</cbc:Description></ar:ApplicationResponse>";
            using (var stream = new MemoryStream())
            {
                // The ZipArchive must be disposed before stream.ToArray, because it writes the
                // central directory on dispose; reading earlier gives an incomplete zip.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry($"R-{code}.xml").Open()))
                    writer.Write(xml);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        [Fact]
        public void SendBillUnpacksTheCdrBesideTheXmlAndLeavesNoZip()
        {
            string xml = Signed("ubl/20100066603-01-F001-95.xml");

            var result = SunatFacade.SendBill(User, Password, Url, xml);

            Assert.Equal(3, result.Estado);
            // The CDR is unpacked beside the sent XML under the same name with an R- prefix.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(xml), "R-20100066603-01-F001-95.xml"), result.PathXML);
            Assert.Contains("<cbc:ResponseCode>0</cbc:ResponseCode>", File.ReadAllText(result.PathXML));
            // No zip is left in the folder after SendBill.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(xml), "*.zip"));
        }

        [Fact]
        public void SendSummaryGivesATicket()
        {
            var result = SunatFacade.SendSummary(User, Password, Url, Signed("ubl/20100066603-RC-20261201-1.xml"));

            Assert.Equal(3, result.Estado);
            // A summary is answered with a numeric ticket rather than a CDR.
            Assert.Matches("^[0-9]+$", result.Ticket);
        }

        [Fact]
        public void GetStatusGivesTheSummarysCdrAndAnUnknownTicketTheFault()
        {
            string xml = Signed("ubl/20100066603-RC-20261201-1.xml");
            string ticket = SunatFacade.SendSummary(User, Password, Url, xml).Ticket;

            var result = SunatFacade.GetStatus(User, Password, Url, xml, ticket);
            // Ticket "1" is unknown to the service, so this call returns the fault instead of a
            // CDR.
            var unknown = SunatFacade.GetStatus(User, Password, Url, xml, "1");

            Assert.Equal(3, result.Estado);
            // Polling with a valid ticket writes the summary's CDR beside it with the R- prefix.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xml), "R-20100066603-RC-20261201-1.xml")));
            Assert.Equal(1, unknown.Estado);
            Assert.Equal("soap-env:Client.0127|El ticket no existe", unknown.ResponseText);
        }

        [Fact]
        public void GetStatusCdrGivesTheStatusOfAnIssuedReceipt()
        {
            var result = new BillService(User, Password, Url).GetStatusCdr("20498765432", "01", "F001", "150", "03/12/2026", "1121.00");

            Assert.Equal(3, result.Estado);
            // The service's status code is returned unchanged in StatusCode.
            Assert.Equal("0001", result.StatusCode);
        }

        [Fact]
        public void GetStatusCdrFileTellsAnUnsignedFile()
        {
            string path = Db.Data("ubl/20100066603-01-F001-95.xml");

            var result = new BillService(User, Password, Url).GetStatusCdrFile(Path.GetFileName(path), Convert.ToBase64String(File.ReadAllBytes(path)));

            Assert.Equal(3, result.Estado);
            // An unsigned file still gives Estado 3 for the call, with status code 0002.
            Assert.Equal("0002", result.StatusCode);
        }

        [Fact]
        public void ExtractFromBase64SetsEstadoByResponseCode()
        {
            string folder = Db.Copy();

            // Empty input gives Estado 1.
            Assert.Equal(1, CDR.ExtractFromBase64("", folder).Estado);
            var accepted = CDR.ExtractFromBase64(CdrBase64("0"), folder);
            Assert.Equal(3, accepted.Estado);
            Assert.Equal(Path.Combine(folder, "R-0.xml"), accepted.PathXML);
            // Code 2076 gives Estado 2, and the notes are appended in order, each followed by a
            // comma: "A,B,".
            var rejected = CDR.ExtractFromBase64(CdrBase64("2076", "A", "B"), folder);
            Assert.Equal(2, rejected.Estado);
            Assert.Equal("2076|Respuesta 2076|A,B,", rejected.ResponseText);
            // Code 4000 gives Estado 1; with no notes, nothing is added after the description.
            var other = CDR.ExtractFromBase64(CdrBase64("4000"), folder);
            Assert.Equal(1, other.Estado);
            Assert.Equal("4000|Respuesta 4000", other.ResponseText);
        }

        [Fact]
        public void BillServiceMapsFaultsWithAndWithoutMessageAndNoAnswer()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18882/");
            listener.Start();
            // The listener answers exactly two requests in order: a SOAP fault with a detail
            // message (status 500), then an HTML page (status 502). The first two GetStatus calls
            // must therefore come in this order.
            Task.Run(() =>
            {
                foreach (string answer in new[] { "<soap-env:Envelope xmlns:soap-env='http://schemas.xmlsoap.org/soap/envelope/'><soap-env:Body><soap-env:Fault><faultcode>soap-env:Server</faultcode><faultstring>0109</faultstring><detail><message>El sistema no puede responder su solicitud</message></detail></soap-env:Fault></soap-env:Body></soap-env:Envelope>", "<html><body>502 Bad Gateway<br></body></html>" })
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = answer.StartsWith("<html>") ? 502 : 500;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            var withMessage = new BillService(User, Password, "http://127.0.0.1:18882/").GetStatus("1");
            var htmlPage = new BillService(User, Password, "http://127.0.0.1:18882/").GetStatus("1");
            // A wrong password at the real endpoint gives a fault without a detail message, and
            // StatusCode then holds the fault code.
            var withoutMessage = new BillService(User, "mala", Url).GetStatus("1");
            // Nothing answers on port 9, so the connection fails and Estado is 0.
            var noAnswer = new BillService(User, Password, "http://127.0.0.1:9/billService").GetStatus("1");
            listener.Stop();

            // A fault with a detail message becomes faultcode|faultstring|message.
            Assert.Equal("1 soap-env:Server|0109|El sistema no puede responder su solicitud", $"{withMessage.Estado} {withMessage.ResponseText}");
            Assert.Equal("1 soap-env:Client.0102|Usuario o contrasena incorrectos soap-env:Client.0102", $"{withoutMessage.Estado} {withoutMessage.ResponseText} {withoutMessage.StatusCode}");
            Assert.Equal("0 Ha ocurrido un error al conectar con SUNAT vuelva a intentarlo.", $"{noAnswer.Estado} {noAnswer.ResponseText}");
            // An HTML error page is treated like no answer at all: Estado 0 with the connection
            // message.
            Assert.Equal("0 Ha ocurrido un error al conectar con SUNAT vuelva a intentarlo.", $"{htmlPage.Estado} {htmlPage.ResponseText}");
        }

        [Fact]
        public void BillServiceSendsValuesHoldingXmlMarkup()
        {
            // The ticket contains &, < and >, so the request must escape them; an unknown-ticket
            // fault rather than a rejected envelope shows the value reached the service intact.
            var result = new BillService(User, Password, Url).GetStatus("1&<2>");

            Assert.Equal("1 soap-env:Client.0127|El ticket no existe", $"{result.Estado} {result.ResponseText}");
        }
    }
}
