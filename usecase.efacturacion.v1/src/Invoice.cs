/*
 * Loads one voucher by voucher id and issuer id from stored scripts: a header row, detail lines,
 * instalments and advances. It then produces the voucher's XML, its PDF, and a CDR obtained by
 * sending the XML through SunatFacade, emails the files, and writes the outcome back to the
 * COMPROBANTE row. The header dictionary, the three path fields, Estado and UltimoError are shared
 * state: the Generar methods set them and ActualizarComprobante or ActualizarPaths persist them,
 * so writes belong after generation. CDR needs the XML path and generates it when empty, and
 * EnviarEmail likewise fills a missing XML or PDF first. The nested Jobs class runs these steps in
 * order for rows selected by state.
 */
using domain.files;
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Drawing;
using QRCoder;
using System.Linq;
using usecase.sunat.services;
using usecase.efacturacion.v1.Entities;
using usecase.efacturacion.v1.Helper;
using global.helper;

namespace usecase.efacturacion.v1
{
    /// <summary>
    /// The constructor loads all data. Later calls read from and write to the same in-memory
    /// dictionaries and fields, so one instance stands for one voucher.
    /// </summary>
    public class Invoice
    {
        /// <summary>
        /// Both QR methods reuse this one ResultQR instance, so every call overwrites base64 and
        /// image in the object that earlier calls returned.
        /// </summary>
        private ResultQR _DocumentoQR = new ResultQR();
        /// <summary>
        /// Header columns keyed by name. It stays empty when the header query returns no rows, and
        /// then indexer lookups in later methods throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, object> _comprobante = new Dictionary<string, object>();
        /// <summary>
        /// Detail lines from the detail script, plus one synthetic row per advance appended by
        /// RecuperarComprobante.
        /// </summary>
        private List<Dictionary<string, object>> _detalleComprobante = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> _cuotasComprobante = new List<Dictionary<string, object>>();
        /// <summary>
        /// Stays -1 unless the header carries cod_estado_comprobante. GenerarXML and GenerarCDR set
        /// it to 0 on failure, and GenerarCDR sets it to 3 when the send result reports 3.
        /// </summary>
        private int _Estado = -1;
        /// <summary>
        /// The three paths start from the stored row and are replaced by the Generar methods. An
        /// empty string means none, and GenerarCDR and EnviarEmail test Length to decide whether to
        /// generate first.
        /// </summary>
        private string _GeneratePathArchivoXml = "";
        private string _GeneratePathArchivoPdf = "";
        private string _GeneratePathArchivoCDR = "";
        /// <summary>
        /// Holds the message of the most recent failure or send response. GenerarXML clears it on
        /// success; the other methods only overwrite it.
        /// </summary>
        private string _UltimoError = "";
        /// <summary>
        /// The field initializer runs before the constructor body, so construction always loads
        /// with this default name. Assigning it afterwards affects only later calls. The RUC
        /// lookup, GenerarQRLocal and ActualizarEstadoVentaSolver use a default DataConfig.Server
        /// and do not read it.
        /// </summary>
        public string ConnectionDB = "SRVSQL_FTE";
        /// <summary>
        /// Full result of the last successful PDF creation. A failed GenerarPDF leaves the previous
        /// value here.
        /// </summary>
        private FormatResult _archivoPDF = new FormatResult();
        /// <summary>
        /// Null until RecuperarParametros gets an error-free response. GenerarXML reads it through
        /// null-conditional lookups.
        /// </summary>
        private IQueryable<Parametro> _parametros;

        public string GeneratePathArchivoXml { get { return _GeneratePathArchivoXml; } set { _GeneratePathArchivoXml = value; } }
        public string GeneratePathArchivoPdf { get { return _GeneratePathArchivoPdf; } set { _GeneratePathArchivoPdf = value; } }
        public string GeneratePathArchivoCDR { get { return _GeneratePathArchivoCDR; } set { _GeneratePathArchivoCDR = value; } }
        public string UltimoError { get { return _UltimoError; } set { _UltimoError = value; } }
        public int Estado { get { return _Estado; } set { _Estado = value; } }
        public Dictionary<string, object> Comprobante { get { return _comprobante; } set { _comprobante = value; } }
        public List<Dictionary<string, object>> DetalleComprobante { get { return _detalleComprobante; } set { _detalleComprobante = value; } }
        public List<Dictionary<string, object>> CuotasComprobante { get { return _cuotasComprobante; } set { _cuotasComprobante = value; } }
        public FormatResult ArchivoPDF { get { return _archivoPDF; } }
        
