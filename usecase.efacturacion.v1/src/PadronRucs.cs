/*
 * Downloads a remote file into memory and loads a pipe-delimited text file into the SQL table
 * sunat.PADRON_RUCS in batches. DescargarPadron reads the whole HTTP response body into a
 * MemoryStream, rewinds it and returns it. ProcesarPadron empties the destination table, takes
 * column names from the file's first line, turns each later line into a row stamped with the load
 * time, and bulk-saves rows every `limit` lines plus once more at the end. The two methods share
 * no state and neither calls the other.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using global.helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using usecase.efacturacion.v1.Entities;

namespace usecase.efacturacion.v1
{
    public static class PadronRucs
    {
        /// <summary>
        /// The returned MemoryStream is created here and not disposed, so the caller owns it and
        /// must dispose it.
        /// </summary>
        public static MemoryStream DescargarPadron(string urlZip)
        {
            var memStream = new MemoryStream();
            // newPosition is never changed, so the header value is always "bytes 0-".
            long newPosition = 0;

            Utils.WriteLogToFile(string.Format("Descarga Padron Sunat Inicio a las {0}", DateTime.Now.ToLongTimeString()));
            if (Utils.IsConsolePresent())
            {
                Console.WriteLine(string.Format("Descarga Padron Sunat Inicio a las {0}", DateTime.Now.ToLongTimeString()));
            }

            // Abre una solicitud HTTP al objeto remoto
            var httpReq = (HttpWebRequest)WebRequest.Create(urlZip);

            // Configurar la solicitud HTTP
            httpReq.KeepAlive = false;
            httpReq.ProtocolVersion = HttpVersion.Version11;
            httpReq.Method = "GET";
            httpReq.ContentType = "gzip";
            // Timeout is in milliseconds, so GetResponse gets 10 seconds; a failure there throws
            // out of the method before anything is written to the stream.
            httpReq.Timeout = 10000;

            // Establecer el intervalo de los datos para descargar (principio/fin)
            httpReq.Headers.Add("xRange", "bytes " + newPosition.ToString() + "-");

            // Recuperar la respuesta HTTP
            using HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();

            // Obtener el flujo de la respuesta
            using Stream stream = httpRes.GetResponseStream();

            // Descargar en la secuencia de los datos por bloques de 1024 bytes
            var buffer = new byte[1024];

            var bytesSize = 0;

            // Read returns 0 only at end of stream, and any block may hold fewer than 1024 bytes,
            // so only bytesSize bytes are copied each time.
            while ((bytesSize = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                memStream.Write(buffer, 0, bytesSize);
            }
            memStream.Flush();
            // The stream is handed back open, ready to be read from its start.
            memStream.Position = 0;

            Utils.WriteLogToFile(string.Format("Termino Descarga Padron Sunat a las {0}", DateTime.Now.ToLongTimeString()));
            if (Utils.IsConsolePresent())
            {
                Console.WriteLine(string.Format("Termino Descarga Padron Sunat a las {0}", DateTime.Now.ToLongTimeString()));
            }

            return memStream;
        }

        /// <summary>
        /// limit is the batch size. If limit is 0 or negative, limRows (already 1 at its first
        /// check) never equals cntRows, and every row is saved in the single final flush.
        /// </summary>
        public static void ProcesarPadron(string filePath, int limit = 50000)
        {
            int limRows = 0;
            int totRows = 0;
            int cntRows = limit;

            DataTable dtResult = new DataTable();
            List<string> columnsDatatable = new List<string>();

            var serverConfig = new DataConfig.Server("SRVSQL_MISC");
            var db = new DataSQL(serverConfig);
            string tableDestino = "sunat.PADRON_RUCS";

            Utils.WriteLogToFile(string.Format("Inicio Proceso Padron Sunat a las {0}",
                DateTime.Now.ToLongTimeString()));

            // The truncate runs before the file is opened, so a missing file or a failed batch
            // leaves the table empty or partly loaded.
            db.RunCommand(string.Format("TRUNCATE TABLE {0}", tableDestino), null);

            using (StreamReader reader = new StreamReader(filePath))
            {
                string linea;

                while ((linea = reader.ReadLine()) != null)
                {
                    totRows++;

                    string[] datos = linea.Split('|');

                    // Empty header fields are skipped, so the i-th column takes the i-th non-empty
                    // name, while data fields are later copied by position.
                    if (totRows == 1)
                    {
                        foreach (string item in datos)
                        {
                            if (item.Length == 0) continue;
                            columnsDatatable.Add(item);
                        }

                        dtResult = new DataTable();

                        foreach (string item in columnsDatatable)
                        {
                            if (item.Length == 0) continue;
                            dtResult.Columns.Add(item);
                        }

                        // FechaRegistro is added after the file's columns, so the positional copy
                        // below never reaches it.
                        dtResult.Columns.Add("FechaRegistro");
                    }

                    if (totRows > 1)
                    {
                        DataRow dr = dtResult.NewRow();

                        int correlativo = 0;
                        // Field i goes to column i. A line with fewer fields than columns throws
                        // IndexOutOfRangeException; extra fields are ignored.
                        foreach (string item in columnsDatatable)
                        {
                            dr[correlativo] = datos[correlativo];
                            correlativo++;
                        }

                        // Each row takes its own timestamp as text in day/month/year form, not as
                        // a DateTime value.
                        dr["FechaRegistro"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                        dtResult.Rows.Add(dr);

                        limRows++;

                        // With limit 50000 and 120000 data lines, saves happen at 50000 and
                        // 100000, and the last 20000 are saved after the loop.
                        if (limRows == cntRows)
                        {
                            string result = db.MasiveSaveData(tableDestino, dtResult, false);

                            if (result != "OK") throw new Exception(string.Format("Ocurrio un error al guardar {0} [{1}]", tableDestino, result));

                            limRows = 0;

                            // Rows.Clear keeps the columns, so the same table is reused for the
                            // next batch.
                            dtResult.Rows.Clear();
                        }

                    }

                }

                // Saves the partial last batch; if the row count is an exact multiple of limit,
                // limRows is 0 and nothing more is saved.
                if (limRows > 0)
                {
                    string result = db.MasiveSaveData(tableDestino, dtResult, false);

                    if (result != "OK") throw new Exception(string.Format("Ocurrio un error al guardar {0} [{1}]", tableDestino, result));
                }

                Utils.WriteLogToFile(string.Format("Termino Proceso Padron Sunat a las {0}",
                    DateTime.Now.ToLongTimeString()));
                if (Utils.IsConsolePresent())
                {
                    Console.WriteLine(string.Format("Termino Proceso Padron Sunat a las {0}",
                        DateTime.Now.ToLongTimeString()));
                }

            }

            // totRows - 1 leaves out the header line; an empty file logs -1.
            Utils.WriteLogToFile(string.Format("Se procesaron {0} registros del Padron Sunat", totRows - 1));
            if (Utils.IsConsolePresent())
            {
                Console.WriteLine(string.Format("Se procesaron {0} registros del Padron Sunat", totRows - 1));
            }
        }
    }
}
