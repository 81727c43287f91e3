/*
 * Tests the electronic invoicing use case. This covers the jobs that send pending invoices,
 * summaries and void communications; the Invoice, SummaryDocument and VoidedDocuments objects; and
 * the XML, signing, PDF, QR, mail and RUC-list helpers. Most tests call Reset so that COMPROBANTE,
 * COMUNICADOBAJA and VENTA rows return to their starting states, then run one job or method and
 * read back states, stored file tokens and generated XML. Xml loads a stored document with the UBL
 * prefixes bound, and Texts joins every node an XPath selects, so one string comparison checks
 * several values.
 */
using domain.files;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using usecase.efacturacion.v1;
using usecase.efacturacion.v1.Helper;
using Xunit;

namespace tests
{
    public class EfacturacionTests
    {
        /// <summary>
        /// The Invoice-2 namespace passed to XmlGenerate when tests build an invoice document
        /// directly.
        /// </summary>
        private const string InvoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";

        private static void Reset()
        {
            // Document 5 starts at state 10 and every other document at 1. All stored paths,
            // errors and mail messages are cleared, and sale states are nulled; the job counts
            // below depend on this starting point.
            Db.Run("UPDATE COMPROBANTE SET COD_ESTADO = CASE WHEN ID_COMPROBANTE = 5 THEN 10 ELSE 1 END, ULTIMO_ERROR = NULL, RUTA_ARCHIVO_XML = NULL, RUTA_ARCHIVO_CDR = NULL, RUTA_ARCHIVO_PDF = NULL, FLAG_ARCHIVO = NULL, MENSAJE_CORREO = NULL;"
                + "UPDATE COMUNICADOBAJA SET ESTADO = 1, ULTIMO_ERROR = NULL, RUTA_ARCHIVO_XML = NULL, RUTA_ARCHIVO_CDR = NULL, NRO_TICKET = NULL; UPDATE VENTA SET ESTADO_FTE = NULL, ESTADO_ANULACION = NULL");
        }

        private static (XmlDocument, XmlNamespaceManager) Xml(string token)
        {
            var xml = new XmlDocument();
            xml.Load(ServiceFiles.Download(token).GetStream());
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            ns.AddNamespace("sac", "urn:sunat:names:specification:ubl:peru:schema:xsd:SunatAggregateComponents-1");
            // The u prefix is bound to whatever namespace the root uses, so the same helper serves
            // invoices, credit notes and summaries.
            ns.AddNamespace("u", xml.DocumentElement.NamespaceURI);
            return (xml, ns);
        }

        private static string Texts(XmlNode node, string xpath, XmlNamespaceManager ns)
        {
            // Values are joined with '|' in document order; an XPath that matches nothing gives an
            // empty string.
            return string.Join("|", node.SelectNodes(xpath, ns).Cast<XmlNode>().Select(x => x.InnerText));
        }