        /// <summary>
        /// Runs the parameter load and then the voucher load. It seeds the paths and the state from
        /// header columns, and each column is guarded because the header may be missing.
        /// </summary>
        public Invoice(int id, int id_emisor = 1)
        {
            // The two loads do not depend on each other. A failed parameter query leaves
            // _parametros null without stopping the voucher load.
            RecuperarParametros();
            RecuperarComprobante(id, id_emisor);
            // With no header row, none of these keys exist, so the paths stay "" and Estado stays
            // -1.
            if (Comprobante.ContainsKey("ruta_archivo_xml"))
                _GeneratePathArchivoXml = Comprobante["ruta_archivo_xml"].ToString();
            if (Comprobante.ContainsKey("ruta_archivo_pdf"))
                _GeneratePathArchivoPdf = Comprobante["ruta_archivo_pdf"].ToString();
            if (Comprobante.ContainsKey("ruta_archivo_cdr"))
                _GeneratePathArchivoCDR = Comprobante["ruta_archivo_cdr"].ToString();
            // The state is parsed from its string form, so a non-numeric value throws out of the
            // constructor.
            if (Comprobante.ContainsKey("cod_estado_comprobante"))
                _Estado = Convert.ToInt32(Comprobante["cod_estado_comprobante"].ToString());
        }
        /// <summary>
        /// Reads the whole parametro table into memory, one Parametro per row, with the columns ID,
        /// CODIGO, VALOR and DESCRIPCION. When the response has errors, _parametros keeps its
        /// previous value.
        /// </summary>
        public void RecuperarParametros()
        {
            DataConfig.Server serverConfig = new DataConfig.Server();
            serverConfig.name_connectionStrings = ConnectionDB;
            DataSQL clientDB = new DataSQL(serverConfig);
            DBResponse dbresponse;
            dbresponse = clientDB.RunQuery("select * from parametro", null, CommandType.Text);
            if (dbresponse.Errors.Count == 0)
            {
                List<Parametro> parametros = new List<Parametro>();
                List<Dictionary<string, object>> result = dbresponse.result.rows;
                foreach (Dictionary<string, object> row in result)
                {
                    parametros.Add(new Parametro
                    {
                        Id = Convert.ToInt32(row["ID"]),
                        Codigo = row["CODIGO"].ToString(),
                        Valor = row["VALOR"].ToString(),
                        Descripcion = row["DESCRIPCION"].ToString()
                    });
                }
                // AsQueryable over a List runs later LINQ queries in memory, so the FirstOrDefault
                // lookups in GenerarXML scan this list.
                _parametros = parametros.AsQueryable<Parametro>();
            }
        }
        
