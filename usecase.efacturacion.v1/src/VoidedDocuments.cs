/*
 * Processes one voided-documents communication: it reads the parameter table and the
 * communication's header and detail rows, builds the UBL XML, sends it to obtain a ticket, asks
 * for the ticket's status and writes the outcome back to the database. The header row, the detail
 * rows and the five status fields (Estado, UltimoError, the XML and CDR paths, NroTicket) are
 * shared state that each step reads and overwrites, so the order matters: construct, GenerarXML,
 * GenerarTicket, CheckTicket only when GenerarTicket left Estado at 3, then ActualizarComprobante.
 * The nested Jobs class runs that sequence for every pending communication.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using usecase.efacturacion.v1.Entities;


namespace usecase.efacturacion.v1
{
    public class VoidedDocuments
    {
        /// <summary>
        /// Header row as a column-to-value map; every lookup by key throws KeyNotFoundException
        /// when the column is absent, which includes the case where the header query returned no
        /// rows and this stays empty.
        /// </summary>
        Dictionary<String, Object> _comprobante = new Dictionary<String, Object>();
        /// <summary>
        /// Detail rows, used for XML generation and for the per-line updates in
        /// ActualizarEstadoVentaSolver.
        /// </summary>
        List<Dictionary<String, Object>> _detalleComprobante = new List<Dictionary<String, Object>>();
        /// <summary>
        /// The constructor runs its queries before a caller can assign this, so the initial load
        /// always uses this default name; a new value affects only later calls.
        /// </summary>
        public String ConnectionDB = "SRVSQL_FTE";

        #region Miembros
        IQueryable<Parametro> _parametros;
        /// <summary>
        /// The constructor overwrites this from cod_estado. The methods here set 1 after the XML is
        /// built, 3 when the service answers with 3, and 0 for every other outcome or failure.
        /// </summary>
        int _Estado = -1;
        String _GeneratePathArchivoXml = "";
        String _GeneratePathArchivoCDR = "";
        String _UltimoError = "";
        String _NroTicket = "";

        public String GeneratePathArchivoXml { 
            get { return _GeneratePathArchivoXml; }
            set { _GeneratePathArchivoXml = value; }
        }

        public String GeneratePathArchivoCDR
        {
            get { return _GeneratePathArchivoCDR; }
            set { _GeneratePathArchivoCDR = value; }
        }

        public String UltimoError
        {
            get { return _UltimoError; }
            set { _UltimoError = value; }
        }

        public int Estado
        {
            get { return _Estado; }
            set { _Estado = value; }
        }

        public String NroTicket
        {
            get { return _NroTicket; }
            set { _NroTicket = value; }
        }

        #endregion

        /// <summary>
        /// Parameters load first because GenerarXML reads them; the stored paths, state, error and
        /// ticket are then copied so a reloaded record resumes from where it was saved.
        /// </summary>
        public VoidedDocuments(int id, int id_emisor = 1)
	    {
            RecuperarParametros();
            RecuperarComprobante(id,id_emisor);
            _GeneratePathArchivoXml = _comprobante["ruta_archivo_xml"].ToString();
            _GeneratePathArchivoCDR = _comprobante["ruta_archivo_cdr"].ToString();
            _Estado = Convert.ToInt32(_comprobante["cod_estado"].ToString());
            _UltimoError = _comprobante["ultimo_error"].ToString();
            _NroTicket = _comprobante["nro_ticket"].ToString();
        }

        /// <summary>
        /// When the query reports errors, _parametros stays null; GenerarXML's null-conditional
        /// lookups then produce empty values, and it records the missing-namespace error.
        /// </summary>
        public void RecuperarParametros()
        {
            DataSQL data = new DataSQL(new DataConfig.Server() { name_connectionStrings = ConnectionDB });
            DBResponse response = data.RunQuery("select * from parametro");
            if (response.Errors.Count == 0)
            {
                List<Parametro> parametros = new List<Parametro>();
                foreach (Dictionary<string, object> row in response.result.rows)
                {
                    parametros.Add(new Parametro()
                    {
                        Id = Convert.ToInt32(row["ID"]),
                        Codigo = row["CODIGO"].ToString(),
                        Valor = row["VALOR"].ToString(),
                        Descripcion=row["DESCRIPCION"].ToString()
                    });
                }

                _parametros = parametros.AsQueryable();
            }

        }

        /// <summary>
        /// Both queries run before either result is checked; a query with zero rows leaves the
        /// corresponding field with its previous contents.
        /// </summary>
        public void RecuperarComprobante(int id, int id_emisor = 1)
        {
            DataSQL data = new DataSQL(new DataConfig.Server() { name_connectionStrings = ConnectionDB });

            var request = new DBRequest() { items = new List<DBRequest.ItemDBRequest>() { 
                            new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_cabecera_comunicado_baja_fte"}, 
                            new DBRequest.ItemDBRequest(){name="comprobante",value=id},
                            new DBRequest.ItemDBRequest(){name="emisor",value=id_emisor}}
            };
            var response = data.RunQuery(request, data.ConfigServer._transactRules, data.ConfigServer._transactField, 1);
            
            var request2 = new DBRequest() { items = new List<DBRequest.ItemDBRequest>() { 
            new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_detalle_comunicado_baja_fte"}, 
            new DBRequest.ItemDBRequest(){name="comprobante",value=id},
            new DBRequest.ItemDBRequest(){name="emisor",value=id_emisor}}
            };
            var response2 = data.RunQuery(request2, data.ConfigServer._transactRules, data.ConfigServer._transactField, 1);
            

            if (response.result.rowsCount != 0)
                this._comprobante = response.result.rows[0];

            if (response2.result.rowsCount != 0)
                this._detalleComprobante = response2.result.rows;

        }

        /// <summary>
        /// With tipo_documento_comprobante "T1" the namespace is read from parameter NAME_SPACE_T1;
        /// an empty namespace or any failure in XmlGenerate sets Estado 0, stores the message and
        /// returns an empty path.
        /// </summary>
        public String GenerarXML()
        {
            String tipoDocumento = _comprobante["tipo_documento_comprobante"].ToString();
            // A missing code gives an empty value, so a missing namespace is stored in UltimoError
            // by the try block below.
            String idVersionActualUbl = _parametros?.FirstOrDefault(x => x.Codigo == "VERSION_ACTUAL_UBL")?.Valor ?? "";
            String nameSpace = _parametros?.FirstOrDefault(x => x.Codigo == "NAME_SPACE_"+tipoDocumento)?.Valor ?? "";

            // Cleared first so that a failure leaves no earlier path behind.
            _GeneratePathArchivoXml = "";
            try
            {

                if (nameSpace.Length == 0)
                    throw new Exception("No ha configurado el namespace para el tipo de documento:[" + tipoDocumento + "]");

                Helper.XmlGenerate Xml = new Helper.XmlGenerate(tipoDocumento, idVersionActualUbl, nameSpace);
                Xml.ConnectionDB = this.ConnectionDB;
                _GeneratePathArchivoXml = Xml.CreateDocument(this._comprobante, this._detalleComprobante, new List<Dictionary<String, Object>>());

                _UltimoError = "";
                _Estado = 1;
            }
            catch (Exception ex)
            {
                _GeneratePathArchivoXml = "";
                _UltimoError = ex.Message;
                _Estado = 0;
            }

            return _GeneratePathArchivoXml;
        }

        /// <summary>
        /// Sends the stored XML and records the outcome: only a service Estado of 3 sets Estado to
        /// 3 and stores the ticket; answers 0, 1 and 2 all set Estado 0, and 1 and 2 still keep the
        /// returned CDR path. The result is the uploaded CDR token, or an empty string.
        /// </summary>
        public String GenerarTicket()
        {
            String usuario_sol = _comprobante["usuario_sunat_emisor"].ToString();
            String clave_sol = _comprobante["clave_sunat_emisor"].ToString();
            String servicio_soap = _comprobante["servicio_sunat_emisor"].ToString();
            usecase.sunat.services.ResultSendBill respuesta = new usecase.sunat.services.ResultSendBill();

            _GeneratePathArchivoCDR = "";
            // Without a stored XML path the document is built first, so calling this directly
            // after construction still works.
            if (_GeneratePathArchivoXml.Length == 0)
            {
                this.GenerarXML();
            }

            var tempPathArchivoXml = "";
            try
            {
                // The XML is stored as a file reference; the send takes a local path, so it is
                // downloaded and written to a temporary file.
                var file = domain.files.ServiceFiles.Download(_GeneratePathArchivoXml, "SRVSQL_FILE");
                tempPathArchivoXml = file.SaveTemporal();

                respuesta = usecase.sunat.services.SunatFacade.SendSummary(usuario_sol, clave_sol, servicio_soap, tempPathArchivoXml);
                if (respuesta.Estado == 0)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = "";
                    _UltimoError = respuesta.ResponseText;
                }
                if (respuesta.Estado == 1)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = respuesta.PathXML;
                    _UltimoError = respuesta.ResponseText;
                }
                if (respuesta.Estado == 2)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = respuesta.PathXML;
                    _UltimoError = respuesta.ResponseText;
                }
                if (respuesta.Estado == 3)
                {
                    _Estado = 3;
                    _GeneratePathArchivoCDR = respuesta.PathXML;
                    _UltimoError = respuesta.ResponseText;
                    _NroTicket = respuesta.Ticket;
                }
                
                // The local CDR file is uploaded and the path is replaced by the returned token,
                // which is what ActualizarComprobante stores.
                if (_GeneratePathArchivoCDR.Length != 0)
                {
                    file = domain.files.ServiceFiles.Upload(_GeneratePathArchivoCDR, string.Format("Generado por FTE {0}",DateTime.Now), "FTE-SOLVER", true);
                    _GeneratePathArchivoCDR = file.token;
                }
            }
            catch (Exception e)
            {
                _Estado = 0;
                _GeneratePathArchivoCDR = "";
                _UltimoError = e.Message;
            }
            finally
            {
                // Removes the whole temporary folder that holds the downloaded XML, also when the
                // send or the upload above threw.
                if (tempPathArchivoXml.Length != 0) Directory.Delete(Path.GetDirectoryName(tempPathArchivoXml), true);
            }

            return _GeneratePathArchivoCDR;
        }

        /// <summary>
        /// Same flow as GenerarTicket, but it asks for the status of the ticket in NroTicket and
        /// leaves NroTicket unchanged; an empty ticket is passed through as it is.
        /// </summary>
        public String CheckTicket()
        {
            String usuario_sol = _comprobante["usuario_sunat_emisor"].ToString();
            String clave_sol = _comprobante["clave_sunat_emisor"].ToString();
            String servicio_soap = _comprobante["servicio_sunat_emisor"].ToString();
            usecase.sunat.services.ResultSendBill respuesta = new usecase.sunat.services.ResultSendBill();

            _GeneratePathArchivoCDR = "";
            if (_GeneratePathArchivoXml.Length == 0)
            {
                this.GenerarXML();
            }

            var tempPathArchivoXml = "";
            try
            {
                var file = domain.files.ServiceFiles.Download(_GeneratePathArchivoXml, "SRVSQL_FILE");
                tempPathArchivoXml = file.SaveTemporal();
                respuesta = usecase.sunat.services.SunatFacade.GetStatus(usuario_sol, clave_sol, servicio_soap, tempPathArchivoXml,_NroTicket);
                if (respuesta.Estado == 0)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = "";
                    _UltimoError = respuesta.ResponseText;
                }
                if (respuesta.Estado == 1)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = respuesta.PathXML;
                    _UltimoError = respuesta.ResponseText;
                }
                if (respuesta.Estado == 2)
                {
                    _Estado = 0;
                    _GeneratePathArchivoCDR = respuesta.PathXML;
                    _UltimoError = respuesta.ResponseText;
                }
                if (respuesta.Estado == 3)
                {
                    _Estado = 3;
                    _GeneratePathArchivoCDR = respuesta.PathXML;
                    _UltimoError = respuesta.ResponseText;
                }
                
                if (_GeneratePathArchivoCDR.Length != 0)
                {
                    file = domain.files.ServiceFiles.Upload(_GeneratePathArchivoCDR, string.Format("Generado por FTE {0}", DateTime.Now), "FTE-SOLVER", true);
                    _GeneratePathArchivoCDR = file.token;
                }
            }
            catch (Exception e)
            {
                _Estado = 0;
                _GeneratePathArchivoCDR = "";
                _UltimoError = e.Message;
            }
            finally
            {
                // Deletes the whole temporary folder, also when the status call or the upload
                // threw.
                if (tempPathArchivoXml.Length != 0) Directory.Delete(Path.GetDirectoryName(tempPathArchivoXml), true);
            }
            return _GeneratePathArchivoCDR;
        }

        /// <summary>
        /// Writes state, error, paths and ticket to the COMUNICADOBAJA row matched by the header's
        /// comprobante and emisor; the first database error is thrown, and only when there is none
        /// are the detail lines updated.
        /// </summary>
        public void ActualizarComprobante()
        {
            DataSQL data = new DataSQL(new DataConfig.Server() { name_connectionStrings = ConnectionDB });
            var response = data.UpdateData(
                new DBRequest()
                {
                    type = (int)DBRequest.BehaviorDataMode.Update,
                    table = "COMUNICADOBAJA",
                    condition = string.Format("ID_COMUNICADOBAJA={0} and ID_EMISOR={1}", this._comprobante["comprobante"], this._comprobante["emisor"]),
                    items = new List<DBRequest.ItemDBRequest>() { 
                        new DBRequest.ItemDBRequest(){name="ID_COMUNICADOBAJA",value=this._comprobante["comprobante"]}, 
                        new DBRequest.ItemDBRequest(){name="ID_EMISOR",value=this._comprobante["emisor"]}, 
                        new DBRequest.ItemDBRequest(){name="ESTADO",value=this._Estado}, 
                        new DBRequest.ItemDBRequest(){name="ULTIMO_ERROR",value=this._UltimoError}, 
                        new DBRequest.ItemDBRequest(){name="ruta_archivo_xml",value=this._GeneratePathArchivoXml}, 
                        new DBRequest.ItemDBRequest(){name="ruta_archivo_cdr",value=this._GeneratePathArchivoCDR}, 
                        new DBRequest.ItemDBRequest(){name="NRO_TICKET",value=this._NroTicket} 
                    },
                    
                }
            );

            if (response.Errors.Count != 0)
            {
                throw new Exception(response.Errors[0].ToString());
            }

            this.ActualizarEstadoVentaSolver();
        }

        /// <summary>
        /// Same update as ActualizarComprobante but without ESTADO and ULTIMO_ERROR, so the stored
        /// state and error stay as they were.
        /// </summary>
        public void ActualizarPaths()
        {
            DataSQL data = new DataSQL(new DataConfig.Server() { name_connectionStrings = ConnectionDB });
            var response = data.UpdateData(
                new DBRequest()
                {
                    type = (int)DBRequest.BehaviorDataMode.Update,
                    table = "COMUNICADOBAJA",
                    condition = string.Format("ID_COMUNICADOBAJA={0} and ID_EMISOR={1}", this._comprobante["comprobante"], this._comprobante["emisor"]),
                    items = new List<DBRequest.ItemDBRequest>() { 
                        new DBRequest.ItemDBRequest(){name="ID_COMUNICADOBAJA",value=this._comprobante["comprobante"]}, 
                        new DBRequest.ItemDBRequest(){name="ID_EMISOR",value=this._comprobante["emisor"]}, 
                        new DBRequest.ItemDBRequest(){name="ruta_archivo_xml",value=this._GeneratePathArchivoXml}, 
                        new DBRequest.ItemDBRequest(){name="ruta_archivo_cdr",value=this._GeneratePathArchivoCDR},
                        new DBRequest.ItemDBRequest(){name="NRO_TICKET",value=this._NroTicket}
                    },

                }
            );

            if (response.Errors.Count != 0)
            {
                throw new Exception(response.Errors[0].ToString());
            }

            this.ActualizarEstadoVentaSolver();

        }

        /// <summary>
        /// One call per detail row passing the current Estado; rows with an empty cod_emisor are
        /// skipped, and no result is checked.
        /// </summary>
        public void ActualizarEstadoVentaSolver()
        {
            DataSQL data = new DataSQL(new DataConfig.Server());
            foreach (var row in this._detalleComprobante)
            {
                var request = new DBRequest() { type = (int)DBRequest.BehaviorDataMode.DirectCMD, items = new List<DBRequest.ItemDBRequest>(){
                            new DBRequest.ItemDBRequest(){name="script",value="gbl_actualizar_estado_venta_solver_anulada"}, 
                            new DBRequest.ItemDBRequest(){name="emisor",value=this._comprobante["emisor"]},
                            new DBRequest.ItemDBRequest(){name="cod_emisor",value=row["cod_emisor"]},
                            new DBRequest.ItemDBRequest(){name="estado",value=this._Estado} 
                    } };
                if (row["cod_emisor"].ToString().Length != 0)
                    data.RunQuery(request, data.ConfigServer._transactRules, data.ConfigServer._transactField, 2);
            }

        }

        #region JOBS
        /// <summary>
        /// Batch entry point. Each pending cancellation runs build, send, status check and save in
        /// that order; CheckTicket depends on the ticket set by GenerarTicket, and runs only with one.
        /// </summary>
        public static class Jobs
        {
            /// <summary>
            /// Returns how many pending rows were read, not how many succeeded; each row's
            /// exception is caught so the remaining rows still run, and it is only printed when a
            /// console is present.
            /// </summary>
            public static int ProcesarComprobantesPendientes(String ConnectionDB= "SRVSQL_FTE")
            {
                DataSQL data = new DataSQL(new DataConfig.Server() { name_connectionStrings = ConnectionDB });
                var response = data.RunQuery(new DBRequest()
                {
                    type = 0,
                    items = new List<DBRequest.ItemDBRequest>() {
                    new DBRequest.ItemDBRequest(){name="script",value="gbl_obtener_fact_pendientes_baja_fte"} 
                    }
                }, data.ConfigServer._transactRules, data.ConfigServer._transactField, 1);

                if (response.result.rowsCount != 0)
                {
                    foreach (var row in response.result.rows)
                    {
                        try
                        {
                            // A non-numeric ID throws here and skips just this row.
                            int id_emisor = Convert.ToInt32(row["ID_EMISOR"].ToString());
                            int id_comunicado_baja = Convert.ToInt32(row["ID_COMUNICADOBAJA"].ToString());
                            VoidedDocuments _comprobante = new VoidedDocuments(id_comunicado_baja, id_emisor);
                            _comprobante.GenerarXML();
                            _comprobante.GenerarTicket();
                            // Without a ticket there is no status to ask for, and the send's error stays.
                            if (_comprobante._Estado == 3) _comprobante.CheckTicket();
                            _comprobante.ActualizarComprobante();
                            // Prints the communication ID with its last error, which is empty
                            // after a fully successful run.
                            if (global.helper.Utils.IsConsolePresent())
                            {
                                Console.WriteLine(id_comunicado_baja + "-" + _comprobante._UltimoError);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (global.helper.Utils.IsConsolePresent())
                                Console.WriteLine(ex.StackTrace);
                        }
                    }

                }

                return response.result.rowsCount;
            }
        }

        #endregion

    }
}