        [Fact]
        public void JobSendsEachPendingDocumentAndStoresItsFiles()
        {
            Reset();

            // The six documents at state 1 are processed, including the one the tax service
            // refuses, while document 5 keeps state 10.
            Assert.Equal(6, Invoice.Jobs.ProcesarComprobantesPendientes());

            var sent = Db.Rows("SELECT * FROM COMPROBANTE WHERE ID_COMPROBANTE = 1")[0];
            // An accepted document reaches state 3, its mail is sent, and its sale's ESTADO_FTE
            // gets the same value.
            Assert.Equal(3, sent["COD_ESTADO"]);
            Assert.Equal("Correo enviado correctamente.", sent["MENSAJE_CORREO"]);
            Assert.Equal("20100066603-01-F001-101.pdf", ServiceFiles.Download(sent["RUTA_ARCHIVO_PDF"].ToString()).name);
            Assert.Contains("FACTURA ELECTRÓNICA F001-101", Db.PdfText(sent["RUTA_ARCHIVO_PDF"].ToString()));
            Assert.Equal("R-20100066603-01-F001-101.xml", ServiceFiles.Download(sent["RUTA_ARCHIVO_CDR"].ToString()).name);
            Assert.Equal(3, Db.Value("SELECT ESTADO_FTE FROM VENTA WHERE C_VENTA = 'V-F101'"));
            string mail = Directory.GetFiles(FilesTests.MailFolder).Select(File.ReadAllText).Last(x => x.Contains("F001-101"));
            // The mail must carry the PDF, the signed XML and the answer file as attachments, in
            // that order; the last mail for the document is used.
            Assert.Equal(new[] { "20100066603-01-F001-101.pdf", "20100066603-01-F001-101.xml", "R-20100066603-01-F001-101.xml" }, Regex.Matches(mail, "filename=(.*)").Cast<Match>().Select(x => x.Groups[1].Value.Trim()));
            var refused = Db.Rows("SELECT COD_ESTADO, ULTIMO_ERROR FROM COMPROBANTE WHERE ID_COMPROBANTE = 4")[0];
            // A refused send sets the state to 0 and stores the fault code and text joined by '|'.
            Assert.Equal("0 soap-env:Client.0102|Usuario o contrasena incorrectos", $"{refused["COD_ESTADO"]} {refused["ULTIMO_ERROR"]}");
            Assert.Equal("3 3 3 0 10 3 3", string.Join(" ", Db.Rows("SELECT COD_ESTADO FROM COMPROBANTE ORDER BY ID_COMPROBANTE").Select(x => x["COD_ESTADO"])));
        }

        [Fact]
        public void ResumenJobStoresTheXmlOfTheDocumentsForTheSummary()
        {
            Reset();

            // Only document 5 waits for a summary. A second run returns 0, so a document already
            // handled is not picked up again.
            Assert.Equal(1, Invoice.Jobs.ProcesarComprobantesResumen());

            var row = Db.Rows("SELECT COD_ESTADO, RUTA_ARCHIVO_XML, FLAG_ARCHIVO FROM COMPROBANTE WHERE ID_COMPROBANTE = 5")[0];
            Assert.Equal("10 &", $"{row["COD_ESTADO"]} {row["FLAG_ARCHIVO"]}");
            var (xml, ns) = Xml(row["RUTA_ARCHIVO_XML"].ToString());
            Assert.Equal("F001-102", Texts(xml, "/u:Invoice/cbc:ID", ns));
            Assert.Equal(0, Invoice.Jobs.ProcesarComprobantesResumen());
        }

        [Fact]
        public void GenerarXmlStoresTheSignedCreditNote()
        {
            // Invoice(3, 1) loads a credit note from the database, and GenerarXML returns the
            // token of the stored, signed file.
            var (xml, ns) = Xml(new Invoice(3, 1).GenerarXML());

            Assert.Equal("CreditNote", xml.DocumentElement.LocalName);
            Assert.Equal("SIGN20100066603", xml.SelectSingleNode("//ds:Signature", ns).Attributes["Id"].Value);
            // The union of the three XPaths comes back in document order: the referenced document,
            // its type, and the response code.
            Assert.Equal("01|F001-95|01", Texts(xml, "//cac:BillingReference//cbc:ID|//cac:BillingReference//cbc:DocumentTypeCode|//cac:DiscrepancyResponse/cbc:ResponseCode", ns));
            Assert.Equal("3.000", Texts(xml, "//cac:CreditNoteLine/cbc:CreditedQuantity", ns));
        }

        [Fact]
        public void GenerarPdfStoresThePrintedDocument()
        {
            // GenerarPDF stores the printed document and returns its token, which PdfText then
            // reads.
            string text = Db.PdfText(new Invoice(2, 1).GenerarPDF());

            Assert.Contains("BOLETA DE VENTA ELECTRÓNICA B001-45", text);
            Assert.Contains("1  P010  Libro de contabilidad general  1.000 UNIDAD  59.00  0.00  50.00", text);
            Assert.Contains("Importe total: 59.00", text);
        }

