/*
 * Checks receipts against SUNAT's public contribuyente API and records the outcome. It also loads
 * receipt line items from XML files and PLE text files into the database. Each public method
 * builds a DBRequest that names a stored script, runs it through a new DataSQL and walks the
 * returned rows. The period validators fetch one OAuth token through ObtenerAccessToken and hand
 * it to ValidarComprobante for every row; that method posts the receipt, maps the returned codes
 * to text and updates DOCUMENTO or DOCUMENTO_PLE_DETALLE. The import methods collect rows in
 * memory and write them in one bulk save at the end. Progress goes to CheckListAuditoria as status
 * "#", a total, one step per item and finally status "A".
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using global.helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace usecase.auditoriat.v1
{
    /// <summary>
    /// Holds only static methods and nested types, with no fields. Calls share nothing except the
    /// database and the static ServicePointManager settings.
    /// </summary>
    public class ValidaComprobante
    {
        /// <summary>
        /// Shape of the validation service's JSON reply, which ValidarComprobante reads with
        /// JsonConvert.
        /// </summary>
        public class JsonValidacionResponse
        { 
            /// <summary>
            /// When false, the data block is not read, so every code stays at "99" unless the
            /// database fallback fills the taxpayer or domicile status.
            /// </summary>
            public bool success { get; set; }
            public string message { get; set; }
            public JsonValidacionResponseData data { get; set; }
            /// <summary>
            /// The three status values are compared as text, so "0" and "00" are different codes; a
            /// code missing from the mapping lists is stored as sent, with the default message.
            /// </summary>
            public class JsonValidacionResponseData
            {
                public string estadoCp { get; set; }
                public string estadoRuc { get; set; }
                public string condDomiRuc { get; set; }
                /// <summary>
                /// Deserialized but not read by any method here; the full reply text is stored in
                /// JSON_VALIDACION_RPTA instead.
                /// </summary>
                public List<string> observaciones { get; set; }
            }
        }
        /// <summary>
        /// Validates the receipts returned for one document id. detalle goes to ValidarComprobante
        /// as uid_ple for every row: an empty value sends each update to DOCUMENTO, and any other
        /// value sends it to DOCUMENTO_PLE_DETALLE with that same C_DETALLE. No checklist progress
        /// is reported here.
        /// </summary>
        public static void ValidarPeriodoPorId(string empresa, string documento, string libro, string detalle)
        {
            try
            {
                DataSQL sql = new DataSQL(new DataConfig.Server(""));
                DBRequest requestquery = new DBRequest
                {
                    items = new List<DBRequest.ItemDBRequest>() {
                        new DBRequest.ItemDBRequest(){ name="script", value= "gbl_obtener_comprobantes_por_id" },
                        new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value= empresa },
                        new DBRequest.ItemDBRequest(){ name="C_DOCUMENTO", value= documento },
                        new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                        new DBRequest.ItemDBRequest(){ name="DETALLE", value= detalle },
                    }
                };
                // The "script" item names the stored query and the other items are its parameters;
                // the rules and field settings come from this DataSQL's own ConfigServer.
                var responseQuery = sql.RunQuery(requestquery, sql.ConfigServer._transactRules, sql.ConfigServer._transactField);
                if (responseQuery.Errors.Count == 0)
                {
                    if (responseQuery.result.rows.Count > 0)
                    {
                        // One token serves every row of the batch. If the token call fails with a
                        // WebException, the token is an empty string and each row is then posted
                        // with an empty bearer value.
                        string tokenAccess = ObtenerAccessToken();
                        foreach (var row in responseQuery.result.rows)
                        {
                            var row_c_document = row["C_DOCUMENTO"].ToString();
                            var row_c_tipo_documento = row["C_TIPO_DOCUMENTO"].ToString();
                            var row_ruc = row["RUC"].ToString();
                            var row_ruc_cliente = row["RUC_CLIENTE"].ToString();
                            var row_tipo = row["TipoDoc"].ToString();
                            var row_serie = row["Serie"].ToString();
                            var row_numero = row["Numero"].ToString();
                            var row_fecha = row["FechaEmision"].ToString();
                            var row_monto = row["Monto"].ToString();

                            // This query supplies no stored taxpayer or domicile status, so the
                            // empty strings leave ValidarComprobante with the service reply alone;
                            // the fallback skips empty values.
                            var row_estado_contribuyente = "";
                            var row_condicion_domicilio = "";
                            ValidarComprobante(row_c_document, empresa, row_c_tipo_documento, row_ruc, row_ruc_cliente, row_tipo, row_serie, row_numero, row_fecha, row_monto, tokenAccess, detalle, row_estado_contribuyente, row_condicion_domicilio);
                        }
                    }
                }
                else
                {
                    // A query error is raised with its first message only.
                    throw new Exception(responseQuery.Errors[0]);
                }
            }
            catch (Exception e)
            {
                // Rethrows with the original stack trace; e is not used.
                throw;
            }
        }
        /// <summary>
        /// Validates every receipt of a company's book for months mesini to mesfin of anio. Each
        /// row passes its own C_DETALLE as uid_ple and its stored taxpayer and domicile status as
        /// the fallback. Unlike ValidarPeriodoPorId, a query error is not raised: the method
        /// returns without validating anything or touching the checklist.
        /// </summary>
        public static void ValidarPeriodo(string empresa, string libro, string anio, string mesini, string mesfin, string checklist = "")
        {
            try
            {
                DataSQL sql = new DataSQL(new DataConfig.Server(""));
                DBRequest requestquery = new DBRequest
                {
                    items = new List<DBRequest.ItemDBRequest>() {
                        new DBRequest.ItemDBRequest(){ name="script", value= "gbl_obtener_comprobantes_para_validar_periodo" },
                        new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value= empresa },
                        new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                        new DBRequest.ItemDBRequest(){ name="ANIO", value= anio },
                        new DBRequest.ItemDBRequest(){ name="DESDE", value= mesini },
                        new DBRequest.ItemDBRequest(){ name="HASTA", value= mesfin },
                    }
                };
                var responseQuery = sql.RunQuery(requestquery, sql.ConfigServer._transactRules, sql.ConfigServer._transactField);
                if (responseQuery.Errors.Count == 0)
                {
                    if (responseQuery.result.rows.Count > 0)
                    {
                        // Any exception, including one from a single row, ends the whole loop and
                        // reaches the caller. In that case the checklist never reaches "A".
                        string tokenAccess = ObtenerAccessToken();
                        // Status "#" is set only after rows exist and the token has been
                        // requested.
                        CheckListAuditoria.SetStatus(checklist, "#");
                        // The total is the row count taken before the loop, and each SetStep below
                        // moves toward it: with 50 rows, 50 steps are recorded before status "A".
                        CheckListAuditoria.SetTotal(checklist, responseQuery.result.rowsCount);
                        foreach (var row in responseQuery.result.rows)
                        {
                            var row_c_document = row["C_DOCUMENTO"].ToString();
                            var row_c_tipo_documento = row["C_TIPO_DOCUMENTO"].ToString();
                            var row_ruc = row["RUC"].ToString();
                            var row_ruc_cliente = row["RUC_CLIENTE"].ToString();
                            var row_tipo = row["TipoDoc"].ToString();
                            var row_serie = row["Serie"].ToString();
                            var row_numero = row["Numero"].ToString();
                            var row_fecha = row["FechaEmision"].ToString();
                            var row_monto = row["Monto"].ToString();
                            // If a row's C_DETALLE is empty, ValidarComprobante updates the
                            // DOCUMENTO row instead of a PLE detail row.
                            var row_uid = row["C_DETALLE"].ToString();

                            // These stored values matter only when the service reply leaves the
                            // matching code at "99".
                            var row_estado_contribuyente = row["ESTADO_CONTRIBUYENTE"].ToString();
                            var row_condicion_domicilio = row["CONDICION_DOMICILIO"].ToString();
                            ValidarComprobante(row_c_document, empresa, row_c_tipo_documento, row_ruc, row_ruc_cliente, row_tipo, row_serie, row_numero, row_fecha, row_monto, tokenAccess, row_uid, row_estado_contribuyente, row_condicion_domicilio);
                            // Called after ValidarComprobante has written the row's update, so
                            // each step stands for a stored result.
                            CheckListAuditoria.SetStep(checklist);
                        }
                        // Reached only when every row has been validated and written.
                        CheckListAuditoria.SetStatus(checklist, "A");
                    }
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }
        /// <summary>
        /// Rebuilds the line items of the period's documents from their XML files into
        /// DOCUMENTO_FTE_DETALLE. A first script runs and its result is discarded; a second script
        /// lists the documents to read. Every item is gathered in memory and saved in one bulk call
        /// at the end. A download or parse failure therefore saves no items, although the first
        /// script has already run by then.
        /// </summary>
        public static void GenerarConceptosComprobantes(string empresa, string libro, string anio, string mesini, string mesfin, string checklist = "")
        {
            // The log lists the parameter declarations, such as "System.String empresa", not the
            // values passed.
            Utils.WriteLogToFile($"Iniciamos proceso {DateTime.Now} params[{String.Join<ParameterInfo>(", ", MethodBase.GetCurrentMethod().GetParameters())}]", MethodBase.GetCurrentMethod().Name);
            var data = new DataSQL(new DataConfig.Server(""));
            // When the connection object reports errors, no script runs and only the closing log
            // line is written.
            if (data.Errors.Count == 0)
            {
                DBRequest request1 = new DBRequest
                {
                    items = new List<DBRequest.ItemDBRequest>
                    {
                        new DBRequest.ItemDBRequest(){ name="script", value="gbl_obtener_documentos_para_eliminar_conceptos_audit" },
                        new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value= empresa },
                        new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                        new DBRequest.ItemDBRequest(){ name="ANIO", value= anio },
                        new DBRequest.ItemDBRequest(){ name="DESDE", value= mesini },
                        new DBRequest.ItemDBRequest(){ name="HASTA", value= mesfin },
                    }
                };
                // The result is discarded, and the extra argument 2 is passed as in ValidarPLE's
                // registration call.
                data.RunQuery(request1, data.ConfigServer._transactRules, data.ConfigServer._transactField, 2);

                DBRequest request2 = new DBRequest
                {
                    items = new List<DBRequest.ItemDBRequest>
                    {
                        new DBRequest.ItemDBRequest(){ name="script", value="gbl_obtener_documentos_para_leer_conceptos_audit" },
                        new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value= empresa },
                        new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                        new DBRequest.ItemDBRequest(){ name="ANIO", value= anio },
                        new DBRequest.ItemDBRequest(){ name="DESDE", value= mesini },
                        new DBRequest.ItemDBRequest(){ name="HASTA", value= mesfin },
                    }
                };
                // Errors of this query are not checked; its rows are read directly.
                var responseQueryInsert = data.RunQuery(request2, data.ConfigServer._transactRules, data.ConfigServer._transactField);

                CheckListAuditoria.SetStatus(checklist, "#");
                // The total counts documents, and SetStep below runs once per document, not once
                // per line item.
                CheckListAuditoria.SetTotal(checklist, responseQueryInsert.result.rowsCount);
                List<Dictionary<string, Object>> masive = new List<Dictionary<string, Object>>();
                foreach (Dictionary<string, Object> item in responseQueryInsert.result.rows)
                {
                    // Each document's file is downloaded and written to a temporary path so the
                    // XML helper can open it by name.
                    var download = domain.files.ServiceFiles.Download(item["C_ARCHIVO"].ToString(), "SRVSQL_FILE", "W_ARCHIVO");
                    string tempFile = download.SaveTemporal();
                    try
                    {
                        // Parsing is keyed on "cac:AccountingCustomerParty". A result without a
                        // "conceptos" entry adds no items for the document but still counts as a
                        // step.
                        var processedValues = global.helper.XML.Helper.Abrir_xml_fte(tempFile, "cac:AccountingCustomerParty");

                        if (processedValues.ContainsKey("conceptos"))
                        {
                            List<Dictionary<string, Object>> conceptos = processedValues["conceptos"] as List<Dictionary<string, Object>>;
                            // C_ITEM numbers items from 1 within each document: a document with
                            // three concepts gets 1, 2 and 3, and the next document starts again
                            // at 1.
                            int cont = 0;
                            foreach (Dictionary<string, object> concepto in conceptos)
                            {
                                cont++;
                                // Every key read from the concept must be present, or the indexer
                                // throws KeyNotFoundException and the run ends before the bulk
                                // save. FEC_PROCESO takes the clock time of each item.
                                masive.Add(new Dictionary<string, object>
                                {
                                    ["C_EMPRESA"] = item["C_EMPRESA"],
                                    ["C_DOCUMENTO"] = item["C_DOCUMENTO"],
                                    ["C_ITEM"] = cont,
                                    ["ORDEN"] = concepto["orden"],
                                    ["DESCRIPCION"] = concepto["concepto"],
                                    ["BASE_IMPONIBLE"] = concepto["baseImpuesto"],
                                    ["IGV"] = concepto["impuesto"],
                                    ["CANT"] = concepto["cantidad"],
                                    ["COD_ARTICULO"] = concepto["cod_concepto"],
                                    ["FEC_PROCESO"] = DateTime.Now,
                                    ["AllowanceChargeReasonCode"] = concepto["AllowanceChargeReasonCode"],
                                    ["MultiplierFactorNumeric"] = concepto["MultiplierFactorNumeric"],
                                    ["Amount"] = concepto["Amount"],
                                    ["BaseAmount"] = concepto["BaseAmount"],
                                    ["PRECIO_ITEM"] = concepto["precio_item"],
                                    ["PERIODO"] = item["PERIODO"],
                                    ["JSON_XML_ITEM"] = concepto["json_item"],
                                });
                            }
                        }
                    }
                    finally
                    {
                        // Deletes the whole folder that holds the temporary file, recursively, not
                        // just the file. This runs whether or not parsing threw.
                        if (File.Exists(tempFile))
                        {
                            Directory.Delete(Path.GetDirectoryName(tempFile), true);
                        }
                    }
                    // Not reached when parsing throws, because the exception leaves the loop right
                    // after the finally block.
                    CheckListAuditoria.SetStep(checklist);
                }

                // The type map declares the types of the listed columns for the bulk save; columns
                // not listed, such as C_EMPRESA or DESCRIPCION, get no declared type in this call.
                var responseMasive = data.MasiveSaveData("DOCUMENTO_FTE_DETALLE", masive, new Dictionary<string, Type>() {
                    {"ORDEN", typeof(Int32) },
                    {"BASE_IMPONIBLE", typeof(Decimal) },
                    {"IGV", typeof(Decimal) },
                    {"CANT", typeof(Decimal) },
                    {"AllowanceChargeReasonCode", typeof(Decimal) },
                    {"MultiplierFactorNumeric", typeof(Decimal) },
                    {"Amount", typeof(Decimal) },
                    {"BaseAmount", typeof(Decimal) },
                    {"PRECIO_ITEM", typeof(Decimal) },
                    {"FEC_PROCESO", typeof(DateTime) },
                    {"JSON_XML_ITEM", typeof(String) },
                });
                // A failed bulk save is only logged: status "A" is still set and no exception
                // reaches the caller.
                if (responseMasive != "OK")
                {
                    Utils.WriteLogToFile($"Error al grabar datos masivamente: {responseMasive}", MethodBase.GetCurrentMethod().Name);
                }
                CheckListAuditoria.SetStatus(checklist, "A");
            }
            Utils.WriteLogToFile($"Finalizando proceso {DateTime.Now}", MethodBase.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Gets an OAuth bearer token from SUNAT's security endpoint with the client-credentials
        /// grant. The client id is CODIGO_PARAMETRO_4 of the first "Datos clave sol" row and the
        /// secret is the same column of the second row, so that query must return at least two rows
        /// in that order. A WebException from the token call yields an empty string; other
        /// failures, such as a missing row, reach the caller.
        /// </summary>
        private static string ObtenerAccessToken()
        {
            var data = new DataSQL(new DataConfig.Server(""));
            DBRequest request = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>() {
                    new DBRequest.ItemDBRequest(){ name="script", value= "gbl_obtener_parametro_general" },
                    new DBRequest.ItemDBRequest(){ name="tipoParametro", value= "Datos clave sol" }
                }
            };
            var responseQuery = data.RunQuery(request, data.ConfigServer._transactRules, data.ConfigServer._transactField);
            var user = responseQuery.result.rows[0]["CODIGO_PARAMETRO_4"].ToString();
            var pass = responseQuery.result.rows[1]["CODIGO_PARAMETRO_4"].ToString();
            string accessToken;
            try
            {
                // These ServicePointManager properties are static, so they affect every later
                // HttpWebRequest in the application, not only this one; ValidarComprobante sets
                // the same values again.
                ServicePointManager.UseNagleAlgorithm = true;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The scope asks for the contribuyentes API that ValidarComprobante calls. The id
                // and secret go through Uri.EscapeDataString so characters such as & or = cannot
                // split the form body.
                var req_param = $"grant_type=client_credentials&scope=https://api.sunat.gob.pe/v1/contribuyente/contribuyentes&client_id={Uri.EscapeDataString(user)}&client_secret={Uri.EscapeDataString(pass)}";
                var byteData = Encoding.UTF8.GetBytes(req_param);
                // The client id is also part of the endpoint path.
                var req = (HttpWebRequest)WebRequest.Create($"https://api-seguridad.sunat.gob.pe/v1/clientesextranet/{user}/oauth2/token/");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must equal the UTF-8 byte count, not the string length, because
                // the body is written as those bytes.
                req.ContentLength = byteData.Length;
                Stream postData = req.GetRequestStream();
                postData.Write(byteData, 0, byteData.Length);
                // The request stream must be closed before GetResponse so the body is complete.
                postData.Close();

                using (var response = (HttpWebResponse)req.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var result = reader.ReadToEnd();
                    // The reply is read as a dynamic object, and only its access_token field is
                    // used.
                    dynamic descrip = JsonConvert.DeserializeObject(result);
                    accessToken = descrip.access_token;
                }
            }
            catch (WebException e)
            {
                // The failure is not reported; callers receive an empty token and go on to post
                // every receipt with it.
                accessToken = "";
            }
            return accessToken;
        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal: a'b becomes
        /// a''b. A null value stays null.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return valor?.Replace("'", "''");
        }
        /// <summary>
        /// Posts one receipt to SUNAT's validarcomprobante endpoint and writes the outcome, the
        /// request JSON and the raw reply to the database. Every status starts at code "99" with a
        /// default message. A successful reply replaces the codes it contains, and any taxpayer or
        /// domicile code still at "99" then falls back to contribuyente and condicion. Exceptions
        /// inside the try are caught and their message is stored as the reply, so the update still
        /// runs when validation fails. With searchPadron set, a lookup of ruc_cliente first
        /// replaces both fallback values.
        /// </summary>
        public static void ValidarComprobante(string c_documento, string empresa, string c_tipo_documento, string ruc, string ruc_cliente, string tipo, string serie, string numero, string fecha, string monto, string tokenAccess, string uid_ple = "", string contribuyente = "", string condicion = "", bool searchPadron = false)
        {
            // The body is built by interpolation, with every field sent as a JSON string,
            // including monto; fecha and monto are sent in the text form the caller passes.
            string request = $"{{\"numRuc\":\"{ruc}\",\"codComp\":\"{tipo}\",\"numeroSerie\":\"{serie}\",\"numero\":\"{numero}\",\"fechaEmision\":\"{fecha}\",\"monto\":\"{monto}\"}}";

            // "99" marks a status that neither the reply nor the fallback has set; the fallback
            // blocks below test for it.
            string estado_cp_codigo = "99";
            string estado_cp_mensaje = "Error al validar comprobante";
            string estado_ruc_codigo = "99";
            string estado_ruc_mensaje = "No existe";
            string estado_dom_codigo = "99";
            string estado_dom_mensaje = "No existe";
            string data_response = "";
            DataSQL data = new DataSQL(new DataConfig.Server(""));
            // Table and condition are filled in at the end, once uid_ple decides which table is
            // updated.
            DBRequest request_db = new DBRequest() { type = (int)DBRequest.BehaviorDataMode.Update, table = "", condition = "" };
            try
            {
                // The lookup uses ruc_cliente, while the service call uses ruc. When the lookup
                // has no row or reports errors, the passed-in values stay.
                if (searchPadron)
                {
                    DBRequest request1 = new DBRequest
                    {
                        items = new List<DBRequest.ItemDBRequest> {
                            new DBRequest.ItemDBRequest() { name = "script", value = "gbl_buscar_nro_documento_padron_ruc" },
                            new DBRequest.ItemDBRequest() { name = "NRO_DOCUMENTO", value = ruc_cliente }
                        }
                    };
                    var responseQuery = data.RunQuery(request1, data.ConfigServer._transactRules, data.ConfigServer._transactField);
                    if (responseQuery.Errors.Count == 0)
                    {
                        if (responseQuery.result.rows.Count > 0)
                        {
                            contribuyente = (string)responseQuery.result.rows[0]["ESTADO_CONTRIBUYENTE"];
                            condicion = (string)responseQuery.result.rows[0]["CONDICION_DOMICILIO"];
                        }
                    }
                }

                ServicePointManager.UseNagleAlgorithm = true;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var _byteData = Encoding.UTF8.GetBytes(request);
                // The issuer's RUC appears both in the path and in the numRuc field of the body.
                var link = $"https://api.sunat.gob.pe/v1/contribuyente/contribuyentes/{ruc}/validarcomprobante";
                var _req = (HttpWebRequest)WebRequest.Create(link);
                _req.Method = "POST";
                _req.Headers.Add("Authorization", $"Bearer {tokenAccess}");
                _req.ContentType = "application/json";
                _req.ContentLength = _byteData.Length;
                Stream postDataRo = _req.GetRequestStream();
                postDataRo.Write(_byteData, 0, _byteData.Length);
                postDataRo.Close();

                // A non-success HTTP status makes GetResponse throw a WebException, which lands in
                // the catch below. Neither the reply mapping nor the database fallback runs then,
                // so all codes stay at "99".
                using (var response = (HttpWebResponse)_req.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    data_response = reader.ReadToEnd();
                    JsonValidacionResponse dataResponse = JsonConvert.DeserializeObject<JsonValidacionResponse>(data_response);

                    // When success is false the reply is still stored, but only the database
                    // fallback can change the taxpayer and domicile codes.
                    if (dataResponse.success)
                    {
                        if (dataResponse.data.estadoCp != null)
                        {
                            // The code is stored as sent; for a value outside "0" to "4" the
                            // message stays "Error al validar comprobante".
                            estado_cp_codigo = dataResponse.data.estadoCp;
                            if (dataResponse.data.estadoCp.Equals("0")) estado_cp_mensaje = "Comprobante no informado";
                            if (dataResponse.data.estadoCp.Equals("1")) estado_cp_mensaje = "Comprobante aceptado";
                            if (dataResponse.data.estadoCp.Equals("2")) estado_cp_mensaje = "Comunicado en una baja";
                            if (dataResponse.data.estadoCp.Equals("3")) estado_cp_mensaje = "Con autorización de imprenta";
                            if (dataResponse.data.estadoCp.Equals("4")) estado_cp_mensaje = "No autorizado por imprenta";
                        }
                        if (dataResponse.data.estadoRuc != null)
                        {
                            // An unlisted taxpayer code is stored as sent, with the message "No
                            // existe".
                            estado_ruc_codigo = dataResponse.data.estadoRuc;
                            if (dataResponse.data.estadoRuc.Equals("00")) estado_ruc_mensaje = "ACTIVO";
                            if (dataResponse.data.estadoRuc.Equals("01")) estado_ruc_mensaje = "BAJA PROVISIONAL";
                            if (dataResponse.data.estadoRuc.Equals("02")) estado_ruc_mensaje = "BAJA PROV. POR OFICIO";
                            if (dataResponse.data.estadoRuc.Equals("03")) estado_ruc_mensaje = "SUSPENSION TEMPORAL";
                            if (dataResponse.data.estadoRuc.Equals("10")) estado_ruc_mensaje = "BAJA DEFINITIVA";
                            if (dataResponse.data.estadoRuc.Equals("11")) estado_ruc_mensaje = "BAJA DE OFICIO";
                            if (dataResponse.data.estadoRuc.Equals("22")) estado_ruc_mensaje = "INHABILITADO-VENT.UNICA";
                        }
                        if (dataResponse.data.condDomiRuc != null)
                        {
                            // An unlisted domicile code is likewise stored as sent, with the
                            // message "No existe".
                            estado_dom_codigo = dataResponse.data.condDomiRuc;
                            if (dataResponse.data.condDomiRuc.Equals("00")) estado_dom_mensaje = "HABIDO";
                            if (dataResponse.data.condDomiRuc.Equals("09")) estado_dom_mensaje = "PENDIENTE";
                            if (dataResponse.data.condDomiRuc.Equals("11")) estado_dom_mensaje = "POR VERIFICAR";
                            if (dataResponse.data.condDomiRuc.Equals("12")) estado_dom_mensaje = "NO HABIDO";
                            if (dataResponse.data.condDomiRuc.Equals("20")) estado_dom_mensaje = "NO HALLADO";
                        }
                    }
                    //Params from database
                    if (contribuyente != null)
                    {
                        // The database value is used only when the reply left the code at "99".
                        // With no estadoRuc in the reply and contribuyente "ACTIVO", code "00" and
                        // message "ACTIVO" are stored. An unlisted text such as "OTRO" becomes the
                        // message while the code stays "99".
                        if (estado_ruc_codigo.Equals("99"))
                        {
                            if (!string.IsNullOrEmpty(contribuyente))
                            {
                                estado_ruc_mensaje = contribuyente;
                                if (contribuyente.Equals("ACTIVO")) estado_ruc_codigo = "00";
                                if (contribuyente.Equals("BAJA PROVISIONAL")) estado_ruc_codigo = "01";
                                if (contribuyente.Equals("BAJA PROV. POR OFICIO")) estado_ruc_codigo = "02";
                                if (contribuyente.Equals("SUSPENSION TEMPORAL")) estado_ruc_codigo = "03";
                                if (contribuyente.Equals("BAJA DEFINITIVA")) estado_ruc_codigo = "10";
                                if (contribuyente.Equals("BAJA DE OFICIO")) estado_ruc_codigo = "11";
                                if (contribuyente.Equals("INHABILITADO-VENT.UNICA")) estado_ruc_codigo = "22";
                            }
                        }
                    }
                    if (condicion != null)
                    {
                        // Same fallback for the domicile: "NO HABIDO" from the database gives code
                        // "12" when the reply set none.
                        if (estado_dom_codigo.Equals("99"))
                        {
                            if (!string.IsNullOrEmpty(condicion))
                            {
                                estado_dom_mensaje = condicion;
                                if (condicion.Equals("HABIDO")) estado_dom_codigo = "00";
                                if (condicion.Equals("PENDIENTE")) estado_dom_codigo = "09";
                                if (condicion.Equals("POR VERIFICAR")) estado_dom_codigo = "11";
                                if (condicion.Equals("NO HABIDO")) estado_dom_codigo = "12";
                                if (condicion.Equals("NO HALLADO")) estado_dom_codigo = "20";
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is kept; the statuses set before the exception are still
                // written below.
                data_response = e.Message;
            }

            // Both tables receive the same columns; FECHA_VALIDACION_SUNAT records when this
            // attempt ran, whether it succeeded or not.
            request_db.add_item("C_EMPRESA", empresa);
            request_db.add_item("C_DOCUMENTO", c_documento);
            request_db.add_item("VALIDACION_COMPROBANTE_CODIGO", estado_cp_codigo);
            request_db.add_item("VALIDACION_COMPROBANTE_ESTADO", estado_cp_mensaje);
            request_db.add_item("VALIDACION_CONTRIBUYENTE_CODIGO", estado_ruc_codigo);
            request_db.add_item("VALIDACION_CONTRIBUYENTE_ESTADO", estado_ruc_mensaje);
            request_db.add_item("VALIDACION_DOMICILIARIA_CODIGO", estado_dom_codigo);
            request_db.add_item("VALIDACION_DOMICILIARIA_ESTADO", estado_dom_mensaje);
            request_db.add_item("JSON_VALIDACION_REQ", request);
            request_db.add_item("JSON_VALIDACION_RPTA", data_response);
            request_db.add_item("FECHA_VALIDACION_SUNAT", DateTime.Now);
            // An empty uid_ple targets the DOCUMENTO row by company and document. Any other value
            // targets one DOCUMENTO_PLE_DETALLE row, keyed also by document type and C_DETALLE.
            if (uid_ple.Equals(""))
            {
                request_db.table = "DOCUMENTO";
                // The values go through EscaparSql because the condition is passed as SQL text.
                request_db.condition = $"C_EMPRESA='{EscaparSql(empresa)}' and C_DOCUMENTO='{EscaparSql(c_documento)}'";
            }
            else
            {
                request_db.table = "DOCUMENTO_PLE_DETALLE";
                request_db.condition = $"C_EMPRESA='{EscaparSql(empresa)}' and C_DOCUMENTO='{EscaparSql(c_documento)}' and C_TIPO_DOCUMENTO='{EscaparSql(c_tipo_documento)}' and C_DETALLE='{EscaparSql(uid_ple)}'";
                // For the PLE table the key columns are also written as items, with the same
                // values the condition matches.
                request_db.add_item("C_TIPO_DOCUMENTO", c_tipo_documento);
                request_db.add_item("C_DETALLE", uid_ple);
            }
            // Outside the try, so a failed update reaches the caller and, in the batch methods,
            // ends the batch.
            data.UpdateData(request_db);
        }
        /// <summary>
        /// Imports the period's PLE text files for a book and registers them through a script. Each
        /// file line is split on '|', and field i goes to the column named by CODIGO_PARAMETRO_2 of
        /// parameter row i. The "vet" book uses the "Estructura PLE" layout and any other book uses
        /// "Estructura PLE Compras". All lines of all files are collected first;
        /// DOCUMENTO_PROCESO_MASIVO is then emptied, filled in one bulk save, read by the
        /// registration script and emptied again.
        /// </summary>
        public static void ValidarPLE(string empresa, string libro, string anio, string desde, string hasta, string checklist = "")
        {
            try
            {
                DataSQL sql = new DataSQL(new DataConfig.Server(""));

                #region comprobantes
                string tipoParametro = "";
                if (libro.Equals("vet"))
                {
                    tipoParametro = "Estructura PLE";
                }
                else
                {
                    tipoParametro = "Estructura PLE Compras";
                }
                DBRequest requestParam = new DBRequest
                {
                    items = new List<DBRequest.ItemDBRequest>() {
                        new DBRequest.ItemDBRequest(){ name="script", value= "gbl_obtener_parametro_general" },
                        new DBRequest.ItemDBRequest(){ name="TIPOPARAMETRO", value= tipoParametro }
                    }
                };
                // The parameter rows must come back in file column order, because their position
                // picks the field.
                var responseParam = sql.RunQuery(requestParam, sql.ConfigServer._transactRules, sql.ConfigServer._transactField);

                DBRequest requestquery = new DBRequest
                {
                    items = new List<DBRequest.ItemDBRequest>() {
                        new DBRequest.ItemDBRequest(){ name="script", value= "q_auditoriat_procesos_cargaarchivos_procesar_obtenerple" },
                        new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value= empresa },
                        new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                        new DBRequest.ItemDBRequest(){ name="ANIO", value= anio },
                        new DBRequest.ItemDBRequest(){ name="DESDE", value= desde },
                        new DBRequest.ItemDBRequest(){ name="HASTA", value= hasta },
                    }
                };
                var responseQuery = sql.RunQuery(requestquery, sql.ConfigServer._transactRules, sql.ConfigServer._transactField);

                // If either query reports errors or no files are listed, nothing is imported and
                // the checklist is left alone.
                if (responseParam.Errors.Count == 0 && responseQuery.Errors.Count == 0)
                {
                    if (responseQuery.result.rows.Count > 0)
                    {
                        CheckListAuditoria.SetStatus(checklist, "#");
                        List<Dictionary<string, Object>> masive = new List<Dictionary<string, Object>>();
                        foreach (var row in responseQuery.result.rows)
                        {
                            #region file
                            var download = domain.files.ServiceFiles.Download(row["C_ARCHIVO"].ToString(), "SRVSQL_FILE", "W_ARCHIVO");
                            // This first pass only counts lines by splitting on '\n', and SetTotal
                            // is called once per file. A file ending in a newline counts one more
                            // than the lines read below: "a\nb\n" gives 3 against 2.
                            using (var reader = new StreamReader(download.GetStream()))
                            {
                                string text = reader.ReadToEnd();
                                string[] lines = text.Split('\n');
                                CheckListAuditoria.SetTotal(checklist, lines.Length);
                            }
                            // A second GetStream call reads the same download again for the import
                            // itself.
                            using (var reader = new StreamReader(download.GetStream()))
                            {
                                string line;
                                var symbol = '|';
                                while ((line = reader.ReadLine()) != null)
                                {
                                    string[] values = line.Split(symbol);
                                    // Each line starts from fixed values and empty columns, and
                                    // the parameter mapping below overwrites or adds keys.
                                    // RUC_SUPPLIER comes from the listing row's Codigo, the same
                                    // for every line of a file.
                                    Dictionary<string, Object> dictionary_ple = new Dictionary<string, Object>()
                                    {
                                        {"C_ID","" },
                                        {"C_EMPRESA",empresa},
                                        {"C_TIPO_DOCUMENTO",row["C_TIPO_DOCUMENTO"].ToString()},
                                        {"PERIODO",row["PERIODO"].ToString()},
                                        {"C_USUARIO","usuario_carga"},
                                        {"FEC_ENV",DateTime.Now},
                                        {"COMENTARIO",""},
                                        {"IND_ESTADO","P"},
                                        {"DOC_RUC","" },
                                        {"DOC_RAZON_SOCIAL","" },
                                        {"DOC_TIPO","" },
                                        {"DOC_NUMERO","" },
                                        {"DOC_FECHA_EMISION","" },
                                        {"DOC_MONEDA","" },
                                        {"DOC_MONTO","" },
                                        {"DOC_IGV","" },
                                        {"DOC_BASE","" },
                                        {"DOC_TIPO_REF","" },
                                        {"DOC_NUMERO_REF","" },
                                        {"DOC_XML","" },
                                        {"DOC_PDF","" },
                                        {"DOC_CDR","" },
                                        {"RUC_SUPPLIER",row["Codigo"].ToString()},
                                        {"RUC_CUSTOMER",""},
                                        {"NOMBRE_SUPPLIER",""},
                                        {"NOMBRE_CUSTOMER",""},
                                    };
                                    // C_ID counts lines from 1 across all files of the run, not
                                    // per file: after 40 lines of a first file, the next file's
                                    // first line gets 41.
                                    dictionary_ple["C_ID"] = masive.Count + 1;
                                    for (int i = 0; i < responseParam.result.rows.Count; i++)
                                    {
                                        Dictionary<string, object> param = responseParam.result.rows[i];
                                        // A parameter row with an empty CODIGO_PARAMETRO_2 skips
                                        // its field, so that column of the line is ignored.
                                        if (param["CODIGO_PARAMETRO_2"] != null && !string.IsNullOrEmpty(param["CODIGO_PARAMETRO_2"].ToString()))
                                        {
                                            dictionary_ple[param["CODIGO_PARAMETRO_2"].ToString()] = values[i];
                                        }
                                    }
                                    if (dictionary_ple.Count != 0)
                                    {
                                        // Series and number are joined, so SERIE "F001" and number
                                        // "123" give "F001-123"; empty reference parts give "-".
                                        // The mapping must supply SERIE and SERIE_REF, or the
                                        // indexer throws.
                                        dictionary_ple["DOC_NUMERO"] = dictionary_ple["SERIE"] + "-" + dictionary_ple["DOC_NUMERO"];
                                        dictionary_ple["DOC_NUMERO_REF"] = dictionary_ple["SERIE_REF"] + "-" + dictionary_ple["DOC_NUMERO_REF"];
                                        dictionary_ple.Remove("SERIE");
                                        dictionary_ple.Remove("SERIE_REF");

                                        // Convert.ToDateTime parses with the current culture, and
                                        // the date is stored back as day/month/year text.
                                        dictionary_ple["DOC_FECHA_EMISION"] = Convert.ToDateTime(dictionary_ple["DOC_FECHA_EMISION"]).ToString("dd/MM/yyyy");
                                        // NOMBRE_SUPPLIER carries the exchange rate as a float, 0
                                        // when TIPO_CAMBIO is null or empty; TIPO_CAMBIO is then
                                        // removed from the row.
                                        dictionary_ple["NOMBRE_SUPPLIER"] = dictionary_ple["TIPO_CAMBIO"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["TIPO_CAMBIO"].ToString()) ? 0 : float.Parse(dictionary_ple["TIPO_CAMBIO"].ToString());
                                        dictionary_ple.Remove("TIPO_CAMBIO");

                                        // The base adds the exempt and non-taxed amounts. For
                                        // "vet", a base of 100 with 20 exonerated and 0 unaffected
                                        // gives 120; other books add the three NO_GRAVADAS columns
                                        // instead. Empty amounts count as 0, and the added columns
                                        // are removed afterwards.
                                        float opgravadas = dictionary_ple["DOC_BASE"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["DOC_BASE"].ToString()) ? 0 : float.Parse(dictionary_ple["DOC_BASE"].ToString());

                                        if (libro.Equals("vet"))
                                        {
                                            opgravadas += dictionary_ple["OP_EXONERADA"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["OP_EXONERADA"].ToString()) ? 0 : float.Parse(dictionary_ple["OP_EXONERADA"].ToString());
                                            opgravadas += dictionary_ple["OP_INAFECTA"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["OP_INAFECTA"].ToString()) ? 0 : float.Parse(dictionary_ple["OP_INAFECTA"].ToString());
                                            dictionary_ple.Remove("OP_EXONERADA");
                                            dictionary_ple.Remove("OP_INAFECTA");
                                        }
                                        else
                                        {
                                            opgravadas += dictionary_ple["NO_GRAVADAS_1"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["NO_GRAVADAS_1"].ToString()) ? 0 : float.Parse(dictionary_ple["NO_GRAVADAS_1"].ToString());
                                            opgravadas += dictionary_ple["NO_GRAVADAS_2"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["NO_GRAVADAS_2"].ToString()) ? 0 : float.Parse(dictionary_ple["NO_GRAVADAS_2"].ToString());
                                            opgravadas += dictionary_ple["NO_GRAVADAS_3"] == null ? 0 : string.IsNullOrEmpty(dictionary_ple["NO_GRAVADAS_3"].ToString()) ? 0 : float.Parse(dictionary_ple["NO_GRAVADAS_3"].ToString());
                                            dictionary_ple.Remove("NO_GRAVADAS_1");
                                            dictionary_ple.Remove("NO_GRAVADAS_2");
                                            dictionary_ple.Remove("NO_GRAVADAS_3");
                                        }

                                        // Amounts not in PEN are divided by the exchange rate. For
                                        // example, a base of 120 at a rate of 3.75 gives 32. The
                                        // currency, IGV and total columns must hold parseable
                                        // values on this path. A line without a rate keeps its
                                        // amounts as they are.
                                        if (!dictionary_ple["DOC_MONEDA"].Equals("PEN") && (float)dictionary_ple["NOMBRE_SUPPLIER"] != 0)
                                        {
                                            // The rate is parsed again from the text form of the
                                            // float stored above.
                                            float tipocambio = float.Parse(dictionary_ple["NOMBRE_SUPPLIER"].ToString());
                                            dictionary_ple["DOC_BASE"] = (opgravadas / tipocambio);
                                            dictionary_ple["DOC_IGV"] = float.Parse(dictionary_ple["DOC_IGV"].ToString()) / tipocambio;
                                            dictionary_ple["DOC_MONTO"] = float.Parse(dictionary_ple["DOC_MONTO"].ToString()) / tipocambio;
                                        }
                                        else
                                        {
                                            // In PEN, or with no rate, only DOC_BASE changes;
                                            // DOC_IGV and DOC_MONTO keep the text read from the
                                            // file.
                                            dictionary_ple["DOC_BASE"] = opgravadas;
                                        }
                                        masive.Add(dictionary_ple);
                                    }
                                    // One step per line read, which matches the file's total
                                    // except for the trailing newline case.
                                    CheckListAuditoria.SetStep(checklist);
                                }
                            }
                            #endregion
                        }

                        #region guardar
                        // With no collected lines the bulk save and the script are skipped, but
                        // the staging table is still emptied below.
                        if (masive.Count != 0)
                        {
                            // Emptied first so only this run's lines reach the registration
                            // script.
                            sql.RunCommand("TRUNCATE TABLE DOCUMENTO_PROCESO_MASIVO");
                            var resMasive = sql.MasiveSaveData("DOCUMENTO_PROCESO_MASIVO", masive);
                            // A failed bulk save is not reported: the script is skipped, the table
                            // is emptied and status "A" is still set.
                            if (resMasive == "OK")
                            {
                                DBRequest requestquery2 = new DBRequest
                                {
                                    type = (int)DBRequest.BehaviorDataMode.DirectCMD,
                                    items = new List<DBRequest.ItemDBRequest>() {
                                        new DBRequest.ItemDBRequest(){ name="script", value= "gbl_registrar_documentos_masivos_ple_v2" },
                                        new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value= empresa },
                                        new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                                        new DBRequest.ItemDBRequest(){ name="ANIO", value= anio },
                                        new DBRequest.ItemDBRequest(){ name="DESDE", value= desde },
                                        new DBRequest.ItemDBRequest(){ name="HASTA", value= hasta },
                                    }
                                };
                                // Runs in DirectCMD mode with the extra argument 2, and its result
                                // is not read.
                                sql.RunQuery(requestquery2, sql.ConfigServer._transactRules, sql.ConfigServer._transactField, 2);
                            }
                        }
                        // Emptied again, so a normal run leaves the staging table empty.
                        sql.RunCommand("TRUNCATE TABLE DOCUMENTO_PROCESO_MASIVO");
                        #endregion
                        CheckListAuditoria.SetStatus(checklist, "A");
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                // A line that cannot be read stops the import before anything is saved, and the
                // error reaches the caller.
                throw;
            }
        }
        #region JOBS
        /// <summary>
        /// Holds the job entry point, which drives ValidarPeriodo with the checklist "-".
        /// </summary>
        public static class Jobs
        {
            /// <summary>
            /// Validates pending receipts of the current year for the given book, "048" by default.
            /// Each row of the totals query names a company and a year, and ValidarPeriodo runs for
            /// that company with MES_FIN as both the start and end month. Returns the number of
            /// rows handled, or 0 when there are none.
            /// </summary>
            public static int JobValidarPendientesTotal(string libro = "048")
            {
                int items = 0;
                try
                {
                    DataSQL sql = new DataSQL(new DataConfig.Server(""));
                    DBRequest requestquery = new DBRequest
                    {
                        items = new List<DBRequest.ItemDBRequest>() {
                            new DBRequest.ItemDBRequest(){ name="script", value= "gbl_obtener_comprobantes_para_validar_periodo_totales" },
                            new DBRequest.ItemDBRequest(){ name="ANIO", value= DateTime.Now.Year },
                            new DBRequest.ItemDBRequest(){ name="LIBRO", value= libro },
                        }
                    };
                    var responseQuery = sql.RunQuery(requestquery, sql.ConfigServer._transactRules, sql.ConfigServer._transactField);
                    if (responseQuery.Errors.Count == 0)
                    {
                        if (responseQuery.result.rows.Count > 0)
                        {
                            foreach (var row in responseQuery.result.rows)
                            {
                                // A failure of ValidarPeriodo, like one of the totals query, reaches
                                // the rethrow below.
                                ValidarPeriodo(row["C_EMPRESA"].ToString(), libro, row["ANIO"].ToString(), row["MES_FIN"].ToString(), row["MES_FIN"].ToString(), "-");
                            }
                            // Set only after every row has been processed, so a failure on any row
                            // throws instead of returning a count.
                            items = responseQuery.result.rows.Count;
                        }
                    }
                    else
                    {
                        // A query error is raised with its first message only.
                        throw new Exception(responseQuery.Errors[0]);
                    }
                }
                catch (Exception e)
                {
                    // Raises a new Exception with the caught message and the caught exception's
                    // own InnerException, not the caught exception itself, so its type and stack
                    // trace are not passed on.
                    throw new Exception(e.Message, e.InnerException);
                }
                return items;
            }
        }
        #endregion
    }
}
