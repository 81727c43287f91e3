/*
 * Runs file-based workflows around BillService. SendBill and SendSummary zip an XML file beside
 * itself, send the zip as base64, and delete the zip on every path; GetStatus queries by ticket.
 * Replies become files next to the input: a returned CDR is extracted through
 * CDR.ExtractFromBase64, and other replies are saved as copies prefixed with 'E-' or 'T-'. Any
 * exception is caught and reported as Estado 0 rather than thrown.
 */
namespace usecase.sunat.services
{
    using System;
    using System.IO;
    using System.Xml;

    public static class SunatFacade
    {

        /// <summary>
        /// For input dir/inv.xml the zip is dir/inv.zip and the name sent is 'inv.zip'. When
        /// BillService returns Estado 0, its result is returned as is and no file is written.
        /// </summary>
        public static ResultSendBill SendBill(string usuarioSunat, string claveSunat, string urlWSSunat, string rutaArchivoXml)
        {
            string fileName = "";
            string fileNameTemp = "";
            string urlXmlErrorFile = "";            
            ResultSendBill result = new ResultSendBill();

            try
            {
                fileName = Path.GetFileNameWithoutExtension(rutaArchivoXml) + ".zip";
                fileNameTemp = Path.Combine(Path.GetDirectoryName(rutaArchivoXml), fileName);
                // A leftover zip from an earlier run is removed, so Compress starts with no file
                // at that path.
                if (File.Exists(fileNameTemp))
                {
                    File.Delete(fileNameTemp);
                }

                Zip.Compress(fileNameTemp, new string[] { rutaArchivoXml });


                var billService = new BillService(usuarioSunat, claveSunat, urlWSSunat);
                // The zip is read back whole and base64-encoded, so the envelope carries about
                // four thirds of the zip's size.
                string contentFile = Convert.ToBase64String(File.ReadAllBytes(fileNameTemp));
                result = billService.SendBill(fileName, contentFile);


                XmlDocument xmlResponse = result.ResponseXML;
                if (result.Estado != 0)
                {
                    // No applicationResponse means no CDR. The reply, fault or not, is saved as
                    // 'E-' plus the input name, for example dir/E-inv.xml, and reported as Estado
                    // 1.
                    if (xmlResponse.GetElementsByTagName("applicationResponse").Item(0) == null)
                    {
                        urlXmlErrorFile = Path.Combine(Path.GetDirectoryName(rutaArchivoXml), "E-" + Path.GetFileName(rutaArchivoXml));

                        if (!Directory.Exists(Path.GetDirectoryName(urlXmlErrorFile)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(urlXmlErrorFile));
                        }

                        if (File.Exists(urlXmlErrorFile))
                        {
                            File.Delete(urlXmlErrorFile);
                        }

                        xmlResponse.Save(urlXmlErrorFile);

                        XmlNode xmlFaultCode = xmlResponse.GetElementsByTagName("faultcode").Item(0);
                        XmlNode xmlFaultString = xmlResponse.GetElementsByTagName("faultstring").Item(0);
                        XmlNode xmlMessage = xmlResponse.GetElementsByTagName("message").Item(0);
                        // This text is used only when the reply has no faultcode element.
                        string error = "El comprobante ha sido observado.";
                        if (xmlFaultCode != null)
                        {
                            error = String.Format("{0}|{1}", xmlFaultCode.InnerText, xmlFaultString.InnerText);
                            if (xmlMessage != null)
                            {
                                error = String.Format("{0}|{1}|{2}", xmlFaultCode.InnerText, xmlFaultString.InnerText, xmlMessage.InnerText);
                            }
                        }

                        result.Estado = 1;
                        result.ResponseText = error;
                        result.PathXML = urlXmlErrorFile;
                    }

                    // This check and the one above are exclusive, because the block above does not
                    // change xmlResponse.
                    if (xmlResponse.GetElementsByTagName("applicationResponse").Item(0) != null) //Hay cdr por lo tanto contiene el mensaje de que el comprobante se ha enviado correctamente!!!
                    {
                        if (File.Exists(fileNameTemp))
                        {
                            File.Delete(fileNameTemp);
                        }

                        // The CDR is the base64 text of applicationResponse. Its result replaces
                        // the service result, so StatusCode and ResponseXML from the reply are
                        // dropped, and PathXML points to the extracted XML.
                        result = CDR.ExtractFromBase64(xmlResponse.GetElementsByTagName("applicationResponse").Item(0).InnerText, Path.GetDirectoryName(fileNameTemp));
                    }
                }
            }
            catch (Exception ex)
            {
                if (File.Exists(fileNameTemp))
                {
                    File.Delete(fileNameTemp);
                }

                result.Estado = 0;
                // Unlike SendSummary and GetStatus, this appends the stack trace after a '|'.
                result.ResponseText = ex.Message + "|" + ex.StackTrace;
            }

            // Runs on every path, so the zip is removed before returning whether the call
            // succeeded or threw.
            if (File.Exists(fileNameTemp))
            {
                File.Delete(fileNameTemp);
            }

            return result;
        }