        [Fact]
        public void EnviarEmailSendsTheMailOrSaysThereIsNoAddress()
        {
            Reset();
            // Counts only mails for this document sent to the customer's address, so mails left by
            // earlier tests do not matter.
            Func<int> mails = () => Directory.GetFiles(FilesTests.MailFolder).Select(File.ReadAllText).Count(x => x.Contains("B001-45") && x.Contains("To: juan.perez@correo.example"));
            int before = mails();

            Assert.Equal("Correo enviado correctamente.", new Invoice(2, 1).EnviarEmail());
            // Document 5 has no address. The message is returned and also stored in
            // MENSAJE_CORREO.
            Assert.Equal("No se pudo enviar el correo, no existe correo.", new Invoice(5, 1).EnviarEmail());

            Assert.Equal("No se pudo enviar el correo, no existe correo.", Db.Value("SELECT MENSAJE_CORREO FROM COMPROBANTE WHERE ID_COMPROBANTE = 5"));
            // Exactly one new mail shows that the second call sent nothing.
            Assert.Equal(before + 1, mails());
        }

        [Fact]
        public void GenerarQrAndQrLocalGivePngImages()
        {
            // The first four bytes of every PNG file.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47 };

            Assert.Equal(png, Convert.FromBase64String(new Invoice(1, 1).GenerarQR().base64).Take(4));
            var local = new Invoice(0, 0).GenerarQRLocal("01", "V-L001");
            Assert.Equal(png, Convert.FromBase64String(local.base64).Take(4));
            // GenerarQRLocal works on an Invoice(0, 0) from a document type and sale code. A sale
            // that exists yields a wider image than an unknown one.
            Assert.True(local.image.Width > new Invoice(0, 0).GenerarQRLocal("01", "NO-EXISTE").image.Width);
        }

        [Fact]
        public void SendBillResultSetsTheInvoiceState()
        {
            Reset();
            var accepted = new Invoice(6, 1);
            // GenerarCDR sends the stored XML and records the answer in Estado, UltimoError and
            // the token of the saved answer file.
            accepted.GenerarCDR();
            Assert.Equal(3, accepted.Estado);
            Assert.Equal("R-20100066603-08-FD01-3.xml", ServiceFiles.Download(accepted.GeneratePathArchivoCDR).name);

            // The invoice is pointed at an unsigned file, so the service answers with code 2076.
            // The answer is still saved, but the state is 0.
            var unsigned = new Invoice(2, 1) { GeneratePathArchivoXml = ServiceFiles.Upload(Db.Data("ubl/20100066603-01-F001-95.xml"), "", "tests", false).token };
            unsigned.GenerarCDR();
            Assert.Equal(0, unsigned.Estado);
            Assert.StartsWith("2076|", unsigned.UltimoError);
            Assert.Equal("R-20100066603-01-F001-95.xml", ServiceFiles.Download(unsigned.GeneratePathArchivoCDR).name);

            // The service refuses the credentials of emitter 2. The fault is still saved, under a
            // name starting with E- rather than R-.
            var refused = new Invoice(4, 2);
            refused.GenerarCDR();
            Assert.Equal(0, refused.Estado);
            Assert.Equal("soap-env:Client.0102|Usuario o contrasena incorrectos", refused.UltimoError);
            Assert.Equal("E-20601234567-01-F001-20.xml", ServiceFiles.Download(refused.GeneratePathArchivoCDR).name);

            // Changing the endpoint to a local port with nothing answering makes the connection
            // fail. No answer file is stored, the path stays empty and a fixed message is set.
            var unreachable = new Invoice(2, 1);
            unreachable.Comprobante["servicio_sunat_emisor"] = "http://127.0.0.1:9/billService";
            unreachable.GenerarCDR();
            Assert.Equal("0  Ha ocurrido un error al conectar con SUNAT vuelva a intentarlo.", $"{unreachable.Estado} {unreachable.GeneratePathArchivoCDR} {unreachable.UltimoError}");
        }

