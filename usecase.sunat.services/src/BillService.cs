/*
 * Builds SOAP 1.1 envelopes for five operations of one web service, posts each to the same URL
 * with HttpWebRequest, and turns the reply into a ResultSendBill. Each public method fills a
 * template with the stored credentials and its arguments. It parses the result into an
 * XmlDocument, which proves the markup is well formed, and passes its OuterXml to _Send. _Send
 * first rewrites process-wide ServicePointManager settings, then posts UTF-8 bytes and reads
 * either the reply or the error body carried by a WebException. A SOAP fault gives Estado 1, a
 * reply without one gives Estado 3, and a failure with no parseable fault gives Estado 0.
 */
namespace usecase.sunat.services
{
    using System;
    using System.Xml;
    using System.Net;
    using System.Text;
    using System.IO;
    using System.Security;

    /// <summary>
    /// Holds one set of credentials and one endpoint for its lifetime. The fields are only read
    /// after construction, so every call builds its request from the same values.
    /// </summary>
    public class BillService
    {
        /// <summary>
        /// Placed, escaped, into the WS-Security UsernameToken of every envelope; it is set only by
        /// the constructor.
        /// </summary>
        private string _username = "";
        private string _password = "";
        /// <summary>
        /// Endpoint for all five operations, which differ only in the body element of the envelope.
        /// </summary>
        private string _urlWS = "";

