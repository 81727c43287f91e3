/*
 * Reads a pending integration row, slices its fixed-width CONTENIDO text into named measurements,
 * converts them to numbers and dates, and inserts one PACIENTE_TRIAJE row for a resolved or newly
 * registered patient. The field widths and names come from a general-parameter query, so the
 * layout can change without code changes. Patient resolution tries an ID_REF lookup, then a
 * document number decoded from the hex content, and finally registers a new patient, filling in
 * names from an external HTTP lookup for 8-character documents. Every outcome is written back to
 * BALANCE.INTEGRACION as IND_ESTADO "*" with a success note, or "E" with the exception message.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace usecase.balance.v1
{
    /// <summary>
    /// Static entry points for processing integration rows; Jobs.JobValidarPendientes drives
    /// ProcesarInformacionPorId once for each pending row.
    /// </summary>
    public  class ProcesarInformacion
    {
        /// <summary>
        /// Runs the whole pipeline for one integration ID. Any exception inside the try, whether
        /// from parsing, lookup or insert, is caught and recorded on the integration row, so the
        /// method returns normally to its caller.
        /// </summary>
        public static void ProcesarInformacionPorId(string id)
        {

            try
            {
                // ObtenerDatos returns null when the query reports errors or finds no row. In that
                // case the method returns without touching the status columns, so the row stays as
                // it was.
                Dictionary<string, object> datosIntegracion = ObtenerDatos(id);

                if (datosIntegracion == null)
                    return;

                // CONTENIDO is the raw fixed-width payload; every field below is cut from it by
                // position.
                string Contenido = datosIntegracion["CONTENIDO"].ToString();

                //Estructura del Contenido
                DBRequest request = new DBRequest();
                // The parameter row of type "Estructura de Balance App" holds the layout.
                // CODIGO_PARAMETRO is a comma list of field widths, and CODIGO_PARAMETRO_2 is a
                // parallel comma list of field names.
                request.items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest
                    {
                        name  = "script",
                        value="gbl_obtener_parametro_general"
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "tipoParametro",
                        value="Estructura de Balance App"
                    }
                };

                // This DataSQL is built without setting name_connectionStrings, unlike the BALANCE
                // and MISC connections used later, so it runs on whatever default the Server
                // configuration gives.
                DataSQL _sql_misc = new DataSQL(new DataConfig.Server(""));
                DBResponse _response = _sql_misc.RunQuery(request, _sql_misc.ConfigServer._transactRules, _sql_misc.ConfigServer._transactField);
                // Only rows whose CODIGO_PARAMETRO_3 is "00" are kept, and the first is used. If
                // none match, indexing [0] throws and the row is marked "E".
                List<Dictionary<string, object>> parametrosContenido = _response.result.rows.FindAll(x => x["CODIGO_PARAMETRO_3"].ToString().Equals("00"));
                // Widths and names are matched by index. If CAMPOS has fewer entries than
                // CONTENIDO, reading CAMPOS[i] throws once the loop gets that far.
                string[] CONTENIDO = parametrosContenido[0]["CODIGO_PARAMETRO"].ToString().Split(',');
                string[] CAMPOS = parametrosContenido[0]["CODIGO_PARAMETRO_2"].ToString().Split(',');

                // Running offset into Contenido; each field starts where the previous one ended.
                int totalBytesLeidos = 0;
                Dictionary<string, object> actividad = new Dictionary<string, object>();
                // Example: widths "4,10,16" with a 20-character Contenido read the first field at
                // 0–3 and the second at 4–13. The third needs 14+16=30 > 20, so the loop stops and
                // every later name is missing from actividad.
                for (int i = 0; i < CONTENIDO.Length; i++)
                {
                    // Stops at the first field that would run past the end instead of letting
                    // Substring throw. Missing fields are later written as null columns.
                    if (totalBytesLeidos + Convert.ToInt32(CONTENIDO[i]) > Contenido.Length)
                    {
                        break;
                    }

                    // Convert.ToInt32 throws on a non-numeric width, which ends processing with
                    // state "E".
                    string value = Contenido.Substring(totalBytesLeidos, Convert.ToInt32(CONTENIDO[i]));

                    // Dictionary.Add throws if a name repeats in CAMPOS, so field names must be
                    // unique.
                    actividad.Add(CAMPOS[i], value);

                    totalBytesLeidos += Convert.ToInt32(CONTENIDO[i]);
                }

                // Modelo keeps its first 4 characters and Serie keeps the 4 characters after the
                // first one. A value shorter than that makes Substring throw.
                if (actividad.ContainsKey("Modelo"))
                    actividad["Modelo"] = actividad["Modelo"].ToString().Substring(0, 4);

                //Formatear Serie
                if (actividad.ContainsKey("Serie"))
                    actividad["Serie"] = actividad["Serie"].ToString().Substring(1, 4);


                //Formatear FechaHora
                if (actividad.ContainsKey("FechaHora"))
                {
                    // FechaHora must hold at least 16 characters: 8 for the date part and the next
                    // 8 for the time part. They are joined with a space and handed to
                    // DateTime.Parse, which uses the current culture.
                    string fecha = actividad["FechaHora"].ToString().Substring(0, 8);
                    string hora = actividad["FechaHora"].ToString().Substring(8, 8);
                    actividad["FechaHora"] = DateTime.Parse(fecha + " " + hora);
                }

                //Formatear Peso
                if (actividad.ContainsKey("Peso"))
                {
                    // Peso is read as 3 integer digits plus 2 decimal digits. Example: "07250"
                    // gives 72 + 50/100 = 72.5.
                    float parteEntera = float.Parse(actividad["Peso"].ToString().Substring(0, 3));
                    float parteDecimal = float.Parse(actividad["Peso"].ToString().Substring(3, 2));

                    // When the decimal part is zero, both branches of the conditional give the
                    // same sum, so the result is always entera + decimal/100.
                    actividad["Peso"] = parteEntera + ((parteDecimal == 0) ? parteDecimal : (parteDecimal / 100));
                }

                //Formatear Estatura
                if (actividad.ContainsKey("Estatura"))
                    actividad["Estatura"] = int.Parse(actividad["Estatura"].ToString());

                //Formatear PresionSistolica
                if (actividad.ContainsKey("PresionSistolica"))
                    actividad["PresionSistolica"] = int.Parse(actividad["PresionSistolica"].ToString());

                //Formatear PresionDiastolica
                if (actividad.ContainsKey("PresionDiastolica"))
                    actividad["PresionDiastolica"] = int.Parse(actividad["PresionDiastolica"].ToString());

                //Formatear Pulsaciones Por Minuto
                if (actividad.ContainsKey("PulsacionesPorMinuto"))
                    actividad["PulsacionesPorMinuto"] = int.Parse(actividad["PulsacionesPorMinuto"].ToString());

                //Formatear INDICE TEJIDO ADIPOSO
                if (actividad.ContainsKey("IndiceGrasa"))
                {
                    // IndiceGrasa is read as 4 integer digits plus 1 decimal digit. Example:
                    // "00235" gives 23 + 5/10 = 23.5.
                    float parteEntera = float.Parse(actividad["IndiceGrasa"].ToString().Substring(0, 4));
                    float parteDecimal = float.Parse(actividad["IndiceGrasa"].ToString().Substring(4, 1));

                    actividad["IndiceGrasa"] = parteEntera + ((parteDecimal == 0) ? parteDecimal : (parteDecimal / 10));
                }
                //Formatear TEMPERATURA
                if (actividad.ContainsKey("Temperatura"))
                {
                    // Temperatura skips its first character and parses the next 5 with float.Parse
                    // under the current culture. Example: "x36.50" gives 36.5.
                    actividad["Temperatura"] = float.Parse(actividad["Temperatura"].ToString().Substring(1, 5));
                }


                // Switches to the SRVSQL_BALANCE connection for the patient lookup and the triage
                // insert.
                _sql_misc = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_BALANCE" });
                // Patient resolution runs only after every field has parsed, so a malformed
                // payload never registers a patient. If ObtenerPaciente returns null, ID_PACIENTE
                // is inserted as null.
                string id_paciente = ObtenerPaciente(datosIntegracion["ID_REF"].ToString());
                //Insertamos en Paciente_Triaje
                string condition = "";
                // One item per PACIENTE_TRIAJE column. Any measurement absent from actividad,
                // whether cut off by the width loop or not listed in CAMPOS, becomes null. Edad
                // and Sexo are stored as the raw substrings with no conversion.
                List<DBRequest.ItemDBRequest> fields = new List<DBRequest.ItemDBRequest>()
                {
                    new DBRequest.ItemDBRequest
                    {
                        // ID_TRIAJE carries no value of its own; it is sent with an action named
                        // GetNextId for DataSQL to handle.
                        name ="ID_TRIAJE",
                        value =null,
                        action = new DBRequest.ItemDBAction
                        {
                            name = "GetNextId"
                        }
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="ID_PACIENTE",
                        value = id_paciente
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="ID_REF",
                        value = id
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="MODELO",
                        value = actividad.ContainsKey("Modelo") ? actividad["Modelo"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="SERIE",
                        value = actividad.ContainsKey("Serie") ? actividad["Serie"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="FECHA_HORA",
                        value = actividad.ContainsKey("FechaHora") ? actividad["FechaHora"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="PESO",
                        value = actividad.ContainsKey("Peso") ? actividad["Peso"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="ESTATURA",
                        value = actividad.ContainsKey("Estatura") ? actividad["Estatura"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="PRESION_SISTOLICA",
                        value = actividad.ContainsKey("PresionSistolica") ? actividad["PresionSistolica"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="PRESION_DIASTOLICA",
                        value = actividad.ContainsKey("PresionDiastolica") ? actividad["PresionDiastolica"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="PULSACION_POR_MINUTO",
                        value = actividad.ContainsKey("PulsacionesPorMinuto") ? actividad["PulsacionesPorMinuto"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="INDICE_GRASA",
                        value = actividad.ContainsKey("IndiceGrasa") ? actividad["IndiceGrasa"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="EDAD",
                        value = actividad.ContainsKey("Edad") ? actividad["Edad"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="SEXO",
                        value = actividad.ContainsKey("Sexo") ? actividad["Sexo"] : null
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name ="TEMPERATURA",
                        value = actividad.ContainsKey("Temperatura") ? actividad["Temperatura"] : null
                    }


                };
                // The insert runs before the status update, so an exception here sends control to
                // the catch and the row is marked "E" instead of "*".
                _sql_misc.InsertData(new DBRequest
                {
                    type = (int)DBRequest.BehaviorDataMode.Insert,
                    table = "PACIENTE_TRIAJE",
                    condition = condition,
                    items = fields
                });


                // The status update uses SRVSQL_MISC, the same connection ObtenerDatos reads from.
                _sql_misc = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_MISC" });
                //Baja en Integracion
                _sql_misc.UpdateData(new DBRequest
                {
                    type = (int)DBRequest.BehaviorDataMode.Update,
                    table = "BALANCE.INTEGRACION",
                    condition = CondicionPorId(id),
                    items = new List<DBRequest.ItemDBRequest>
                    {
                        new DBRequest.ItemDBRequest
                        {
                            name = "ID",
                            value = id
                        },
                        new DBRequest.ItemDBRequest
                        {
                            name = "IND_ESTADO",
                            value =  "*"
                        },
                        new DBRequest.ItemDBRequest
                        {
                            name = "OBSERVACIONES",
                            value = "Procesado correctamente"
                        },
                        new DBRequest.ItemDBRequest
                        {
                            name = "FEC_PROCESO",
                            value = DateTime.Now
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Failure path. The row is marked "E" and ex.Message goes into OBSERVACIONES, so
                // the cause can be read from the integration table.
                DataSQL _sql_misc = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_MISC" });
                _sql_misc.UpdateData(new DBRequest
                {
                    type = (int)DBRequest.BehaviorDataMode.Update,
                    table = "BALANCE.INTEGRACION",
                    condition = CondicionPorId(id),
                    items = new List<DBRequest.ItemDBRequest>
                    {
                        new DBRequest.ItemDBRequest
                        {
                            name = "ID",
                            value = id
                        },
                        new DBRequest.ItemDBRequest
                        {
                            name = "IND_ESTADO",
                            value =  "E"
                        },
                        new DBRequest.ItemDBRequest
                        {
                            name = "OBSERVACIONES",
                            value = ex.Message
                        },
                        new DBRequest.ItemDBRequest
                        {
                            name = "FEC_PROCESO",
                            value = DateTime.Now
                        }
                    }
                });
            }
        }


        /// <summary>
        /// Resolves a patient ID for an ID_REF in three steps: look up by ID_REF, then by the
        /// decoded document number, then register a new patient. It returns null for an empty id, a
        /// missing integration row, or a registration that returns no rows.
        /// </summary>
        public static string ObtenerPaciente(string id)
        {
            string idPaciente = null;
            // An empty or null reference skips every query, and the caller inserts the triage with
            // a null patient.
            if (string.IsNullOrEmpty(id))
                return idPaciente;

            // The reference is itself treated as an integration ID; its CONTENIDO is the source of
            // the document number.
            Dictionary<string, object> datosIntegracion =  ObtenerDatos(id);
            if (datosIntegracion != null)
            {
                //Consulta en BD por Id_Ref
                DataSQL _sql_misc = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_BALANCE" });
                DBRequest request_balance = new DBRequest();
                request_balance.items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest
                    {
                        name  = "script",
                        value="gbl_obtener_datos_paciente_por_id_ref"
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "ID_REF",
                        value = id
                    }
                };

                DBResponse _response = _sql_misc.RunQuery(request_balance, _sql_misc.ConfigServer._transactRules, _sql_misc.ConfigServer._transactField);
                // A lookup that reports errors is handled like "not found" and falls through to
                // the next step rather than throwing.
                if (_response.Errors.Count == 0)
                {
                    if (_response.result.rows.Count > 0)
                    {
                        return _response.result.rows[0]["ID_PACIENTE"].ToString();
                    }
                }

                //Consulta en BD por Identificador Documento
                string Contenido = datosIntegracion["CONTENIDO"].ToString();
                // The content must be at least 28 characters, or 32 when the type marker is "4E",
                // or Substring throws.
                string NUMERO_DOCUMENTO = TransformarHexadecimalDocumento(Contenido);
                request_balance = new DBRequest();
                request_balance.items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest
                    {
                        name  = "script",
                        value="gbl_obtener_datos_paciente_por_documento"
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "NRO_DOCUMENTO",
                        value = NUMERO_DOCUMENTO
                    }
                };

                _response = _sql_misc.RunQuery(request_balance, _sql_misc.ConfigServer._transactRules, _sql_misc.ConfigServer._transactField);
                if (_response.Errors.Count == 0)
                {
                    if (_response.result.rows.Count > 0)
                    {
                        return _response.result.rows[0]["ID_PACIENTE"].ToString();
                    }
                }

                //Consulta repoted dni

                JsonConsultaDniResponse response = new JsonConsultaDniResponse();
                // Only an 8-character document number triggers the external lookup. Otherwise the
                // default response is kept and NOMBRES and both surnames are sent as null; the
                // same length test picks TIPO_DOCUMENTO "DNI" or "CE" below.
                if (NUMERO_DOCUMENTO.Length == 8)
                {
                    response = ConsultarDni(NUMERO_DOCUMENTO);
                }

                //Registrar el paciente
                request_balance = new DBRequest();
                // The registration script is expected to return the new patient's row. Its
                // ID_PACIENTE becomes the result.
                request_balance.items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest
                    {
                        name  = "script",
                        value ="gbl_registrar_datos_paciente"
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "ID_REF",
                        value = id
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name = "TIPO_DOCUMENTO",
                        value = NUMERO_DOCUMENTO.Length == 8 ? "DNI" : "CE"
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "NRO_DOCUMENTO",
                        value = NUMERO_DOCUMENTO
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "NOMBRES",
                        value = response.nombres
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "APE_PATERNO",
                        value = response.apellidoPaterno
                    },
                    new DBRequest.ItemDBRequest
                    {
                        name  = "APE_MATERNO",
                        value = response.apellidoMaterno
                    }
                };

                // Any exception from ConsultarDni above propagates out of this method, so the
                // calling row ends in state "E".
                _response = _sql_misc.RunQuery(request_balance, _sql_misc.ConfigServer._transactRules, _sql_misc.ConfigServer._transactField);
                if (_response.Errors.Count == 0)
                {
                    if (_response.result.rows.Count > 0)
                    {
                        // After a successful registration, the integration row whose ID equals
                        // this method's id argument is marked "*" with the success note.
                        _sql_misc = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_MISC" });
                        //Baja en Integracion
                        _sql_misc.UpdateData(new DBRequest
                        {
                            type = (int)DBRequest.BehaviorDataMode.Update,
                            table = "BALANCE.INTEGRACION",
                            condition = CondicionPorId(id),
                            items = new List<DBRequest.ItemDBRequest>
                            {
                                new DBRequest.ItemDBRequest
                                {
                                    name = "ID",
                                    value = id
                                },
                                new DBRequest.ItemDBRequest
                                {
                                    name = "IND_ESTADO",
                                    value =  "*"
                                },
                                new DBRequest.ItemDBRequest
                                {
                                    name = "OBSERVACIONES",
                                    value = "Procesado correctamente"
                                },
                                new DBRequest.ItemDBRequest
                                {
                                    name = "FEC_PROCESO",
                                    value = DateTime.Now
                                }
                            }
                        });


                        // Returns the registered patient's ID; the caller uses it as ID_PACIENTE.
                        return _response.result.rows[0]["ID_PACIENTE"].ToString();
                    }
                }
            }

            // Reached when every step found nothing or registration returned no rows; still null.
            return idPaciente;
        }

        /// <summary>
        /// Fetches one integration row by ID from SRVSQL_MISC. It returns the first row as a
        /// column-name dictionary, or null when the query reports errors or finds nothing.
        /// </summary>
        public static Dictionary<string, object> ObtenerDatos(string id)
        {
            //Consulta en BD por Id
            DataSQL _sql_misc = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_MISC" });
            DBRequest request = new DBRequest();
            request.items = new List<DBRequest.ItemDBRequest>
            {
                new DBRequest.ItemDBRequest
                {
                    name  = "script",
                    value="gbl_obtener_datos_integracion_por_id"
                },
                new DBRequest.ItemDBRequest
                {
                    name  = "ID",
                    value=id
                }
            };

            DBResponse _response = _sql_misc.RunQuery(request, _sql_misc.ConfigServer._transactRules, _sql_misc.ConfigServer._transactField);
            if (_response.Errors.Count == 0)
            {
                // Only rows[0] is used if the script returns more than one.
                if (_response.result.rows.Count > 0)
                    return _response.result.rows[0];
            }
            return null;
        }

        /// <summary>
        /// Turns a slice of the hex payload into a digit string. Each two-character hex pair
        /// becomes one decimal number, and the numbers are concatenated.
        /// </summary>
        public static string TransformarHexadecimalDocumento(string contenido)
        {
            string valor = ""; // Resultado

            // The two characters at offset 14 choose how long the document slice is.
            string TIPO_DOCUMENTO = contenido.Substring(14, 2);
            string cadenaDocumento = "";
            // "4E" selects 16 hex characters (8 pairs); any other marker selects 12 (6 pairs).
            // Both slices start at offset 16.
            if (TIPO_DOCUMENTO.Equals("4E"))
                cadenaDocumento = contenido.Substring(16, 16);
            else
                cadenaDocumento = contenido.Substring(16, 12);

            // Example: pair "3C" at index 1 gives 60 − 1 − 50 = 9, and "9" is appended. A pair
            // whose result is 10 or more appends several characters, so the output length can
            // exceed the pair count.
            for (int i = 0; i < (cadenaDocumento.Length / 2); i++)
            {
                int aux = 0;
                aux = HexadecimalDecimal(cadenaDocumento.Substring(i * 2, 2));
                // Subtracting the pair index makes the same hex pair decode differently at each
                // position.
                aux -= i;
                aux -= 50;
                valor += aux.ToString();
            }

            return valor;
        }

        /// <summary>
        /// Parses an uppercase hexadecimal string by place value: each digit is multiplied by 16
        /// raised to its distance from the right end. Example: "1F" gives 1×16 + 15×1 = 31. An
        /// empty string gives 0.
        /// </summary>
        public static int HexadecimalDecimal(string hexadecimal)
        {
            int valor = 0;
            // i walks left to right while j counts down the matching power of 16.
            for (int i = 0, j = hexadecimal.Length - 1; i < hexadecimal.Length; i++, j--)
            {
                if (hexadecimal[i] >= '0' && hexadecimal[i] <= '9')
                {
                    // Digit characters '0'–'9' contribute their own value.
                    valor = valor + (int)Math.Pow(16, j) * Convert.ToInt32(hexadecimal[i].ToString());
                }
                else if (hexadecimal[i] >= 'A' && hexadecimal[i] <= 'F')
                {
                    // 'A'–'F' map to 10–15. Lowercase letters do not match and fall to the -1
                    // branch.
                    valor = valor + (int)Math.Pow(16, j) * Convert.ToInt32(((hexadecimal[i] - 'A') + 10).ToString());
                }
                else
                {
                    // Any character outside 0–9 or A–F ends parsing with -1.
                    // TransformarHexadecimalDocumento does not check for -1, so that pair yields a
                    // negative number in its output.
                    return -1;
                }
            }

            return valor;
        }

        /// <summary>
        /// Builds the update condition from the ID parsed as a long, so the condition text holds
        /// only digits and an optional sign.
        /// </summary>
        private static string CondicionPorId(string id)
        {
            long numeroId;
            // Example: "123" gives "ID = 123". "12a" gives "1 = 0", a condition no row can
            // satisfy.
            return long.TryParse(id, out numeroId) ? $"ID = {numeroId}" : "1 = 0";
        }


        /// <summary>
        /// Newtonsoft.Json maps JSON properties onto these by name, case-insensitively by default.
        /// Properties missing from the reply stay null.
        /// </summary>
        public class JsonConsultaDniResponse
        {
            public string dni { get; set; }
            public string nombres { get; set; }
            public string apellidoPaterno { get; set; }
            public string apellidoMaterno { get; set; }
            public string codVerifica { get; set; }
        }

        /// <summary>
        /// Reads the service token from the general parameters, then calls the external DNI
        /// endpoint with it and deserializes the JSON reply. GetResponse throws WebException on an
        /// error status, and the exception reaches the caller.
        /// </summary>
        public static JsonConsultaDniResponse ConsultarDni(string dni)
        {

            DBRequest request = new DBRequest();
            request.items = new List<DBRequest.ItemDBRequest>
            {
                new DBRequest.ItemDBRequest
                {
                    name  = "script",
                    value="gbl_obtener_parametro_general"
                },
                new DBRequest.ItemDBRequest
                {
                    name  = "tipoParametro",
                    value="Token para consultas dni"
                }
            };

            DataSQL _sql_misc = new DataSQL(new DataConfig.Server(""));
            DBResponse _response = _sql_misc.RunQuery(request, _sql_misc.ConfigServer._transactRules, _sql_misc.ConfigServer._transactField);
            // Uses the first parameter row; if no row exists, indexing throws.
            string Token = _response.result.rows[0]["CODIGO_PARAMETRO"].ToString();

            //CONSUMO DEL SERVICIO
            ServicePointManager.UseNagleAlgorithm = true;
            // These ServicePointManager settings are static and process-wide, so they also apply
            // to every later HttpWebRequest in the process.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.CheckCertificateRevocationList = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Both the document number and the token go into the query string unescaped.
            string url = $"https://dniruc.apisperu.com/api/v1/dni/{dni}?token={Token}";
            HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(url);
            request2.Method = "GET";
            // The nested usings release the response, its stream and the reader even if
            // deserialization throws.
            using (HttpWebResponse response = request2.GetResponse() as HttpWebResponse)
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string result = reader.ReadToEnd();
                        // Returns null if the body is empty or the JSON literal null.
                        return JsonConvert.DeserializeObject<JsonConsultaDniResponse>(result);
                    }
                }
            }
        }

        /// <summary>
        /// Batch driver for scheduled runs.
        /// </summary>
        public static class Jobs
        {
            /// <summary>
            /// Fetches pending rows from SRVSQL_MISC and processes them one at a time, in the order
            /// the script returns them. The returned count is the number of rows fetched, not the
            /// number processed successfully.
            /// </summary>
            public static int  JobValidarPendientes()
            {
                DBRequest request = new DBRequest();
                request.items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest
                    {
                        name  = "script",
                        value ="gbl_obtener_triajes_pendientes"
                    }
                };

                DataSQL _sql_balance = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_MISC" });
                DBResponse _response = _sql_balance.RunQuery(request, _sql_balance.ConfigServer._transactRules, _sql_balance.ConfigServer._transactField);

                // Each row's own try/catch records its failure, so the loop moves on to the next
                // row.
                if (_response.result.rows.Count > 0)
                {
                    //Recorrer cada archivo
                    foreach (Dictionary<string, object> triaje in _response.result.rows)
                    {
                        //Procesar lectura
                        ProcesarInformacionPorId(triaje["ID"].ToString());
                    }

                    // Counts every fetched row, including those that ended in state "E".
                    return _response.result.rows.Count;
                } else
                {
                    return 0;
                }
            }
        }
    }
}