        [Fact]
        public void BajaBoletasJobSendsTheSummaryAndChecksItsTicket()
        {
            Reset();

            // The summary job sends the one pending summary, gets a ticket and then checks that
            // ticket's status.
            Assert.Equal(1, SummaryDocument.Jobs.ProcesarComprobantesPendientes());

            var row = Db.Rows("SELECT ESTADO, NRO_TICKET, RUTA_ARCHIVO_XML, RUTA_ARCHIVO_CDR FROM COMUNICADOBAJA WHERE ID_COMUNICADOBAJA = 1")[0];
            Assert.Equal(3, row["ESTADO"]);
            Assert.Matches("^[0-9]+$", row["NRO_TICKET"].ToString());
            var (xml, ns) = Xml(row["RUTA_ARCHIVO_XML"].ToString());
            // The summary line lists the document and its condition code.
            Assert.Equal("B001-40|3", Texts(xml, "//sac:SummaryDocumentsLine/cbc:ID|//sac:SummaryDocumentsLine//cbc:ConditionCode", ns));
            // The status check keeps the saved SOAP answer, which carries the CDR.
            Assert.StartsWith("E-20100066603-RC-", ServiceFiles.Download(row["RUTA_ARCHIVO_CDR"].ToString()).name);
        }

        [Fact]
        public void BajaFacturasJobSendsTheVoidAndMarksTheSale()
        {
            Reset();

            Assert.Equal(1, VoidedDocuments.Jobs.ProcesarComprobantesPendientes());

            var row = Db.Rows("SELECT ESTADO, NRO_TICKET, RUTA_ARCHIVO_CDR FROM COMUNICADOBAJA WHERE ID_COMUNICADOBAJA = 2")[0];
            Assert.Equal(3, row["ESTADO"]);
            Assert.StartsWith("E-20100066603-RA-", ServiceFiles.Download(row["RUTA_ARCHIVO_CDR"].ToString()).name);
            // A successful void also sets ESTADO_ANULACION on the sale to 3.
            Assert.Equal(3, Db.Value("SELECT ESTADO_ANULACION FROM VENTA WHERE C_VENTA = 'V-F090'"));
        }

        [Fact]
        public void BajaJobsKeepTheErrorOfASendThatGaveNoTicket()
        {
            Reset();
            // A local HttpListener answers every request with a SOAP fault whose text is the name
            // of the operation called, so the stored error shows which call failed.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18883/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // The operation name is taken from the first <ser:...> element in the request
                    // body.
                    string operation = Regex.Match(new StreamReader(context.Request.InputStream).ReadToEnd(), "<ser:(\\w+)>").Groups[1].Value;
                    byte[] body = Encoding.UTF8.GetBytes($"<soap-env:Envelope xmlns:soap-env='http://schemas.xmlsoap.org/soap/envelope/'><soap-env:Body><soap-env:Fault><faultcode>soap-env:Server</faultcode><faultstring>{operation}</faultstring></soap-env:Fault></soap-env:Body></soap-env:Envelope>");
                    // The fault goes back with status 500, as SOAP faults do over HTTP.
                    context.Response.StatusCode = 500;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            // Emitter 1 is pointed at the listener. The finally block restores the usual endpoint
            // and stops the listener even when an assertion fails.
            Db.Run("UPDATE EMISOR SET SERVICIO_SUNAT = 'http://127.0.0.1:18883/billService' WHERE ID_EMISOR = 1");
            try
            {
                Assert.Equal(1, VoidedDocuments.Jobs.ProcesarComprobantesPendientes());
                Assert.Equal(1, SummaryDocument.Jobs.ProcesarComprobantesPendientes());
            }
            finally
            {
                Db.Run("UPDATE EMISOR SET SERVICIO_SUNAT = 'http://127.0.0.1:8881/ol-ti-itcpfegem-beta/billService' WHERE ID_EMISOR = 1");
                listener.Stop();
            }

            // Both communications stop at sendSummary with state 0: without a ticket from the
            // send, no status check follows.
            Assert.Equal("0 soap-env:Server|sendSummary|0 soap-env:Server|sendSummary", string.Join("|", Db.Rows("SELECT ESTADO, ULTIMO_ERROR FROM COMUNICADOBAJA ORDER BY ID_COMUNICADOBAJA").Select(x => $"{x["ESTADO"]} {x["ULTIMO_ERROR"]}")));
        }