        /// <summary>
        /// Issues four scripted queries with the same comprobante and emisor items: header, detail,
        /// instalments and advances. All four run before any result is inspected. It then fills the
        /// instance fields from whichever queries returned rows.
        /// </summary>
        public void RecuperarComprobante(int id, int id_emisor = 1)
        {
            DataConfig.Server serverConfig = new DataConfig.Server();
            serverConfig.name_connectionStrings = ConnectionDB;
            DataSQL clientDB = new DataSQL(serverConfig);
            DBRequest dbrequest;
            DBResponse dbresponse;
            dbrequest = new DBRequest()
            {
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_cabecera_comprobante_fte"},
                new DBRequest.ItemDBRequest(){name="comprobante",value=id},
                new DBRequest.ItemDBRequest(){name="emisor",value=id_emisor}}
            };
            dbresponse = clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 1);
            dbrequest = new DBRequest()
            {
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_detalle_comprobante_fte"},
                new DBRequest.ItemDBRequest(){name="comprobante",value=id},
                new DBRequest.ItemDBRequest(){name="emisor",value=id_emisor}}
            };
            DBResponse dbresponseDetalle = clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 1);
            dbrequest = new DBRequest()
            {
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_cuotas_comprobante_fte"},
                new DBRequest.ItemDBRequest(){name="comprobante",value=id},
                new DBRequest.ItemDBRequest(){name="emisor",value=id_emisor}}
            };
            DBResponse dbresponseCuotas = clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 1);
            dbrequest = new DBRequest()
            {
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_anticipos_comprobante_fte"},
                new DBRequest.ItemDBRequest(){name="comprobante",value=id},
                new DBRequest.ItemDBRequest(){name="emisor",value=id_emisor}}
            };
            DBResponse dbresponseAnticipos = clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 1);
            // Only the first header row is used. Zero rows leave Comprobante as it was.
            if (dbresponse.result.rowsCount != 0)
            {
                Comprobante = dbresponse.result.rows[0];
                // When the buyer name is empty and the identity document type is "6", name and
                // address are looked up by the buyer's document number. This lookup uses a default
                // server configuration rather than ConnectionDB.
                if (Comprobante["cliente_razon_social_comprobante"].ToString().Length == 0 && Comprobante["cliente_tipo_doc_identidad_comprobante"].ToString() == "6")
                {
                    clientDB = new DataSQL(new DataConfig.Server());
                    dbrequest = new DBRequest()
                    {
                        items = new List<DBRequest.ItemDBRequest>(){
                        new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_ruc_comprobante_fte"},
                        new DBRequest.ItemDBRequest(){name="RUC",value=Comprobante["cliente_nro_doc_identidad_comprobante"].ToString()}}
                    };
                    DBResponse dbresponseRUC = clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 1);
                    // The first result row overwrites both name and address. ActualizarComprobante
                    // later writes them to NOMBRE_ADQUIRENTE and DOMICILIO_FISCAL_ADQUIRENTE. With
                    // no row, both keep the header values.
                    if (dbresponseRUC.result.rowsCount != 0)
                    {
                        Comprobante["cliente_razon_social_comprobante"] = dbresponseRUC.result.rows[0]["RAZON_SOCIAL"];
                        Comprobante["cliente_direccion_comprobante"] = dbresponseRUC.result.rows[0]["DIRECCION"];
                    }
                }
            }
            // Zero-row results keep the current lists. A reload on the same instance therefore
            // keeps the old lines when the new query returns none.
            if (dbresponseDetalle.result.rowsCount != 0)
                DetalleComprobante = dbresponseDetalle.result.rows;
            if (dbresponseCuotas.result.rowsCount != 0)
                CuotasComprobante = dbresponseCuotas.result.rows;
            // Advance rows are stored raw under lista_anticipos in the header and are also
            // appended as detail lines. This happens even when no header row loaded, in which case
            // the key goes into the empty dictionary.
            if (dbresponseAnticipos.result.rowsCount != 0)
            {
                List<Dictionary<string, object>> anticipos = dbresponseAnticipos.result.rows;
                Comprobante["lista_anticipos"] = anticipos;
                foreach (Dictionary<string, object> anticipo in anticipos)
                {
                    // detalle_orden is computed before each Add. With 3 detail lines, the first
                    // advance gets 4 and the next gets 5; with no detail rows, numbering starts at
                    // 1. Quantity is 1, the unit price and discount are "0.00", and MONTO_PDF
                    // becomes the line value.
                    DetalleComprobante.Add(new Dictionary<string, object>()
                    {
                        ["detalle_orden"] = DetalleComprobante.Count + 1,
                        ["cod_producto"] = "-",
                        ["descripcion"] = anticipo["DESCRIPCION_PDF"].ToString(),
                        ["tipo_unidad_medida"] = "-",
                        ["tipo_unidad_medida_nombre"] = "-",
                        ["cantidad"] = 1,
                        ["precio_venta_unitario_pdf"] = "0.00",
                        ["monto_dscto_pdf"] = "0.00",
                        ["valor_venta_pdf"] = anticipo["MONTO_PDF"].ToString(),
                        ["tipo_detalle"] = "anticipo"
                    });
                }
            }
        }
        /// <summary>
        /// Builds the file name from the issuer document, the voucher type, and the voucher number
        /// split at its first hyphen. For example, "20123456789", "01" and "F001-123" give
        /// "20123456789-01-F001-123", and "F001-12-3" splits into "F001" and "12-3". A number
        /// without a hyphen makes IndexOf return -1, so Substring throws.
        /// </summary>
        private string GetName()
        {
            //RUC-tipodocumento-serie-correlativo
            string serie = Comprobante["nro_documento_comprobante"].ToString().Substring(0, Comprobante["nro_documento_comprobante"].ToString().IndexOf("-"));
            string correlativo = Comprobante["nro_documento_comprobante"].ToString().Substring(Comprobante["nro_documento_comprobante"].ToString().IndexOf("-") + 1);
            return string.Format("{0}-{1}-{2}-{3}", Comprobante["nro_doc_emisor"].ToString(), Comprobante["tipo_documento_comprobante"]?.ToString(), serie, correlativo);
        }

        /// <summary>
        /// Chooses the UBL version and a namespace parameter per voucher type; type "01" reads code
        /// "NAME_SPACE_01". It passes the three collections, including the appended advance lines,
        /// to XmlGenerate. It returns the produced path, or "" on failure.
        /// </summary>
        public string GenerarXML()
        {
            string _tipoDocumento = Comprobante["tipo_documento_comprobante"].ToString();
            // A code that is missing, or parameters that were not loaded, give an empty value, and
            // an empty namespace is recorded by the catch below.
            string _version = _parametros?.FirstOrDefault(x => x.Codigo == "VERSION_ACTUAL_UBL")?.Valor ?? "";
            string _namespace = _parametros?.FirstOrDefault(x => x.Codigo == "NAME_SPACE_" + _tipoDocumento)?.Valor ?? "";
            // Cleared before the attempt so that a failure cannot leave the earlier path in place.
            _GeneratePathArchivoXml = "";
            try
            {
                if (_namespace.Length == 0)
                    throw new Exception("No ha configurado el namespace para el tipo de documento:[" + _tipoDocumento + "]");
                XmlGenerate Creator = new XmlGenerate(_tipoDocumento, _version, _namespace);
                Creator.ConnectionDB = this.ConnectionDB;
                // XmlGenerate receives the same connection name as this instance. Its returned
                // path is what GenerarCDR later downloads.
                _GeneratePathArchivoXml = Creator.CreateDocument(Comprobante, DetalleComprobante, CuotasComprobante);
                _UltimoError = "";
            }
            catch (Exception ex)
            {
                _GeneratePathArchivoXml = "";
                _UltimoError = ex.Message;
                // Only failure touches the state; a successful generation leaves _Estado
                // unchanged.
                _Estado = 0;
            }
            return _GeneratePathArchivoXml;
        }

        /// <summary>
        /// Picks a template name, passes the header, detail and instalments to
        /// ServiceFormats.CreateFormatPDF, and stores the result's token as the PDF path. A failure
        /// records the message but, unlike XML and CDR, leaves _Estado unchanged.
        /// </summary>
        public string GenerarPDF()
        {
            _GeneratePathArchivoPdf = "";
            try
            {
                string nombreArchivo = GetName() + ".pdf";
                // Later checks override earlier ones. For example, type "07" starts with the
                // "_other" template, a non-empty formato_nc_nd replaces it, and an export
                // operation with a non-empty formato_no_domiciliado_nc_nd replaces that in turn.
                // Types "01" and "03" without formato_ft_bt keep this default.
                string templatePdf = "formato_estandar_comprobante_fte";
                if (Comprobante["tipo_documento_comprobante"].ToString() == "07")
                {
                    templatePdf = "formato_estandar_comprobante_fte_other";
                }
                if (Comprobante["tipo_documento_comprobante"].ToString() == "08")
                {
                    templatePdf = "formato_estandar_comprobante_fte_other";
                }
                if (Comprobante["tipo_documento_comprobante"].ToString() == "09" || Comprobante["tipo_documento_comprobante"].ToString() == "31")
                {
                    templatePdf = "formato_estandar_guia_remision_electronica";

                }
                // These formato keys must exist in the header. A missing one throws
                // KeyNotFoundException, which the catch below records.
                if (Comprobante["formato_ft_bt"].ToString().Length != 0 && (Comprobante["tipo_documento_comprobante"].ToString() == "01" || Comprobante["tipo_documento_comprobante"].ToString() == "03"))
                    templatePdf = Comprobante["formato_ft_bt"].ToString();

                if (Comprobante["formato_nc_nd"].ToString().Length != 0 && (Comprobante["tipo_documento_comprobante"].ToString() == "07"))
                    templatePdf = Comprobante["formato_nc_nd"].ToString();
                if (Comprobante["formato_nc_nd"].ToString().Length != 0 && (Comprobante["tipo_documento_comprobante"].ToString() == "08"))
                    templatePdf = Comprobante["formato_nc_nd"].ToString();

                // String.Contains(string) compares ordinally and case-sensitively, so only the
                // exact accented spelling "Exportación" selects the export templates.
                if (Comprobante["formato_no_domiciliado"].ToString().Length != 0 && Comprobante["nom_tipo_operacion_comprobante"].ToString().Contains("Exportación") && (Comprobante["tipo_documento_comprobante"].ToString() == "01" || Comprobante["tipo_documento_comprobante"].ToString() == "03"))
                    templatePdf = Comprobante["formato_no_domiciliado"].ToString();

                if (Comprobante["formato_no_domiciliado_nc_nd"].ToString().Length != 0 && Comprobante["nom_tipo_operacion_comprobante"].ToString().Contains("Exportación") && (Comprobante["tipo_documento_comprobante"].ToString() == "07" || Comprobante["tipo_documento_comprobante"].ToString() == "08"))
                    templatePdf = Comprobante["formato_no_domiciliado_nc_nd"].ToString();

                // The template receives the data under the keys cabecera, detalle and cuotas.
                Dictionary<string, object> datos = new Dictionary<string, object>()
                {
                    { "cabecera" , Comprobante },
                    { "detalle" , DetalleComprobante },
                    { "cuotas" , CuotasComprobante }
                };
                FormatResult token = ServiceFormats.CreateFormatPDF(templatePdf, nombreArchivo, string.Format("Generado por FTE {0}", DateTime.Now), "FTE-SOLVER", datos, "A4");
                _archivoPDF = token;
                // The stored path is the token field of the result, while ArchivoPDF keeps the
                // whole result.
                _GeneratePathArchivoPdf = token.token;
            }
            catch (Exception ex)
            {
                _GeneratePathArchivoPdf = "";
                _UltimoError = ex.Message;
            }
            return _GeneratePathArchivoPdf;
        }

        /// <summary>
        /// Sends the XML file through SunatFacade.SendBill. It maps the reported result state to
        /// _Estado, uploads the returned CDR file, and returns the uploaded token or "".
        /// </summary>
        public string GenerarCDR()
        {
            // The credentials and service address are read before the try. A missing key therefore
            // throws out of the method instead of being recorded in _UltimoError.
            string usuario = this.Comprobante["usuario_sunat_emisor"].ToString();
            string password = this.Comprobante["clave_sunat_emisor"].ToString();
            string urlBillService = this.Comprobante["servicio_sunat_emisor"].ToString();

            ResultSendBill result = new ResultSendBill();
            _GeneratePathArchivoCDR = "";
            // The CDR step needs the XML path. If none is set yet, the XML is generated first. If
            // that fails, nothing is sent, and the XML's error stays recorded with state 0.
            if (_GeneratePathArchivoXml.Length == 0)
            {
                GenerarXML();
                if (_GeneratePathArchivoXml.Length == 0) return _GeneratePathArchivoCDR;
            }
            string Path_file_Local = "";
            try
            {
                // The stored XML path is downloaded through ServiceFiles and saved locally.
                // SendBill is given the local copy.
                FileResult file = ServiceFiles.Download(_GeneratePathArchivoXml);
                Path_file_Local = file.SaveTemporal();
                result=SunatFacade.SendBill(usuario, password, urlBillService, Path_file_Local);
                // Results 0, 1 and 2 all set state 0, but 1 and 2 keep the returned CDR path so it
                // is still uploaded. Result 3 sets state 3. Any other value leaves _Estado as it
                // was and no CDR path. In all four handled cases, ResponseText becomes
                // _UltimoError.
                if (result.Estado == 0)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = "";
                    _UltimoError = result.ResponseText;
                }
                if (result.Estado == 1)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = result.PathXML;
                    _UltimoError = result.ResponseText;
                }
                if (result.Estado == 2)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = result.PathXML;
                    _UltimoError = result.ResponseText;
                }
                if (result.Estado == 3)
                {
                    _Estado = 3;
                    _GeneratePathArchivoCDR = result.PathXML;
                    _UltimoError = result.ResponseText;
                }
                // The upload only happens when a CDR path came back. The upload's token replaces
                // the local path, so the stored and returned value is the token.
                if (_GeneratePathArchivoCDR.Length != 0)
                {
                    file = ServiceFiles.Upload(_GeneratePathArchivoCDR, string.Format("Generado por FTE {0}", DateTime.Now), "FTE-SOLVER", true);
                    _GeneratePathArchivoCDR = file.token;
                }
            }
            catch (Exception ex)
            {
                _Estado = 0;
                _GeneratePathArchivoCDR = "";
                // The message is joined with the stack trace using " | ".
                _UltimoError = ex.Message + " | " + ex.StackTrace;
            }
            finally
            {
                // This removes the whole temporary folder the downloaded XML was saved into, also
                // when the send or the upload failed.
                if (Path_file_Local.Length != 0) Directory.Delete(System.IO.Path.GetDirectoryName(Path_file_Local), true);
            }
            return _GeneratePathArchivoCDR;
        }

        /// <summary>
        /// Sends the stored email template with the PDF, XML and CDR paths as attachments. It fills
        /// a missing XML or PDF first but never generates the CDR. The outcome message is recorded
        /// in MENSAJE_CORREO and returned.
        /// </summary>
        public string EnviarEmail(string emails = "")
        {
            string mensaje = "";
            // A failed generation leaves its path empty, and the attachment string then has an
            // empty slot. For example, with only an XML it becomes ";xmlpath;".
            if (_GeneratePathArchivoXml.Length == 0) GenerarXML();
            if (_GeneratePathArchivoPdf.Length == 0) GenerarPDF();
            // An explicit argument wins; the header's buyer email is only the fallback.
            if(emails.Length == 0)
                emails= Comprobante["cliente_email_comprobante"].ToString();
            if (emails.Length != 0)
            {
                try
                {
                    DataConfig.Server serverConfig = new DataConfig.Server();
                    serverConfig.name_connectionStrings = ConnectionDB;
                    DataSQL clientDB = new DataSQL(serverConfig);
                    // The request carries the template code, recipients, the copy list from
                    // correos_en_copia, the attachment paths separated by ";", and the header
                    // script with this voucher's ids. All of it goes to EmailData.
                    DBRequest dbrequest = new DBRequest()
                    {
                        items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="codigo_formato",value="correo_estandar_envio_comprobante_fte"},
                new DBRequest.ItemDBRequest(){name="email",value=emails},
                new DBRequest.ItemDBRequest(){name="cc",value=Comprobante["correos_en_copia"].ToString()},
                new DBRequest.ItemDBRequest(){name="attachment",value=String.Format("{0};{1};{2}",GeneratePathArchivoPdf,GeneratePathArchivoXml,GeneratePathArchivoCDR)},
                new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_cabecera_comprobante_fte"},
                new DBRequest.ItemDBRequest(){name="comprobante",value=Comprobante["comprobante"]},
                new DBRequest.ItemDBRequest(){name="emisor",value=Comprobante["emisor"]}}
                    };
                    DBResponse dbresponse = clientDB.EmailData(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField);
                    if (dbresponse.Errors.Count == 0)
                    {
                        mensaje = "Correo enviado correctamente.";
                    }
                    else
                    {
                        // Of several errors, the last one is reported.
                        mensaje = dbresponse.Errors[dbresponse.Errors.Count - 1];
                    }
                }
                catch (Exception ex)
                {
                    mensaje = ex.Message;
                }
            }
            else
            {
                mensaje = "No se pudo enviar el correo, no existe correo.";
            }
            // Outside the try, so the message is stored after success or failure alike. An
            // exception from this update leaves the method.
            ActualizarCampo("MENSAJE_CORREO", mensaje);
            return mensaje;

        }
    
        /// <summary>
        /// Joins issuer, type, voucher number, tax, total, date and buyer identity with "|" and
        /// turns the hyphen in the voucher number into "|", so "F001-123" contributes "F001|123".
        /// It ends with the first 25 characters of a new Guid, which makes every call's payload
        /// differ.
        /// </summary>
        public ResultQR GenerarQR()
        {

            // The ?. operators only cover keys present with a null value; a missing key still
            // throws. The voucher number is dereferenced directly, so it must be non-null.
            string DatosQR = Comprobante["nro_doc_emisor"]?.ToString() + "|" +
                            Comprobante["tipo_documento_comprobante"]?.ToString() + "|" +
                            Comprobante["nro_documento_comprobante"].ToString().Replace("-", "|") + "|" +
                            Comprobante["sumatoria_igv_comprobante_pdf"]?.ToString() + "|" +
                            Comprobante["total_venta_comprobante_pdf"]?.ToString() + "|" +
                            Comprobante["fecha_emision_pdf_comprobante"]?.ToString() + "|" +
                            Comprobante["cliente_tipo_doc_identidad_comprobante"]?.ToString() + "|" +
                            Comprobante["cliente_nro_doc_identidad_comprobante"]?.ToString() + "|" +
                            Guid.NewGuid().ToString().Substring(0, 25);
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // QRCoder's ECC level Q is used, and GetGraphic(5) draws 5 pixels per module.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(DatosQR, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            Bitmap qrCodeImage = qrCode.GetGraphic(5);
            MemoryStream uncodestream = new MemoryStream();
            qrCodeImage.Save(uncodestream, System.Drawing.Imaging.ImageFormat.Png);
            // The PNG bytes are kept as base64 alongside the bitmap in the shared result object.
            _DocumentoQR.base64 = Convert.ToBase64String(uncodestream.ToArray());
            _DocumentoQR.image = qrCodeImage;
            return _DocumentoQR;
        }
        /// <summary>
        /// Builds the same payload as GenerarQR, but from a row returned by a procedure keyed by
        /// empresa and venta. It ignores the loaded Comprobante and ConnectionDB.
        /// </summary>
        public ResultQR GenerarQRLocal(string empresa,string venta)
        {
            DataSQL clientDB = new DataSQL(new DataConfig.Server());
            DBRequest dbrequest = new DBRequest()
            {
                type = (int)DataConnectionEnum.TypeProcedure,
                items = new List<DBRequest.ItemDBRequest>(){
                                new DBRequest.ItemDBRequest(){name="script",value="gbl_obtiene_datos_qr_comprobante_local"},
                                new DBRequest.ItemDBRequest(){name="empresa",value=empresa},
                                new DBRequest.ItemDBRequest(){name="venta",value=venta}}
            };
            DBResponse dbresponse = clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 1);
            // With no row, the QR encodes just "-".
            string DatosQR = "-";
            if (dbresponse.result.rowsCount != 0)
            {
                DatosQR =   dbresponse.result.rows[0]["nro_doc_emisor"]?.ToString() + "|" +
                            dbresponse.result.rows[0]["tipo_documento_comprobante"]?.ToString() + "|" +
                            dbresponse.result.rows[0]["nro_documento_comprobante"].ToString().Replace("-", "|") + "|" +
                            dbresponse.result.rows[0]["sumatoria_igv_comprobante_pdf"]?.ToString() + "|" +
                            dbresponse.result.rows[0]["total_venta_comprobante_pdf"]?.ToString() + "|" +
                            dbresponse.result.rows[0]["fecha_emision_pdf_comprobante"]?.ToString() + "|" +
                            dbresponse.result.rows[0]["cliente_tipo_doc_identidad_comprobante"]?.ToString() + "|" +
                            dbresponse.result.rows[0]["cliente_nro_doc_identidad_comprobante"]?.ToString() + "|" +
                            Guid.NewGuid().ToString().Substring(0, 25);
            }
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(DatosQR, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            Bitmap qrCodeImage = qrCode.GetGraphic(5);
            MemoryStream uncodestream = new MemoryStream();
            qrCodeImage.Save(uncodestream, System.Drawing.Imaging.ImageFormat.Png);
            _DocumentoQR.base64 = Convert.ToBase64String(uncodestream.ToArray());
            _DocumentoQR.image = qrCodeImage;
            return _DocumentoQR;
        }

        /// <summary>
        /// Writes state, last error, the three paths and the buyer name and address to the
        /// COMPROBANTE row matched by ID_COMPROBANTE and ID_EMISOR. It throws the first error, and
        /// ActualizarEstadoVentaSolver runs only after a successful write.
        /// </summary>
        public void ActualizarComprobante()
        {
            DataConfig.Server serverConfig = new DataConfig.Server();
            serverConfig.name_connectionStrings = ConnectionDB;
            DataSQL clientDB = new DataSQL(serverConfig);
            DBRequest dbrequest;
            DBResponse dbresponse;
            dbrequest = new DBRequest()
            {
                type = (int)DataConnectionEnum.TypeInsert,
                table = "COMPROBANTE",
                condition = String.Format("ID_COMPROBANTE={0} and ID_EMISOR={1}", Comprobante["comprobante"], Comprobante["emisor"]),
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="ID_COMPROBANTE",value=Comprobante["comprobante"]},
                new DBRequest.ItemDBRequest(){name="ID_EMISOR",value=Comprobante["emisor"]},
                new DBRequest.ItemDBRequest(){name="COD_ESTADO",value=_Estado},
                new DBRequest.ItemDBRequest(){name="ULTIMO_ERROR",value= _UltimoError},
                new DBRequest.ItemDBRequest(){name="ruta_archivo_xml",value=_GeneratePathArchivoXml},
                new DBRequest.ItemDBRequest(){name="ruta_archivo_cdr",value=_GeneratePathArchivoCDR},
                new DBRequest.ItemDBRequest(){name="ruta_archivo_pdf",value=_GeneratePathArchivoPdf},
                new DBRequest.ItemDBRequest(){name="NOMBRE_ADQUIRENTE",value=Comprobante["cliente_razon_social_comprobante"]},
                new DBRequest.ItemDBRequest(){name="DOMICILIO_FISCAL_ADQUIRENTE",value=Comprobante["cliente_direccion_comprobante"]}
            }
            };
            dbresponse = clientDB.UpdateData(dbrequest);
            if (dbresponse.Errors.Count != 0)
            {
                throw new Exception(dbresponse.Errors[0].ToString());
            }
            ActualizarEstadoVentaSolver();
        }
        /// <summary>
        /// Writes only the ids, the three paths and flag_archivo "&amp;". COD_ESTADO and
        /// ULTIMO_ERROR keep their stored values, while ActualizarEstadoVentaSolver still receives
        /// the in-memory _Estado.
        /// </summary>
        public void ActualizarPaths()
        {
            DataConfig.Server serverConfig = new DataConfig.Server();
            serverConfig.name_connectionStrings = ConnectionDB;
            DataSQL clientDB = new DataSQL(serverConfig);
            DBRequest dbrequest;
            DBResponse dbresponse;
            dbrequest = new DBRequest()
            {
                type = (int)DataConnectionEnum.TypeInsert,
                table = "COMPROBANTE",
                condition = String.Format("ID_COMPROBANTE={0} and ID_EMISOR={1}", Comprobante["comprobante"], Comprobante["emisor"]),
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="ID_COMPROBANTE",value=Comprobante["comprobante"]},
                new DBRequest.ItemDBRequest(){name="ID_EMISOR",value=Comprobante["emisor"]},
                new DBRequest.ItemDBRequest(){name="ruta_archivo_xml",value=_GeneratePathArchivoXml},
                new DBRequest.ItemDBRequest(){name="ruta_archivo_cdr",value=_GeneratePathArchivoCDR},
                new DBRequest.ItemDBRequest(){name="ruta_archivo_pdf",value=_GeneratePathArchivoPdf},
                new DBRequest.ItemDBRequest(){name="flag_archivo",value="&"}}
            };
            dbresponse = clientDB.UpdateData(dbrequest);
            if (dbresponse.Errors.Count != 0)
            {
                throw new Exception(dbresponse.Errors[0].ToString());
            }
            ActualizarEstadoVentaSolver();
        }
        /// <summary>
        /// Writes one caller-named column of the matched COMPROBANTE row and throws the first
        /// error. Unlike the other update methods, it does not call ActualizarEstadoVentaSolver.
        /// </summary>
        public void ActualizarCampo(string NombreCampo,string ValorCampo)
        {
            DataConfig.Server serverConfig = new DataConfig.Server();
            serverConfig.name_connectionStrings = ConnectionDB;
            DataSQL clientDB = new DataSQL(serverConfig);
            DBRequest dbrequest = new DBRequest()
            {
                type = (int)DataConnectionEnum.TypeInsert,
                table = "COMPROBANTE",
                condition = String.Format("ID_COMPROBANTE={0} and ID_EMISOR={1}", Comprobante["comprobante"], Comprobante["emisor"]),
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="ID_COMPROBANTE",value=Comprobante["comprobante"]},
                new DBRequest.ItemDBRequest(){name="ID_EMISOR",value=Comprobante["emisor"]},
                new DBRequest.ItemDBRequest(){name=NombreCampo,value=ValorCampo }}
            };
            DBResponse dbresponse = clientDB.UpdateData(dbrequest);
            if (dbresponse.Errors.Count != 0)
            {
                throw new Exception(dbresponse.Errors[0].ToString());
            }
        }
        /// <summary>
        /// Passes the issuer, cod_emisor, state, the three paths and the voucher id to a procedure
        /// through a default server configuration. It is skipped when cod_emisor is empty.
        /// </summary>
        public void ActualizarEstadoVentaSolver()
        {
            DataSQL clientDB = new DataSQL(new DataConfig.Server());
            DBRequest dbrequest = new DBRequest()
            {
                type = (int)DataConnectionEnum.TypeProcedure,
                items = new List<DBRequest.ItemDBRequest>(){
                new DBRequest.ItemDBRequest(){name="script",value="gbl_actualizar_estado_venta_solver"},
                new DBRequest.ItemDBRequest(){name="emisor",value=Comprobante["emisor"]},
                new DBRequest.ItemDBRequest(){name="cod_emisor",value=Comprobante["cod_emisor"]},
                new DBRequest.ItemDBRequest(){name="estado",value=_Estado},
                new DBRequest.ItemDBRequest(){name="xml",value=_GeneratePathArchivoXml},
                new DBRequest.ItemDBRequest(){name="pdf",value=_GeneratePathArchivoPdf},
                new DBRequest.ItemDBRequest(){name="cdr",value=_GeneratePathArchivoCDR},
                new DBRequest.ItemDBRequest(){name="id",value=Comprobante["comprobante"]}}
            };
            // The request is built before this test even when it is skipped. The response is not
            // inspected here.
            if(Comprobante["cod_emisor"].ToString().Length != 0)
                clientDB.RunQuery(dbrequest, clientDB.ConfigServer._transactRules, clientDB.ConfigServer._transactField, 2);
        }
        /// <summary>
        /// Static batch entry points that create one Invoice per selected row. As a nested class,
        /// Jobs can read the private _UltimoError field.
        /// </summary>
        public static class Jobs
        {
            /// <summary>
            /// Processes rows with state 1, oldest FEC_CREAC first. It returns the number of rows
            /// selected, not how many succeeded.
            /// </summary>
            public static int ProcesarComprobantesPendientes(string ConnectionDB = "SRVSQL_FTE")
            {
                DataConfig.Server serverConfig = new DataConfig.Server();
                serverConfig.name_connectionStrings = ConnectionDB;
                DataSQL clientDB = new DataSQL(serverConfig);
                DBResponse dbresponse;
                dbresponse = clientDB.RunQuery("select * from comprobante where cod_estado=1 order by FEC_CREAC asc", null, CommandType.Text);
                if (dbresponse.result.rowsCount != 0)
                {
                    List<Dictionary<string, object>> result= dbresponse.result.rows;
                    foreach (Dictionary<string, object> row in result)
                    {
                        // Each row has its own try, so one failing voucher does not stop the rest.
                        try
                        {
                            int id_emisor = Convert.ToInt32(row["ID_EMISOR"].ToString());
                            int id_comprobante = Convert.ToInt32(row["ID_COMPROBANTE"].ToString());
                            Invoice invoice = new Invoice(id_comprobante, id_emisor);
                            // If the XML fails here, GenerarCDR finds the path empty and calls
                            // GenerarXML once more before giving up.
                            invoice.GenerarXML(); //genera xml
                            invoice.GenerarCDR(); //genera cdr
                            // Only state 3 after the CDR step leads to PDF, save and email.
                            // Otherwise the row is saved with the state GenerarCDR left: 0 after
                            // failures, or unchanged when no result branch matched.
                            if (invoice.Estado == 3)
                            {
                                invoice.GenerarPDF(); //genera pdf
                                invoice.ActualizarComprobante();
                                // The email runs after the save. If its MENSAJE_CORREO update
                                // throws, the catch below sets COD_ESTADO 0 on the row.
                                invoice.EnviarEmail();
                            }
                            else
                            {
                                invoice.ActualizarComprobante();
                            }

                            if (global.helper.Utils.IsConsolePresent())
                            {
                                Console.WriteLine(id_comprobante + "-" + invoice._UltimoError);
                            }

                        }
                        catch (Exception ex)
                        {
                            if (global.helper.Utils.IsConsolePresent())
                            {
                                Console.WriteLine(ex.Message);
                            }

                            // The fallback write uses the ids from the selected row, because the
                            // Invoice may not exist. It stores state 0 and the prefixed message
                            // with its stack trace.
                            DBRequest dbrequest = new DBRequest()
                            {
                                type = (int)DataConnectionEnum.TypeInsert,
                                table = "COMPROBANTE",
                                condition = String.Format("ID_COMPROBANTE={0} and ID_EMISOR={1}", row["ID_COMPROBANTE"].ToString(), row["ID_EMISOR"].ToString()),
                                items = new List<DBRequest.ItemDBRequest>(){
                                new DBRequest.ItemDBRequest(){name="ID_COMPROBANTE",value=row["ID_COMPROBANTE"].ToString()},
                                new DBRequest.ItemDBRequest(){name="ID_EMISOR",value=row["ID_EMISOR"].ToString()},
                                new DBRequest.ItemDBRequest(){name="COD_ESTADO",value=0},
                                new DBRequest.ItemDBRequest(){name="ULTIMO_ERROR",value= "error-codigo-solver:0000|"+ex.Message + "|" + ex.StackTrace}
            }
                            };
                            // An exception from this update leaves the catch and ends the job for
                            // the remaining rows.
                            clientDB.UpdateData(dbrequest);

                        }
                    }
                }
                return dbresponse.result.rowsCount;
            }

            /// <summary>
            /// Processes rows with state 10 whose XML path is null or empty, generating and storing
            /// only the XML. It returns the number of rows selected.
            /// </summary>
            public static int ProcesarComprobantesResumen(string ConnectionDB = "SRVSQL_FTE")
            {
                DataConfig.Server serverConfig = new DataConfig.Server();
                serverConfig.name_connectionStrings = ConnectionDB;
                DataSQL clientDB = new DataSQL(serverConfig);
                DBResponse dbresponse;
                dbresponse = clientDB.RunQuery("select * from comprobante where cod_estado=10 and len(isnull(ruta_archivo_xml,''))=0", null, CommandType.Text);
                if (dbresponse.result.rowsCount != 0)
                {
                    List<Dictionary<string, object>> result = dbresponse.result.rows;
                    // There is no per-row catch here. An exception from the constructor or
                    // ActualizarPaths stops the loop and reaches the caller.
                    foreach (Dictionary<string, object> row in result)
                    {
                        int id_emisor = Convert.ToInt32(row["ID_EMISOR"].ToString());
                        int id_comprobante = Convert.ToInt32(row["ID_COMPROBANTE"].ToString());
                        Invoice invoice = new Invoice(id_comprobante, id_emisor);
                        // GenerarXML catches its own errors. A failure therefore stores an empty
                        // XML path, and the row matches this query again on the next run.
                        invoice.GenerarXML();
                        invoice.ActualizarPaths();
                        if (global.helper.Utils.IsConsolePresent())
                        {
                            Console.WriteLine(id_comprobante + "-" + invoice._UltimoError);
                        }
                    }
                }
                return dbresponse.result.rowsCount;
            }

        }
        
    }
}