        /// <summary>
        /// Rejects null and empty values with ArgumentNullException, even for an empty string, so
        /// an instance never holds a blank credential or URL; whitespace-only values still pass the
        /// check.
        /// </summary>
        public BillService(string username, string password, string urlWS)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username", "El nombre de usuario no puede ser nulo o vacío.");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password", "El password de usuario no puede ser nulo o vacío.");
            }

            if (string.IsNullOrEmpty(urlWS))
            {
                throw new ArgumentNullException("urlWS", "La url del web servicio de Sunat no puede ser nulo o vacío.");
            }

            this._username = username;
            this._password = password;
            this._urlWS = urlWS;
        }

        /// <summary>
        /// Wraps fileName and contentFile in a sendBill body; SunatFacade passes the zip name and
        /// the zip's base64 text. Neither value is checked here, so an empty one is sent as an
        /// empty element.
        /// </summary>
        public ResultSendBill SendBill(string fileName, string contentFile)
        {
            XmlDocument xmlTemplate = this._GetXmlTemplateSendBill(fileName, contentFile);
            return this._Send(xmlTemplate.OuterXml);
        }

        /// <summary>
        /// Same path as SendBill with a sendSummary body; any ticket in the reply stays inside
        /// ResponseXML, because _Send never fills Ticket, and SunatFacade.SendSummary reads it from
        /// there.
        /// </summary>
        public ResultSendBill SendSummary(string fileName, string contentFile)
        {
            XmlDocument xmlTemplate = this._GetXmlTemplateSendSummary(fileName, contentFile);
            return this._Send(xmlTemplate.OuterXml);
        }

        /// <summary>
        /// Asks for the outcome of an earlier request by its ticket; _Send copies statusCode and
        /// statusMessage from the reply when they are present.
        /// </summary>
        public ResultSendBill GetStatus(string ticket)
        {
            XmlDocument xmlTemplate = this._GetXmlTemplateGetStatus(ticket);
            return this._Send(xmlTemplate.OuterXml);
        }

        /// <summary>
        /// Sends the six values to validaCDPcriterios as text with no date or number conversion, so
        /// fechaEmision and importeTotal must already be in the form the service accepts.
        /// </summary>
        public ResultSendBill GetStatusCdr(string rucEmisor, string tipoComprobante, string serieComprobante, string nroComprobante, string fechaEmision, string importeTotal)
        {
            XmlDocument xmlTemplate = this._GetXmlTemplateGetStatusCdr(rucEmisor, tipoComprobante, serieComprobante, nroComprobante, fechaEmision, importeTotal);
            return this._Send(xmlTemplate.OuterXml);
        }

        /// <summary>
        /// Sends a file to verificaCPEarchivo; the text is embedded exactly as given, and no
        /// encoding is done here.
        /// </summary>
        public ResultSendBill GetStatusCdrFile(string fileName, string contentFile)
        {
            XmlDocument xmlTemplate = this._GetXmlTemplateGetStatusCdrFile(fileName, contentFile);
            return this._Send(xmlTemplate.OuterXml);
        }


        #region templates

        /// <summary>
        /// In every template the credentials fill {0} and {1}, and the operation's own arguments
        /// follow from {2}.
        /// </summary>
        private XmlDocument _GetXmlTemplateSendBill(string filename, string contentFile)
        {
            // Values go into the markup by string.Format, escaped for XML, so a value holding '<'
            // or '&' is sent as text, and a value holding '{' or '}' is fine because it is an
            // argument, not the format.
            string xmlTemplate =
            string.Format(@"<soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/' xmlns:ser='http://service.sunat.gob.pe' xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                    <soapenv:Header>
                        <wsse:Security>
                            <wsse:UsernameToken>
                                <wsse:Username>{0}</wsse:Username>
                                <wsse:Password>{1}</wsse:Password>
                            </wsse:UsernameToken>
                        </wsse:Security>
                    </soapenv:Header>
                    <soapenv:Body>
                        <ser:sendBill>
                            <fileName>{2}</fileName>
                            <contentFile>{3}</contentFile>
                        </ser:sendBill>
                    </soapenv:Body>
                </soapenv:Envelope>",
                    SecurityElement.Escape(_username),
                    SecurityElement.Escape(_password),
                    SecurityElement.Escape(filename),
                    SecurityElement.Escape(contentFile)
            );

            // Parsing here makes a malformed template throw XmlException before any network call;
            // _Send sends the parsed document's OuterXml, not the formatted string.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);
            return doc;
        }

        private XmlDocument _GetXmlTemplateSendSummary(string filename, string contentFile)
        {
            // Identical to the sendBill template apart from the sendSummary body element.
            string xmlTemplate =
            string.Format(@"<soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/' xmlns:ser='http://service.sunat.gob.pe' xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                    <soapenv:Header>
                        <wsse:Security>
                            <wsse:UsernameToken>
                                <wsse:Username>{0}</wsse:Username>
                                <wsse:Password>{1}</wsse:Password>
                            </wsse:UsernameToken>
                        </wsse:Security>
                    </soapenv:Header>
                    <soapenv:Body>
                        <ser:sendSummary>
                            <fileName>{2}</fileName>
                            <contentFile>{3}</contentFile>
                        </ser:sendSummary>
                    </soapenv:Body>
                </soapenv:Envelope>",
                    SecurityElement.Escape(_username),
                    SecurityElement.Escape(_password),
                    SecurityElement.Escape(filename),
                    SecurityElement.Escape(contentFile)
            );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);
            return doc;
        }

        private XmlDocument _GetXmlTemplateGetStatus(string ticket)
        {
            // Only the ticket goes in the body; the header is the same UsernameToken used by the
            // other templates.
            string xmlTemplate =
            string.Format(@"<soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/' xmlns:ser='http://service.sunat.gob.pe' xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                    <soapenv:Header>
                        <wsse:Security>
                            <wsse:UsernameToken>
                                <wsse:Username>{0}</wsse:Username>
                                <wsse:Password>{1}</wsse:Password>
                            </wsse:UsernameToken>
                        </wsse:Security>
                    </soapenv:Header>
                    <soapenv:Body>
                        <ser:getStatus>
                            <ticket>{2}</ticket>
                        </ser:getStatus>
                    </soapenv:Body>
                </soapenv:Envelope>",
                    SecurityElement.Escape(_username),
                    SecurityElement.Escape(_password),
                    SecurityElement.Escape(ticket)
            );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);
            return doc;
        }

        /// <summary>
        /// Besides the six arguments, the body carries fixed values: tipoDocIdReceptor is always
        /// '-', and numeroDocIdReceptor and nroAutorizacion are always empty elements.
        /// </summary>
        private XmlDocument _GetXmlTemplateGetStatusCdr(string rucEmisor, string tipoComprobante, string serieComprobante, string nroComprobante, string fechaEmision, string importeTotal)
        {
            // Attribute values are single-quoted, and the arguments are escaped as element text.
            string xmlTemplate =
            string.Format(@"<soapenv:Envelope xmlns:ser='http://service.sunat.gob.pe' 
                xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/'
                xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                   <soapenv:Header>
                      <wsse:Security>
                         <wsse:UsernameToken>
                          <wsse:Username>{0}</wsse:Username>
                            <wsse:Password>{1}</wsse:Password>
                         </wsse:UsernameToken>
                      </wsse:Security>
                   </soapenv:Header>
                   <soapenv:Body>
                      <ser:validaCDPcriterios>
                         <rucEmisor>{2}</rucEmisor>
                         <tipoCDP>{3}</tipoCDP>
                         <serieCDP>{4}</serieCDP>
                         <numeroCDP>{5}</numeroCDP>
                         <tipoDocIdReceptor>-</tipoDocIdReceptor>
                         <numeroDocIdReceptor></numeroDocIdReceptor>
                         <fechaEmision>{6}</fechaEmision>
                         <importeTotal>{7}</importeTotal>
                         <nroAutorizacion></nroAutorizacion>
                      </ser:validaCDPcriterios>
                   </soapenv:Body>
            </soapenv:Envelope>",
                SecurityElement.Escape(_username),
                SecurityElement.Escape(_password),
                SecurityElement.Escape(rucEmisor),
                SecurityElement.Escape(tipoComprobante),
                SecurityElement.Escape(serieComprobante),
                SecurityElement.Escape(nroComprobante),
                SecurityElement.Escape(fechaEmision),
                SecurityElement.Escape(importeTotal)
            );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);
            return doc;
        }

        private XmlDocument _GetXmlTemplateGetStatusCdrFile(string fileName, string contentFileBase64)
        {
            // Escaping leaves base64 text unchanged, since its characters include no '<', '>', '&'
            // or quotes.
            string xmlTemplate =
            string.Format(@"<soapenv:Envelope xmlns:ser='http://service.sunat.gob.pe' 
                xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/'
                xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                   <soapenv:Header>
                      <wsse:Security>
                         <wsse:UsernameToken>
                          <wsse:Username>{0}</wsse:Username>
                            <wsse:Password>{1}</wsse:Password>
                         </wsse:UsernameToken>
                      </wsse:Security>
                   </soapenv:Header>
                   <soapenv:Body>
                      <ser:verificaCPEarchivo>
                         <nombre>{2}</nombre>
                         <archivo>{3}</archivo>
                      </ser:verificaCPEarchivo>
                   </soapenv:Body>
            </soapenv:Envelope>",
                SecurityElement.Escape(_username),
                SecurityElement.Escape(_password),
                SecurityElement.Escape(fileName),
                SecurityElement.Escape(contentFileBase64)
            );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);
            return doc;
        }

        #endregion

        #region private methods


        /// <summary>
        /// ContentLength is the UTF-8 byte count computed in _Send, not the character count, so 'ñ'
        /// counts as two; exactly that many bytes must then be written to the request stream.
        /// </summary>
        private HttpWebRequest _CreateHttpWebRequest(byte[] data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_urlWS);
            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";
            request.ContentLength = data.Length;

            return request;
        }

        /// <summary>
        /// These are static ServicePointManager options, so they apply to every HttpWebRequest in
        /// the application domain, not only this class, and they are set again before each send.
        /// </summary>
        private void _ChangeServicePointManager()
        {
            ServicePointManager.UseNagleAlgorithm = true;
            // Turns off the Expect: 100-continue handshake, so the body is sent with the headers
            // instead of waiting for an interim reply from the server.
            ServicePointManager.Expect100Continue = false;
            // Server certificates are also checked against their revocation lists.
            ServicePointManager.CheckCertificateRevocationList = true;
            // Accepts the server certificate only when default validation reported no name
            // mismatch, chain error or missing certificate.
            ServicePointManager.ServerCertificateValidationCallback
                   = delegate
                   (
                      Object sender,
                      System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                      System.Security.Cryptography.X509Certificates.X509Chain chain,
                      System.Net.Security.SslPolicyErrors sslPolicyErrors)
                   {
                       return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                   };

            // Assignment replaces the whole set of enabled protocols, so from here on only TLS 1.2
            // is offered, and a handshake failure shows up as a WebException in _Send.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Posts one envelope and classifies the reply. A 2xx reply is parsed directly. A
        /// non-success status makes GetResponse throw WebException, and its body, such as a SOAP
        /// fault sent with HTTP 500, is parsed in the catch block. Other exceptions reach the
        /// caller, for example an XmlException from a non-XML 2xx body.
        /// </summary>
        private ResultSendBill _Send(string xmlTemplate)
        {
            // Starts with Estado 0 and an empty ResponseXML; the Estado 0 branch below leaves
            // ResponseXML in that state.
            ResultSendBill result = new ResultSendBill();

            // Runs before the request is created, so the connection it opens uses these protocol
            // and certificate settings.
            _ChangeServicePointManager();

            // Encoding.GetBytes writes no byte-order mark, so the body starts directly with the
            // envelope.
            byte[] data = Encoding.UTF8.GetBytes(xmlTemplate);

            try
            {
                HttpWebRequest request = _CreateHttpWebRequest(data);
                // The request stream is closed when Write returns or throws.
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);

                // actual web method call
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream strmResponse = response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(strmResponse, Encoding.UTF8))
                        {
                            // The whole reply is read as UTF-8 and parsed; a non-XML body throws
                            // here, and this method does not catch that.
                            string responseString = streamReader.ReadToEnd();
                            XmlDocument xmlResponse = new XmlDocument();
                            xmlResponse.LoadXml(responseString);

                            XmlNode xmlFaultCode = null;
                            XmlNode xmlFaultString = null;
                            XmlNode xmlMessage = null;

                            // GetElementsByTagName matches the qualified name, so only unprefixed
                            // faultcode, faultstring and message elements are found, and the first
                            // one in document order is used.
                            if (xmlResponse.GetElementsByTagName("faultcode").Count > 0)
                            {
                                xmlFaultCode = xmlResponse.GetElementsByTagName("faultcode").Item(0);
                            }

                            if (xmlResponse.GetElementsByTagName("faultstring").Count > 0)
                            {
                                xmlFaultString = xmlResponse.GetElementsByTagName("faultstring").Item(0);
                            }

                            if (xmlResponse.GetElementsByTagName("message").Count > 0)
                            {
                                xmlMessage = xmlResponse.GetElementsByTagName("message").Item(0);
                            }

                            //primer caso - hay fallos por lo tanto NO hay applicationResponse
                            if (xmlFaultCode != null)
                            {
                                // Joins the parts with '|': code C and string S give 'C|S', and
                                // with a message M present the text becomes 'C|S|M'.
                                string responseText = String.Format("{0}|{1}", xmlFaultCode.InnerText, xmlFaultString.InnerText);
                                if (xmlMessage != null)
                                {
                                    responseText = String.Format("{0}|{1}|{2}", xmlFaultCode.InnerText, xmlFaultString.InnerText, xmlMessage.InnerText);
                                }

                                // A fault inside a 2xx reply is handled like one in an error
                                // reply: Estado 1, with the whole response kept.
                                result.Estado = 1;
                                result.ResponseXML = xmlResponse;
                                result.StatusCode = xmlFaultCode.InnerText;
                                result.StatusMessage = xmlFaultString.InnerText;
                                result.ResponseText = responseText;
                            }
                            else //no hay faults
                            {
                                // Every reply without a faultcode becomes Estado 3 with an
                                // approval text and the current local time, for every operation
                                // including sendSummary and getStatus; SunatFacade then inspects
                                // ResponseXML to decide what to do.
                                result.Estado = 3;
                                result.ResponseXML = xmlResponse;
                                result.ResponseText = "CDR Aprobado " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                                // When statusCode or statusMessage is absent, the property keeps
                                // its empty-string default.
                                if (xmlResponse.GetElementsByTagName("statusCode").Item(0) != null)
                                {
                                    result.StatusCode = xmlResponse.GetElementsByTagName("statusCode").Item(0).InnerText;
                                }
                                if (xmlResponse.GetElementsByTagName("statusMessage").Item(0) != null)
                                {
                                    result.StatusMessage = xmlResponse.GetElementsByTagName("statusMessage").Item(0).InnerText;
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException webExc)
            {
                // Starts empty, so when there is no body, or the body is not XML, the lookups
                // below find nothing and the code takes the Estado 0 branch.
                var xmlFallo = new System.Xml.XmlDocument();
                string s = "";
                // Response is null when no HTTP reply arrived, for example after a name resolution
                // failure, a refused connection or a timeout; nothing is read then.
                using (HttpWebResponse response = webExc.Response as HttpWebResponse)
                {
                    if (response != null)
                    {
                        using (Stream streamError = response.GetResponseStream())
                        {
                            // No encoding is given, so the reader uses UTF-8 unless the body
                            // starts with a byte-order mark for another encoding.
                            using (StreamReader strmError = new StreamReader(streamError))
                            {
                                s = strmError.ReadToEnd();
                                // A non-XML error body, such as an HTML page, leaves xmlFallo
                                // empty, and the code falls through to Estado 0.
                                try { xmlFallo.LoadXml(s); } catch (XmlException) { }
                            }
                        }
                    }
                }

                XmlNode xmlFaultCode = null;
                XmlNode xmlFaultString = null;
                XmlNode xmlMessage = null;

                if (xmlFallo.GetElementsByTagName("faultcode").Count > 0)
                {
                    xmlFaultCode = xmlFallo.GetElementsByTagName("faultcode").Item(0);
                }

                if (xmlFallo.GetElementsByTagName("faultstring").Count > 0)
                {
                    xmlFaultString = xmlFallo.GetElementsByTagName("faultstring").Item(0);
                }

                if (xmlFallo.GetElementsByTagName("message").Count > 0)
                {
                    xmlMessage = xmlFallo.GetElementsByTagName("message").Item(0);
                }

                string responseText = "";
                // Uses the same '|' joining as the success path, but ResponseText is assigned
                // once, after the branch.
                if (xmlFaultCode != null)
                {
                    responseText = String.Format("{0}|{1}", xmlFaultCode.InnerText, xmlFaultString.InnerText);
                    if (xmlMessage != null)
                    {
                        responseText = String.Format("{0}|{1}|{2}", xmlFaultCode.InnerText, xmlFaultString.InnerText, xmlMessage.InnerText);
                    }

                    // ResponseXML is replaced only in this branch; in the Estado 0 branch it stays
                    // the empty document, so it holds nothing to inspect then.
                    result.Estado = 1;
                    result.ResponseXML = xmlFallo;
                    result.StatusCode = xmlFaultCode.InnerText;
                    result.StatusMessage = xmlFaultString.InnerText;

                }
                else
                {
                    // Reached both when no HTTP reply arrived and when the error body had no
                    // faultcode; the body text read into s is not kept in the result.
                    responseText = "Ha ocurrido un error al conectar con SUNAT vuelva a intentarlo.";
                    result.Estado = 0;
                }

                result.ResponseText = responseText;
            }

            return result;
        }

        #endregion
    }
}