        [Fact]
        public void GenerarXmlOfASummaryWithoutItsNamespaceStoresTheError()
        {
            // Renaming the parameter hides the RC namespace while the constructor runs, and the
            // namespace is read at that point. The finally block puts the parameter back at once.
            Db.Run("UPDATE PARAMETRO SET CODIGO = 'SIN_NAME_SPACE_RC' WHERE CODIGO = 'NAME_SPACE_RC'");
            SummaryDocument summary;
            try
            {
                summary = new SummaryDocument(1, 1);
            }
            finally
            {
                Db.Run("UPDATE PARAMETRO SET CODIGO = 'NAME_SPACE_RC' WHERE CODIGO = 'SIN_NAME_SPACE_RC'");
            }

            // Without the namespace, GenerarXML returns an empty token and records the error with
            // state 0.
            Assert.Equal("", summary.GenerarXML());
            Assert.Equal("0 No ha configurado el namespace para el tipo de documento:[RC]", $"{summary.Estado} {summary.UltimoError}");
        }

        [Fact]
        public void PadronIsDownloadedAndLoadedInBatches()
        {
            string folder = Db.Copy();
            // DescargarPadron returns the zip as a stream, which is extracted into a fresh folder.
            using (var zip = new ZipArchive(PadronRucs.DescargarPadron("http://www2.sunat.gob.pe/padron_reducido_ruc.zip")))
                zip.ExtractToDirectory(folder);

            // With a batch size of 2, the five rows counted below load as 2, 2 and 1.
            PadronRucs.ProcesarPadron(Path.Combine(folder, "padron_reducido_ruc.txt"), 2);

            Assert.Equal(5L, Db.Value("SELECT count(*) FROM sunat.PADRON_RUCS"));
            Assert.Equal("ACTIVO NO HABIDO", string.Join(" ", Db.Rows("SELECT ESTADO_CONTRIBUYENTE, CONDICION_DOMICILIO FROM sunat.PADRON_RUCS WHERE RUC = '20498765432'")[0].Values));
        }

        [Fact]
        public void XmlValidateListsEachError()
        {
            // The arguments are the schema, the document and its target namespace. Errores
            // collects each validation error instead of stopping at the first.
            var errors = new XmlValidate(Db.Data("007/comprobante.xsd"), Db.Data("007/comprobante-errado.xml"), "urn:ejemplo:comprobante").Errores;

            Assert.Equal(2, errors.Count);
            Assert.Contains("IssueDate", errors[0]);
            Assert.Contains("PayableAmount", errors[1]);
        }

        [Fact]
        public void SignXmlSignsTheFileInItsExtensionContent()
        {
            // SunatTests.Signed returns the path of a signed copy of the given test file.
            string path = SunatTests.Signed("ubl/20100066603-01-F001-95.xml");

            var xml = new XmlDocument() { PreserveWhitespace = true };
            xml.Load(path);
            var signature = (XmlElement)xml.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0];
            // The signature must sit inside the UBL ExtensionContent element and carry the
            // emitter-based Id.
            Assert.Equal("ExtensionContent", signature.ParentNode.LocalName);
            Assert.Equal("SIGN-20100066603", signature.GetAttribute("Id"));
            var signed = new System.Security.Cryptography.Xml.SignedXml(xml);
            signed.LoadXml(signature);
            // Called with no key, CheckSignature verifies with the key found in the signature's
            // KeyInfo.
            Assert.True(signed.CheckSignature());
        }