        /// <summary>
        /// Uses the same zip and send steps as SendBill, but here the reply is expected to carry a
        /// ticket for a later GetStatus call rather than a CDR.
        /// </summary>
        public static ResultSendBill SendSummary(string usuarioSunat, string claveSunat, string urlWSSunat, string rutaArchivoXml)
        {
            string fileName = "";
            string fileNameTemp = "";
            string nameFileOriginalXML = "";
            string nameFileProcesadoXML = "";
            string urlXmlErrorFile = "";

            var result = new ResultSendBill();

            try
            {
                fileName = Path.GetFileNameWithoutExtension(rutaArchivoXml) + ".zip";
                fileNameTemp = Path.Combine(Path.GetDirectoryName(rutaArchivoXml), fileName);
                if (File.Exists(fileNameTemp))
                {
                    File.Delete(fileNameTemp);
                }

                Zip.Compress(fileNameTemp, new string[] { rutaArchivoXml });

                var billService = new BillService(usuarioSunat, claveSunat, urlWSSunat);

                string contentFile = Convert.ToBase64String(File.ReadAllBytes(fileNameTemp));
                result = billService.SendSummary(fileName, contentFile);

                XmlDocument xmlRespuesta = result.ResponseXML;
                if (result.Estado != 0)
                {

                    if (File.Exists(fileNameTemp))
                    {
                        File.Delete(fileNameTemp);
                    }

                    // The reply is saved as 'T-' plus the input base name and '.xml', so
                    // dir/sum.xml gives dir/T-sum.xml, whether or not it holds a ticket; Save
                    // overwrites an existing file.
                    nameFileOriginalXML = Path.GetFileNameWithoutExtension(rutaArchivoXml) + ".xml";
                    nameFileProcesadoXML = Path.Combine(Path.GetDirectoryName(rutaArchivoXml), "T-" + nameFileOriginalXML);
                    xmlRespuesta.Save(nameFileProcesadoXML);

                    // No ticket element means the summary was not taken. The fault parts are
                    // joined with '|' as in BillService, or a fixed rejection text is used.
                    if (xmlRespuesta.GetElementsByTagName("ticket").Item(0) == null)
                    {
                        XmlNode xmlFaultCode = xmlRespuesta.GetElementsByTagName("faultcode").Item(0);
                        XmlNode xmlFaultString = xmlRespuesta.GetElementsByTagName("faultstring").Item(0);
                        XmlNode xmlMessage = xmlRespuesta.GetElementsByTagName("message").Item(0);
                        string error = "El comprobante ha sido rechazado.";
                        if (xmlFaultCode != null)
                        {
                            error = String.Format("{0}|{1}", xmlFaultCode.InnerText, xmlFaultString.InnerText);
                            if (xmlMessage != null)
                            {
                                error = String.Format("{0}|{1}|{2}", xmlFaultCode.InnerText, xmlFaultString.InnerText, xmlMessage.InnerText);
                            }
                        }

                        result.Estado = 1;
                        result.ResponseText = error;
                        result.Ticket = "";
                    }
                    else
                    {
                        // The ticket is what a caller passes to GetStatus later to fetch the
                        // result.
                        var ticket = xmlRespuesta.GetElementsByTagName("ticket").Item(0).InnerText;
                       
                        result.Estado = 3;
                        result.ResponseText = "Ticket Generado " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        result.Ticket = ticket;
                    }
                    result.PathXML = nameFileProcesadoXML;
                }
            }
            catch (Exception ex)
            {
                if (File.Exists(fileNameTemp))
                {
                    File.Delete(fileNameTemp);
                }

                result.Estado = 0;
                // Only the exception message is kept here.
                result.ResponseText = ex.Message;
            }

            if (File.Exists(fileNameTemp))
            {
                File.Delete(fileNameTemp);
            }

            return result;
        }

