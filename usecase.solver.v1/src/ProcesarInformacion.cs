/*
 * Reads pending integration rows over the SRVSQL_MISC connection and upserts every record in each
 * row's TABLE_DATA JSON into the named table on the default connection. Each record is matched by
 * the target table's primary key columns. A SELECT on those keys decides between update and
 * insert, and the same WHERE text becomes the update condition. Each pending row is then marked
 * '*' on success or 'E' on failure. A try/catch around each pending row keeps one failure from
 * stopping later rows.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace usecase.solver.v1
{
    public class ProcesarInformacion
    {
        public static int ProcesarSincronizacionSolver()
        {
            DataSQL enlaceDB = new DataSQL(new DataConfig.Server());
            // Pending rows and their status live behind the SRVSQL_MISC connection string, while
            // key lookups and the upserted data use the default server.
            DataSQL miscDB = new DataSQL(new DataConfig.Server { name_connectionStrings = "SRVSQL_MISC" });
            DBRequest request_1 = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>()
                {
                    new DBRequest.ItemDBRequest() { name = "script", value = "q_gbl_obtener_integracion_pendiente" },
                }
            };

            data.sql.v1.DB.DBResponse query_1 = miscDB.RunQuery(request_1);
            // An error here is thrown out of the method before any row is processed or marked.
            if (query_1.Errors.Count != 0)
                throw new Exception(query_1.Errors[0]);
            List<string> sqls = new List<string>();
            foreach (Dictionary<string, object> row_1 in query_1.result.rows)
            {

                // Any exception for this pending row lands in the catch, which marks the row 'E'
                // and lets the loop continue. That includes a KeyNotFoundException when a record
                // lacks a key column.
                try
                {

                        DBRequest request_2 = new DBRequest
                        {
                            items = new List<DBRequest.ItemDBRequest>()
                            {
                                new DBRequest.ItemDBRequest() { name = "script", value = "q_gbl_obtener_columnas_primarias_por_tabla" },
                                new DBRequest.ItemDBRequest() { name = "TABLE", value = row_1["TABLE_NAME"].ToString() },
                            }
                        };
                        DBResponse query_2 = enlaceDB.RunQuery(request_2);
                        
                        // TABLE_DATA holds a JSON array of objects, one per record, keyed by
                        // column name.
                        List<Dictionary<string, object>> table_data_list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(row_1["TABLE_DATA"].ToString());

                        if (query_2.Errors.Count != 0)
                            throw new Exception(query_2.Errors[0]);

                        // Records written earlier in this loop stay written if a later one throws,
                        // even though the pending row is then marked 'E'.
                        foreach (Dictionary<string, object> table_data in table_data_list)
                        {
                            // Builds col='value' pairs for each primary key column, joined by AND,
                            // with DateTime values as yyyy-MM-dd HH:mm:ss and single quotes
                            // doubled. For example, ID=7 and NOMBRE=O'Neil give ID='7' AND
                            // NOMBRE='O''Neil'.
                            string whereClause = "";
                            foreach (Dictionary<string, object> row_2 in query_2.result.rows)
                            {
                                if (whereClause.Length != 0) whereClause += " AND ";
                                object key = table_data[row_2["COLUMN_NAME"].ToString()];
                                whereClause += row_2["COLUMN_NAME"].ToString() + "='" + (key is DateTime ? ((DateTime)key).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(key, CultureInfo.InvariantCulture)).Replace("'", "''") + "'";
                            }
                            var queryscript = string.Format("SELECT * FROM {0} WHERE {1}", row_1["TABLE_NAME"].ToString(), whereClause);


                            DBResponse query_3 = enlaceDB.RunQuery(queryscript);

                            string nameItem = "value";
                            // MyFila is dropped so it is not sent as a column; Remove does nothing
                            // when the key is absent.
                            table_data.Remove("MyFila");
                            DBRequest request_3 = new DBRequest
                            {
                                type = (int)DBRequest.BehaviorDataMode.Insert,
                                table = row_1["TABLE_NAME"].ToString(),
                            };

                            if (query_3.Errors.Count != 0)
                                throw new Exception(query_3.Errors[0]);


                            foreach (KeyValuePair<string, object> entry in table_data)
                                request_3.add_item(entry.Key, entry.Value, nameItem);
                            sqls.Add(queryscript);
                            // Exactly one existing match means update. Zero matches, or more than
                            // one, go to insert.
                            if (query_3.result.rowsCount == 1)
                            {
                                request_3.type = (int)DBRequest.BehaviorDataMode.Update;
                                request_3.condition = whereClause;
                                DBResponse query_4 = enlaceDB.UpdateData(request_3);
                                if (query_4.Errors.Count != 0)
                                    throw new Exception(query_4.Errors[0]);

                            }
                            else
                            {
                                DBResponse query_4 = enlaceDB.InsertData(request_3);
                                if (query_4.Errors.Count != 0)
                                    throw new Exception(query_4.Errors[0]);
                            }
                        }

                            var fecha = Convert.ToDateTime(row_1["C_FECHA"].ToString());
                            // Identifies the pending row by company, date, order, page and table.
                            // CONVERT style 20 renders C_FECHA as yyyy-mm-dd hh:mi:ss, so it
                            // compares equal to the C# format at whole-second precision.
                            var whereClauseUpdate =string.Format("C_EMPRESA='{0}' and CONVERT(varchar,C_FECHA,20)='{1}' and C_ORDEN='{2}' and C_PAGINA='{3}' and TABLE_NAME='{4}'", row_1["C_EMPRESA"].ToString().Replace("'", "''"), fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), row_1["C_ORDEN"].ToString().Replace("'", "''"), row_1["C_PAGINA"].ToString().Replace("'", "''"), row_1["TABLE_NAME"].ToString().Replace("'", "''"));
                            // FECHA_PROCESO is passed as a parameter holding the local time.
                            DBResponse query_5 = miscDB.RunQuery(string.Format("UPDATE solver.integracion SET IND_ESTADO='*',FECHA_PROCESO=@FECHA_PROCESO WHERE {0}", whereClauseUpdate), new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest() { name = "FECHA_PROCESO", value = DateTime.Now } });
                            if (query_5.Errors.Count != 0)
                                throw new Exception(query_5.Errors[0]);



                }
                catch (Exception ex)
                {
                    var fecha = Convert.ToDateTime(row_1["C_FECHA"].ToString());
                    var whereClauseUpdate = string.Format("C_EMPRESA='{0}' and CONVERT(varchar,C_FECHA,20)='{1}' and C_ORDEN='{2}' and C_PAGINA='{3}' and TABLE_NAME='{4}'", row_1["C_EMPRESA"].ToString().Replace("'", "''"), fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), row_1["C_ORDEN"].ToString().Replace("'", "''"), row_1["C_PAGINA"].ToString().Replace("'", "''"), row_1["TABLE_NAME"].ToString().Replace("'", "''"));
                    // The exception message, with quotes doubled, is stored in ERRORES beside the
                    // 'E' state.
                    DBResponse query_5 = miscDB.RunQuery(string.Format("UPDATE solver.integracion SET IND_ESTADO='E',FECHA_PROCESO=@FECHA_PROCESO,ERRORES='{1}' WHERE {0}", whereClauseUpdate, (ex.Message ?? "").Replace("'", "''")), new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest() { name = "FECHA_PROCESO", value = DateTime.Now } });
                    // If the failure mark itself cannot be written, the method throws with the
                    // original exception as inner, which ends processing of the remaining rows.
                    if (query_5.Errors.Count != 0)
                        throw new Exception(query_5.Errors[0], ex);

                }
            }
            return query_1.result.rows.Count;
        }

    }
}
