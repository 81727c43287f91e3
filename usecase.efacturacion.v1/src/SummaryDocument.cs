/*
 * Loads one record from the database by id and emisor, builds its XML, sends it to the SUNAT
 * service for a ticket, checks that ticket, and writes the outcome back to the COMUNICADOBAJA
 * table. The constructor fills the parameter list, the header dictionary and the detail rows, and
 * seeds paths, state and error from the header. GenerarXML, GenerarTicket and CheckTicket each
 * update the shared fields _Estado, _UltimoError and the two paths, catching their own exceptions
 * rather than throwing. ActualizarComprobante and ActualizarPaths then persist those fields, and
 * Jobs runs that whole sequence for every pending row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using usecase.efacturacion.v1.Entities;
using usecase.sunat.services;
using data.sql.v1.Core;
using data.sql.v1.DB;
using usecase.efacturacion.v1.Helper;
using System.IO;
using domain.files;

namespace usecase.efacturacion.v1
{

    public class SummaryDocument
    {
        /// <summary>
        /// Stays null if the parameter query reports errors; GenerarXML then treats both lookups as
        /// empty strings.
        /// </summary>
        private IQueryable<Parametro> _parametros;

        private Dictionary<string, object> _comprobante = new Dictionary<string, object>();

        private List<Dictionary<string, object>> _detalleComprobante = new List<Dictionary<string, object>>();

        /// <summary>
        /// Values set in this class are 0 on failure, 1 after a successful XML build and 3 on a
        /// send or status result of 3; the constructor overwrites it from cod_estado.
        /// </summary>
        private int _Estado = -1;
        public string GeneratePathArchivoXml { get => _GeneratePathArchivoXml; set => _GeneratePathArchivoXml = value; }
        public string GeneratePathArchivoCDR { get => _GeneratePathArchivoCDR; set => _GeneratePathArchivoCDR = value; }
        public string UltimoError { get => _UltimoError; set => _UltimoError = value; }
        public int Estado { get => _Estado; set => _Estado = value; }
        public string NroTicket { get => _NroTicket; set => _NroTicket = value; }

        private string _GeneratePathArchivoXml = "";
        private string _GeneratePathArchivoCDR = "";
        private string _UltimoError = "";
        private string _NroTicket = "";


        /// <summary>
        /// Field initializers run before the constructor body, so loading in the constructor always
        /// uses this default; a new value only affects later calls.
        /// </summary>
        public string ConnectionDB = "SRVSQL_FTE";

        /// <summary>
        /// If the header query returns no rows, _comprobante stays empty and the lookups below
        /// throw KeyNotFoundException. _NroTicket is not read from the header, so a new instance
        /// starts with an empty ticket.
        /// </summary>
        public SummaryDocument(int id, int id_emisor=1)
        {
            RecuperarParametros();

            RecuperarComprobante(id, id_emisor);

            _GeneratePathArchivoXml = _comprobante["ruta_archivo_xml"].ToString();

            _GeneratePathArchivoCDR = _comprobante["ruta_archivo_cdr"].ToString();

            _Estado = Convert.ToInt32(_comprobante["cod_estado"].ToString());

            _UltimoError = _comprobante["ultimo_error"].ToString();

        }

        public void RecuperarParametros()
        {

            var db = new DataSQL(new DataConfig.Server(""){ name_connectionStrings = ConnectionDB });

            var rs = db.RunQuery("select * from parametro");

            // On errors the previous list is kept, which is null on the first call.
            if (rs.Errors.Count == 0)
            {

                List<Parametro> Lista = new List<Parametro>();

                foreach (var _row in rs.result.rows)
                {
                    Lista.Add(new Parametro()
                    {
                        Id = Convert.ToInt32(_row["ID"]),
                        Codigo = _row["CODIGO"].ToString(),
                        Valor = _row["VALOR"].ToString(),
                        Descripcion = _row["DESCRIPCION"].ToString()
                    });
                }

                _parametros = Lista.AsQueryable();

            }

        }

        /// <summary>
        /// Each result replaces the current header or detail only when it has rows; otherwise the
        /// previous values are kept.
        /// </summary>
        public void RecuperarComprobante(int id, int id_emisor=1)
        {

            var db = new DataSQL(new DataConfig.Server(""){ name_connectionStrings = ConnectionDB });


            var req1 = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>(){
                    new DBRequest.ItemDBRequest(){
                        name = "script",
                        value = "gbl_obtener_cabecera_comunicado_baja_fte"
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name = "comprobante",
                        value= id
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name = "emisor",
                        value= id_emisor
                    }
                }
            };
            var rs1 = db.RunQuery(req1, db.ConfigServer._transactRules, db.ConfigServer._transactField);

            var req2 = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>(){
                    new DBRequest.ItemDBRequest(){
                        name = "script",
                        value = "gbl_obtener_detalle_comunicado_baja_fte"
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name = "comprobante",
                        value= id
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name = "emisor",
                        value= id_emisor
                    }
                }
            };
            var rs2 = db.RunQuery(req2, db.ConfigServer._transactRules, db.ConfigServer._transactField);

            // Only the first header row is used.
            if (rs1.result.rowsCount != 0) _comprobante = rs1.result.rows[0];

            if (rs2.result.rowsCount != 0) _detalleComprobante = rs2.result.rows;

        }

        /// <summary>
        /// Returns the XML identifier from CreateDocument, or "" on failure, and sets _Estado to 1
        /// or 0 accordingly.
        /// </summary>
        public string GenerarXML()
        {

            string _tipoDocumento = _comprobante["tipo_documento_comprobante"].ToString();

            // A missing UBL version is passed on as "" without error; only the namespace is
            // required.
            string _versionUbl = _parametros?.FirstOrDefault(x => x.Codigo == "VERSION_ACTUAL_UBL")?.Valor ?? "";

            // The parameter code is built from the document type, so type "X1" looks up
            // "NAME_SPACE_X1".
            string _nameSpace = _parametros?.FirstOrDefault(x => x.Codigo == "NAME_SPACE_" + _tipoDocumento)?.Valor ?? "";

            // Cleared first so any failure leaves an empty path, which GenerarTicket and
            // CheckTicket test before sending.
            _GeneratePathArchivoXml = "";

            try
            {
                if (_nameSpace.Length == 0)
                {
                    throw new Exception("No ha configurado el namespace para el tipo de documento:[" + _tipoDocumento + "]");
                }

                var genXml = new XmlGenerate(_tipoDocumento, _versionUbl, _nameSpace);
                genXml.ConnectionDB = ConnectionDB;
                this._GeneratePathArchivoXml = genXml.CreateDocument(_comprobante, _detalleComprobante, new List<Dictionary<string, object>>());
                this._UltimoError = "";
                this._Estado = 1;

            }
            catch (Exception ex)
            {
                this._GeneratePathArchivoXml = "";
                this._UltimoError = ex.Message;
                this._Estado = 0;
            }


            return _GeneratePathArchivoXml;


        }

        /// <summary>
        /// Returns the uploaded CDR token, or "" when there is no CDR or the call failed. A ticket
        /// is stored only when the send result is 3.
        /// </summary>
        public string GenerarTicket()
        {
            string usuario = _comprobante["usuario_sunat_emisor"].ToString();
            string password = _comprobante["clave_sunat_emisor"].ToString();
            string urlBillService = _comprobante["servicio_sunat_emisor"].ToString();

            usecase.sunat.services.ResultSendBill _result = new usecase.sunat.services.ResultSendBill();

            this._GeneratePathArchivoCDR = "";

            // The constructor seeds this path from ruta_archivo_xml, so XML is built here only
            // when none is stored; if GenerarXML fails, the download below throws and the catch
            // records the error.
            if (this._GeneratePathArchivoXml.Length == 0)
            {
                GenerarXML();
            }

            string _pathFile = "";
            try
            {
                // The stored XML is copied to a local temporary file because the send call takes a
                // file path.
                var _file = domain.files.ServiceFiles.Download(this._GeneratePathArchivoXml, "SRVSQL_FILE", "W_ARCHIVO");
                _pathFile = _file.SaveTemporal();

                _result = usecase.sunat.services.SunatFacade.SendSummary(usuario, password, urlBillService, _pathFile);

                // Results 1 and 2 keep the returned CDR but still record state 0; only 3 sets
                // state 3. Any other value leaves _Estado unchanged (for example 1 from
                // GenerarXML) and the CDR empty.
                if (_result.Estado == 0)
                {
                    this._Estado = 0;
                    this._GeneratePathArchivoCDR = "";
                    this._UltimoError = _result.ResponseText;
                }

                if (_result.Estado == 1)
                {
                    this._Estado = 0;
                    this._GeneratePathArchivoCDR = _result.PathXML;
                    this._UltimoError = _result.ResponseText;
                }
                if (_result.Estado == 2)
                {
                    this._Estado = 0;
                    this._GeneratePathArchivoCDR = _result.PathXML;
                    this._UltimoError = _result.ResponseText;
                }
                if (_result.Estado == 3)
                {
                    this._Estado = 3;
                    this._GeneratePathArchivoCDR = _result.PathXML;
                    this._UltimoError = _result.ResponseText;
                    this._NroTicket = _result.Ticket;
                }

                // A local CDR path is replaced by the token returned from the upload, so the saved
                // value is a token, not a path.
                if (this._GeneratePathArchivoCDR.Length != 0)
                {
                    _file = domain.files.ServiceFiles.Upload(this._GeneratePathArchivoCDR, string.Format("Generado por FTE {0}", DateTime.Now), "FTE-SOLVER", true, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                    this._GeneratePathArchivoCDR = _file.token;
                }

            }
            catch (Exception ex)
            {
                // This also catches a failed upload, so the ticket may already be set while the
                // CDR is empty and the state is 0.
                this._Estado = 0;
                this._GeneratePathArchivoCDR = "";
                this._UltimoError = ex.Message;
            }
            finally
            {
                // Deletes the whole folder that contains the temporary copy, not just the file,
                // also when the send or the upload failed.
                if (_pathFile.Length != 0) Directory.Delete(Path.GetDirectoryName(_pathFile), true);
            }

            return _GeneratePathArchivoCDR;

        }

        /// <summary>
        /// Same flow as GenerarTicket but queries status with _NroTicket, which is empty unless
        /// GenerarTicket set it on this instance. The ticket itself is left unchanged.
        /// </summary>
        public string CheckTicket()
        {

            string usuario = _comprobante["usuario_sunat_emisor"].ToString();
            string password = _comprobante["clave_sunat_emisor"].ToString();
            string urlBillService = _comprobante["servicio_sunat_emisor"].ToString();

            usecase.sunat.services.ResultSendBill _result = new usecase.sunat.services.ResultSendBill();

            this._GeneratePathArchivoCDR = "";

            if (this._GeneratePathArchivoXml.Length == 0)
            {
                GenerarXML();
            }

            string _pathFile = "";
            try
            {
                var _file = domain.files.ServiceFiles.Download(this._GeneratePathArchivoXml, "SRVSQL_FILE", "W_ARCHIVO");
                _pathFile = _file.SaveTemporal();

                _result = usecase.sunat.services.SunatFacade.GetStatus(usuario, password, urlBillService, _pathFile, this._NroTicket);

                if (_result.Estado == 0)
                {
                    this._Estado = 0;
                    this._GeneratePathArchivoCDR = "";
                    this._UltimoError = _result.ResponseText;
                }

                if (_result.Estado == 1)
                {
                    this._Estado = 0;
                    this._GeneratePathArchivoCDR = _result.PathXML;
                    this._UltimoError = _result.ResponseText;
                }
                if (_result.Estado == 2)
                {
                    this._Estado = 0;
                    this._GeneratePathArchivoCDR = _result.PathXML;
                    this._UltimoError = _result.ResponseText;
                }
                if (_result.Estado == 3)
                {
                    this._Estado = 3;
                    this._GeneratePathArchivoCDR = _result.PathXML;
                    this._UltimoError = _result.ResponseText;
                }

                if (this._GeneratePathArchivoCDR.Length != 0)
                {
                    _file = domain.files.ServiceFiles.Upload(this._GeneratePathArchivoCDR, string.Format("Generado por FTE {0}", DateTime.Now), "FTE-SOLVER", true, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                    this._GeneratePathArchivoCDR = _file.token;
                }

            }
            catch (Exception ex)
            {
                this._Estado = 0;
                this._GeneratePathArchivoCDR = "";
                this._UltimoError = ex.Message;
            }
            finally
            {
                // As in GenerarTicket, the whole temporary folder is removed whether or not the
                // status check succeeded.
                if (_pathFile.Length != 0) Directory.Delete(Path.GetDirectoryName(_pathFile), true);
            }

            return _GeneratePathArchivoCDR;

        }

        /// <summary>
        /// Writes state, error, both paths and the ticket to the row matching the header's
        /// comprobante and emisor values; it throws KeyNotFoundException if the header was never
        /// loaded. Database errors are rethrown with only the first error's text.
        /// </summary>
        public void ActualizarComprobante()
        {

            var db = new DataSQL(new DataConfig.Server(""){ name_connectionStrings = ConnectionDB });

            var req = new DBRequest
            {
                type = (int)DBRequest.BehaviorDataMode.Update,
                table = "COMUNICADOBAJA",
                condition = string.Format("ID_COMUNICADOBAJA={0} and ID_EMISOR={1}", _comprobante["comprobante"], _comprobante["emisor"]),
                items = new List<DBRequest.ItemDBRequest>(){
                    new DBRequest.ItemDBRequest(){
                        name = "ID_COMUNICADOBAJA",
                        value = _comprobante["comprobante"]
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ID_EMISOR",
                        value = _comprobante["emisor"]
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ESTADO",
                        value = _Estado
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ULTIMO_ERROR",
                        value = _UltimoError
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ruta_archivo_xml",
                        value = _GeneratePathArchivoXml
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ruta_archivo_cdr",
                        value = _GeneratePathArchivoCDR
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "NRO_TICKET",
                        value = _NroTicket
                    }
                }
            };

            var res = db.UpdateData(req);
            if (res.Errors.Count != 0)
            {
                throw new Exception(res.Errors[0].ToString());
            }

        }

        /// <summary>
        /// Same update as ActualizarComprobante but without ESTADO and ULTIMO_ERROR, so the stored
        /// state and error stay as they were.
        /// </summary>
        public void ActualizarPaths()
        {

            var db = new DataSQL(new DataConfig.Server(""){ name_connectionStrings = ConnectionDB });

            var req = new DBRequest
            {
                type = (int)DBRequest.BehaviorDataMode.Update,
                table = "COMUNICADOBAJA",
                condition = string.Format("ID_COMUNICADOBAJA={0} and ID_EMISOR={1}", _comprobante["comprobante"], _comprobante["emisor"]),
                items = new List<DBRequest.ItemDBRequest>(){
                     new DBRequest.ItemDBRequest(){
                        name = "ID_COMUNICADOBAJA",
                        value = _comprobante["comprobante"]
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ID_EMISOR",
                        value = _comprobante["emisor"]
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ruta_archivo_xml",
                        value = _GeneratePathArchivoXml
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "ruta_archivo_cdr",
                        value = _GeneratePathArchivoCDR
                    },
                    new DBRequest.ItemDBRequest(){
                        name = "NRO_TICKET",
                        value = _NroTicket
                    }
                }
            };

            var res = db.UpdateData(req);
            if (res.Errors.Count != 0)
            {
                throw new Exception(res.Errors[0].ToString());
            }

        }

        public static class Jobs{

            /// <summary>
            /// Returns the number of pending rows found, not how many succeeded.
            /// </summary>
            public static int ProcesarComprobantesPendientes(string ConnectionDB = "SRVSQL_FTE"){

                var db = new DataSQL(new DataConfig.Server("") { name_connectionStrings = ConnectionDB });
                var req = new DBRequest(){
                    type = 0,
                    items = new List<DBRequest.ItemDBRequest>(){
                        new DBRequest.ItemDBRequest(){
                            name = "script",
                            value = "gbl_obtener_bol_pendientes_baja_fte"
                        }
                    }
                };

                var res = db.RunQuery(req, db.ConfigServer._transactRules, db.ConfigServer._transactField);

                if (res.result.rowsCount != 0)
                {

                    foreach (var _row in res.result.rows)
                    {
                        // Each row has its own try, so a failure on one row does not stop the
                        // others; failures are only printed, and only when a console is present.
                        try
                        {
                            int _emisor = Convert.ToInt32(_row["ID_EMISOR"].ToString());
                            int _comprobante = Convert.ToInt32(_row["ID_COMUNICADOBAJA"].ToString());

                            var summaryDocument = new SummaryDocument(_comprobante, _emisor);

                            // The order matters. CheckTicket needs the ticket set by
                            // GenerarTicket, and it overwrites state, error and CDR, so the saved
                            // values come from the status check; it runs only when a ticket came
                            // back, so a failed send keeps its own error.
                            summaryDocument.GenerarXML();
                            summaryDocument.GenerarTicket();
                            if (summaryDocument._Estado == 3) summaryDocument.CheckTicket();
                            // Runs even when _Estado is 0, so failures and their messages are
                            // saved as well.
                            summaryDocument.ActualizarComprobante();

                            if (global.helper.Utils.IsConsolePresent())
                            {
                                Console.WriteLine(_comprobante + "-" + summaryDocument._UltimoError);
                            }



                        }
                        catch (Exception ex)
                        {
                            if (global.helper.Utils.IsConsolePresent()) Console.WriteLine(ex.StackTrace);
                        }



                    }
                }

                return res.result.rowsCount;

            }

        }

    }

}