        /// <summary>
        /// The file at rutaArchivoXml is not read; only its folder and file name are used to place
        /// the extracted CDR and the 'E-' copy of the reply.
        /// </summary>
        public static ResultSendBill GetStatus(string usuarioSunat, string claveSunat, string urlWSSunat, string rutaArchivoXml, string ticket)
        {
            ResultSendBill result = new ResultSendBill();
            try
            {
                var billService = new BillService(usuarioSunat, claveSunat, urlWSSunat);
                result = billService.GetStatus(ticket);
                XmlDocument xmlRespuesta = result.ResponseXML;

                if (result.Estado != 0)
                {

                    // Without a content element there is no CDR, so the reply is saved and
                    // reported as Estado 1, as in a rejected SendBill.
                    if (xmlRespuesta.GetElementsByTagName("content").Item(0) == null) //no hay content
                    {
                        string nomFileXML = Path.Combine(Path.GetDirectoryName(rutaArchivoXml), "E-" + Path.GetFileName(rutaArchivoXml));

                        if (!Directory.Exists(Path.GetDirectoryName(nomFileXML)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(nomFileXML));
                        }

                        if (File.Exists(nomFileXML))
                        {
                            File.Delete(nomFileXML);
                        }

                        xmlRespuesta.Save(nomFileXML);

                        XmlNode xmlFaultCode = xmlRespuesta.GetElementsByTagName("faultcode").Item(0);
                        XmlNode xmlFaultString = xmlRespuesta.GetElementsByTagName("faultstring").Item(0);
                        XmlNode xmlMessage = xmlRespuesta.GetElementsByTagName("message").Item(0);
                        string error = "El comprobante ha sido observado.";
                        if (xmlFaultCode != null)
                        {
                            error = String.Format("{0}|{1}", xmlFaultCode.InnerText, xmlFaultString.InnerText);
                            if (xmlMessage != null)
                            {
                                error = String.Format("{0}|{1}|{2}", xmlFaultCode.InnerText, xmlFaultString.InnerText, xmlMessage.InnerText);
                            }
                        }

                        result.Estado = 1;
                        result.ResponseText = error;
                        result.PathXML = nomFileXML;
                    }

                    if (xmlRespuesta.GetElementsByTagName("content").Item(0) != null) //Hay cdr por lo tanto contiene el mensaje de que el comprobante se ha enviado correctamente!!!
                    {
                        string statusCode = xmlRespuesta.GetElementsByTagName("statusCode").Item(0).InnerText;

                        // The CDR is extracted into the input file's folder, and the returned
                        // object replaces result.
                        result = CDR.ExtractFromBase64(xmlRespuesta.GetElementsByTagName("content").Item(0).InnerText, Path.GetDirectoryName(rutaArchivoXml));
                        
                        string nomFileXML = Path.Combine(Path.GetDirectoryName(rutaArchivoXml), "E-" + Path.GetFileName(rutaArchivoXml));
                        
                        if (!Directory.Exists(Path.GetDirectoryName(nomFileXML)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(nomFileXML));
                        }
                        
                        if (File.Exists(nomFileXML))
                        {
                            File.Delete(nomFileXML);
                        }
                        
                        // The raw reply is saved as well, and PathXML is then overwritten with
                        // this file. The caller gets the path of the 'E-' copy, while Estado and
                        // ResponseText come from the CDR.
                        xmlRespuesta.Save(nomFileXML);
                        result.PathXML = nomFileXML;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from BillService, CDR extraction or file access all end here; result
                // may already hold values set before the throw, and only Estado and ResponseText
                // are overwritten.
                result.Estado = 0;
                result.ResponseText = ex.Message;
            }
            return result;
        }
    }
}