        [Fact]
        public void SignXmlGivesASignatureThatXmlsec1VerifiesWithoutDsOnTheRootOrWhitespace()
        {
            byte[] pfx = File.ReadAllBytes(Db.Repo("usecase.efacturacion.v1/src/Resources/C21062546004.pfx"));
            string pem = Path.Combine(Db.Copy(), "C21062546004.pem");
            var certificate = new X509Certificate2(pfx, "Emisor2024");
            // The certificate is written as PEM because xmlsec1 is given the public key through a
            // PEM certificate file.
            File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");

            // Each change removes one thing from the file: the first drops the ds namespace
            // declaration on the root, and the second strips whitespace between tags. The
            // signature must verify in both cases.
            foreach (var change in new Func<string, string>[] { x => x.Replace(" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"", ""), x => Regex.Replace(x, ">\\s+<", "><") })
            {
                // Each pass signs its own fresh copy, so the two changes never combine.
                string path = Path.Combine(Db.Copy("ubl/20100066603-01-F001-95.xml"), "20100066603-01-F001-95.xml");
                File.WriteAllText(path, change(File.ReadAllText(path)));
                new XmlCertificate(pfx, "Emisor2024").SignXml(path);

                var xmlsec1 = Process.Start(new ProcessStartInfo("xmlsec1", $"--verify --enabled-key-data rsa --pubkey-cert-pem \"{pem}\" \"{path}\"") { UseShellExecute = false, RedirectStandardError = true });
                string output = xmlsec1.StandardError.ReadToEnd();
                xmlsec1.WaitForExit();
                // On failure the assertion message is xmlsec1's error output.
                Assert.True(xmlsec1.ExitCode == 0, output);
            }
        }

        [Fact]
        public void XmlGroupsTheIscOfSeveralLinesInOneSubtotal()
        {
            var invoice = new Invoice(1, 1);
            // Two copies of the first line are added with 10% ISC: bases 1000 and 500, amounts 100
            // and 50.
            foreach (var (orden, baseIsc) in new[] { (3, 1000m), (4, 500m) })
                invoice.DetalleComprobante.Add(new Dictionary<string, object>(invoice.DetalleComprobante[0], StringComparer.OrdinalIgnoreCase) { ["detalle_orden"] = orden, ["sistema_isc"] = 10m, ["base_isc"] = baseIsc, ["monto_isc"] = baseIsc / 10 });

            var (xml, ns) = Xml(new XmlGenerate("01", "2.1", InvoiceNamespace).CreateDocument(invoice.Comprobante, invoice.DetalleComprobante, invoice.CuotasComprobante));

            // Both ISC lines must fall into a single tax 2000 subtotal: 1000 + 500 = 1500 taxable
            // and 100 + 50 = 150 tax.
            Assert.Equal("1500.00:150.00", string.Join("|", xml.SelectNodes("/u:Invoice/cac:TaxTotal/cac:TaxSubtotal[.//cac:TaxScheme/cbc:ID = '2000']", ns).Cast<XmlNode>()
                .Select(x => $"{Texts(x, "cbc:TaxableAmount", ns)}:{Texts(x, "cbc:TaxAmount", ns)}")));
        }

        [Fact]
        public void XmlGroupsLinesIntoTaxSubtotalsAndCopiesTheIsc()
        {
            var invoice = new Invoice(1, 1);
            var exonerated = invoice.DetalleComprobante[1];
            // The second line is made exonerated with tax 9997 and no IGV, so it must form a
            // subtotal of its own.
            exonerated["codigo_interno_afectacion"] = "E"; exonerated["codigo_tributo"] = "9997"; exonerated["nombre_tributo"] = "EXO"; exonerated["monto_igv"] = 0m;
            var isc = new Dictionary<string, object>(invoice.DetalleComprobante[0], StringComparer.OrdinalIgnoreCase) { ["detalle_orden"] = 3, ["sistema_isc"] = 10m, ["base_isc"] = 1000m, ["monto_isc"] = 100m };
            invoice.DetalleComprobante.Add(isc);

            var (xml, ns) = Xml(new XmlGenerate("01", "2.1", InvoiceNamespace).CreateDocument(invoice.Comprobante, invoice.DetalleComprobante, invoice.CuotasComprobante));

            // IGV lines stay under 1000, the exonerated line forms 9997 with zero tax, and the ISC
            // line adds 2000 with base 1000 and amount 100.
            Assert.Equal("1000:2000.00:360.00|9997:500.00:0.00|2000:1000.00:100.00", string.Join("|", xml.SelectNodes("/u:Invoice/cac:TaxTotal/cac:TaxSubtotal", ns).Cast<XmlNode>()
                .Select(x => $"{Texts(x, ".//cbc:ID", ns)}:{Texts(x, "cbc:TaxableAmount", ns)}:{Texts(x, "cbc:TaxAmount", ns)}")));
            var line = xml.SelectNodes("//cac:InvoiceLine", ns)[2];
            Assert.Equal("1000|2000", Texts(line, "cac:TaxTotal/cac:TaxSubtotal//cac:TaxScheme/cbc:ID", ns));
            // The line's ISC subtotal carries TierRange 02 and no exemption reason code.
            Assert.Equal("02", Texts(line, "cac:TaxTotal/cac:TaxSubtotal[2]/cac:TaxCategory/cbc:TierRange", ns));
            Assert.Equal("", Texts(line, "cac:TaxTotal/cac:TaxSubtotal[2]/cac:TaxCategory/cbc:TaxExemptionReasonCode", ns));
        }

        [Fact]
        public void XmlPutsInstalmentsAfterThePaymentMethodAndAddsTheDetraction()
        {
            var invoice = new Invoice(1, 1);

            var (xml, ns) = Xml(new XmlGenerate("01", "2.1", InvoiceNamespace).CreateDocument(invoice.Comprobante, invoice.DetalleComprobante, invoice.CuotasComprobante));

            // Four PaymentTerms follow the customer party and come before TaxTotal, so the
            // instalments sit right after the payment method.
            Assert.Equal("AccountingCustomerParty PaymentTerms PaymentTerms PaymentTerms PaymentTerms TaxTotal", string.Join(" ", xml.DocumentElement.ChildNodes.Cast<XmlNode>().SkipWhile(x => x.LocalName != "AccountingCustomerParty").Take(6).Select(x => x.LocalName)));
            // The credit total of 1557.60 splits into two equal instalments of 778.80, and the
            // detraction term 037 carries 212.40.
            Assert.Equal("Credito:1557.60|Cuota001:778.80|Cuota002:778.80|037:212.40", string.Join("|", xml.SelectNodes("/u:Invoice/cac:PaymentTerms", ns).Cast<XmlNode>().Select(x => $"{Texts(x, "cbc:PaymentMeansID", ns)}:{Texts(x, "cbc:Amount", ns)}")));
            Assert.Equal("1000 2006", string.Join(" ", xml.SelectNodes("/u:Invoice/cbc:Note", ns).Cast<XmlElement>().Select(x => x.GetAttribute("languageLocaleID"))));
        }

        [Fact]
        public void XmlAddsAdvancesAndKeepsTheGlobalDiscountOnlyWhenItIsNotZero()
        {
            // Document 7 includes an advance: a reference to the advance document, a prepaid
            // payment, and a zero global discount factor.
            var invoice = new Invoice(7, 1);

            var (xml, ns) = Xml(new XmlGenerate("01", "2.1", InvoiceNamespace).CreateDocument(invoice.Comprobante, invoice.DetalleComprobante, invoice.CuotasComprobante));

            Assert.Equal("AdditionalDocumentReference", xml.SelectSingleNode("/u:Invoice/cac:Signature", ns).PreviousSibling.LocalName);
            Assert.Equal("F001-80|02|1", Texts(xml, "//cac:AdditionalDocumentReference/cbc:ID|//cac:AdditionalDocumentReference/cbc:DocumentTypeCode|//cac:AdditionalDocumentReference/cbc:DocumentStatusCode", ns));
            Assert.Equal("1|590.00", Texts(xml, "//cac:PrepaidPayment/cbc:ID|//cac:PrepaidPayment/cbc:PaidAmount", ns));
            // With a zero factor, no AllowanceCharge is written.
            Assert.Null(xml.SelectSingleNode("//cac:AllowanceCharge", ns));

            // A 10% global discount is set on the header only; the lines are left unchanged.
            invoice.Comprobante["factor_dscto_global"] = 0.10m;
            (xml, ns) = Xml(new XmlGenerate("01", "2.1", InvoiceNamespace).CreateDocument(invoice.Comprobante, invoice.DetalleComprobante, invoice.CuotasComprobante));
            Assert.Equal("0.10000", Texts(xml, "/u:Invoice/cac:AllowanceCharge/cbc:MultiplierFactorNumeric", ns));
            // The taxable amount shrinks by the factor: 900.00 is what remains of 1000.00 after
            // 10%.
            Assert.Equal("900.00", Texts(xml, "/u:Invoice/cac:TaxTotal/cac:TaxSubtotal/cbc:TaxableAmount", ns));
        }
    }
}
