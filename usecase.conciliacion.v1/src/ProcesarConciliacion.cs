using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using data.sql.v1.Core;
using data.sql.v1.DB;
using domain.files;

namespace usecase.conciliacion.v1
{
    public class ProcesarConciliacion
    {
        public static string ProcesarFormatoConciliacion(
            string c_empresa, 
            int anio, 
            int mes, 
            string c_banco,
            string c_cuenta_bancaria,
            string c_archivo)
        {
            string result = "";

            //Obtener archivo
            FileResult file = ServiceFiles.Download(c_archivo, "SRVSQL_FILE", "W_ARCHIVO");

            //Configurando Server
            DataConfig.Server configServer = new DataConfig.Server("");
            DataSQL dataSQL = new DataSQL(configServer);

            //Obteniendo estructura
            DBRequest request_cabecera = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest { name = "script",   value = "gbl_obtener_estructura_conciliacion_cabecera"},
                    new DBRequest.ItemDBRequest { name = "C_BANCO",  value = c_banco }
                }
            };
            DBRequest request_detalle = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>
                {
                    new DBRequest.ItemDBRequest { name = "script",   value = "gbl_obtener_estructura_conciliacion_detalle"},
                    new DBRequest.ItemDBRequest { name = "C_BANCO",  value = c_banco }
                }
            };
            DBResponse response_cabecera = dataSQL.RunQuery(request_cabecera, dataSQL.ConfigServer._transactRules, dataSQL.ConfigServer._transactField);
            DBResponse response_detalle = dataSQL.RunQuery(request_detalle, dataSQL.ConfigServer._transactRules, dataSQL.ConfigServer._transactField);
            // The staging table holds the rows of each file under its C_ARCHIVO, so runs on other
            // files at the same time keep their own rows.
            List<DBRequest.ItemDBRequest> archivo = new List<DBRequest.ItemDBRequest> { new DBRequest.ItemDBRequest { name = "C_ARCHIVO", value = c_archivo } };

            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

            try
            {
                //Limpiando Tabla de Trabajo
                dataSQL.RunCommand("DELETE FROM CAJA.BANCO_CONCILIACION_PROCESO WHERE C_ARCHIVO = @C_ARCHIVO", archivo);

                //Obteniendo insumos
                using MemoryStream ms = new MemoryStream(file.content);
                using XLWorkbook book = new XLWorkbook(ms);
                IXLWorksheet sheet = book.Worksheet(1);
                int last_row = sheet.LastRowUsed()?.RowNumber() ?? 0;

                // count_cols is the highest column number in the detail layout.
                int count_cols = response_detalle.result.rows.Max(x => Convert.ToInt32(x["NUM_COLUMNA"].ToString()));

                //Extraccion y Formato de Datos
                bool row_valida = true;
                // The first data row comes from FILA in the first header-structure row, so an
                // empty header result throws here and is returned as the message. Rows run up to
                // the last used row of the sheet.
                for (int row = int.Parse(response_cabecera.result.rows[0]["FILA"].ToString()); row <= last_row; row++)
                {
                    var sheet_row = sheet.Row(row);

                    
                    // ID numbers the staged rows from 1 in sheet order, e.g. the third accepted
                    // row gets ID 3.
                    var registro = new Dictionary<string, object>() {
                        ["ID"] = data.Count + 1,
                        ["FECHA_OPERACION"] = "",
                        ["FECHA_PROCESO"] = "",
                        ["REFERENCIA"] = "",
                        ["CARGO"] = "",
                        ["ABONO"] = "",
                        ["OPERACION"] = "",
                    };
                    foreach (Dictionary<string, object> item in response_detalle.result.rows)
                    {
                        

                        // Only the seven field names preset in registro are filled; detail rows naming
                        // other fields are ignored, and the preset fields keep "" when no detail
                        // row maps them.
                        if (registro.ContainsKey(item["NOMBRE_CAMPO"].ToString()))
                        {
                            var num_column = Convert.ToInt32(item["NUM_COLUMNA"]);
                            // Column 0 means the bank layout has no column for this field, so it
                            // is stored as "".
                            if (num_column == 0)
                            {
                                registro[item["NOMBRE_CAMPO"].ToString()] = "";
                                continue;
                            }

                            string value = sheet_row.Cell(num_column).Value.ToString().Trim();
                            // A blank cell in column 1 marks the end of the data: the current row
                            // is dropped and no later row is read, even if more follow.
                            if (value == string.Empty && num_column == 1) {
                                row_valida = false;
                                break;
                            }
                            
                            registro[item["NOMBRE_CAMPO"].ToString()] = value;
                        }
                    }

                    // Once row_valida is false it stays false, so this leaves the loop instead of
                    // skipping a single row.
                    if (!row_valida) {
                        break;
                    }


                    registro["C_ARCHIVO"] = c_archivo;
                    data.Add(registro);
                }

                // With no data rows nothing is saved or registered, and the method returns "".
                if (data.Count > 0)
                {
                    //Guardando Información
                    string msg_database = dataSQL.MasiveSaveData( "CAJA.BANCO_CONCILIACION_PROCESO", data);

                    // Any message other than "OK" is the error, and it is returned.
                    if (msg_database == "OK")
                    {
                        DBRequest register = new DBRequest
                        {
                            type = (int)DBRequest.BehaviorDataMode.DirectCMD,
                            items = new List<DBRequest.ItemDBRequest>
                            {
                                new DBRequest.ItemDBRequest { name = "script", value = "gbl_registrar_banco_conciliacion"},
                                new DBRequest.ItemDBRequest { name = "C_EMPRESA", value = c_empresa},
                                new DBRequest.ItemDBRequest { name = "ANIO", value = anio},
                                new DBRequest.ItemDBRequest { name = "MES", value = mes},
                                new DBRequest.ItemDBRequest { name = "C_BANCO", value = c_banco},
                                new DBRequest.ItemDBRequest { name = "C_CUENTA_BANCARIA", value = c_cuenta_bancaria},
                                new DBRequest.ItemDBRequest { name = "C_ARCHIVO", value = c_archivo }
                            }
                        };

                        // "OK" is returned once the staged rows were registered, else the
                        // registration's error; the file's staged rows are removed either way.
                        DBResponse result_register = dataSQL.RunQuery(register, dataSQL.ConfigServer._transactRules, dataSQL.ConfigServer._transactField, 2);

                        //Limpiando Tabla de Trabajo
                        dataSQL.RunCommand("DELETE FROM CAJA.BANCO_CONCILIACION_PROCESO WHERE C_ARCHIVO = @C_ARCHIVO", archivo);
                        result = result_register.Errors.Count == 0 ? msg_database : result_register.Errors[0];
                    }
                    else
                    {
                        result = msg_database;
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures inside the try, including workbook reading and SQL errors, come back as
                // the exception message instead of being thrown.
                result = ex.Message;
            }

            return result;
        }

        
    }
}
