/*
 * Upload and MasiveFiles both build their INSERT through Request, so the W_ARCHIVO column list
 * lives in one place. Upload and Download each open their own DataSQL and turn its first error
 * into an exception.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.IO;

namespace domain.files
{
    /// <summary>
    /// Stores files in the table W_ARCHIVO (connection SRVSQL_FILE unless another is named) under
    /// a new GUID token, with what Upload is told, and reads them back by token.
    /// </summary>
    public static class ServiceFiles
    {
        public static FileResult Upload(string path, string description, string origin, bool permanente, bool reemplazar = false, string indicador = "&", string connection = "SRVSQL_FILE", string table = "W_ARCHIVO")
        {
            // The whole file is read into memory, and the returned FileResult keeps those bytes
            // along with the new token that Download needs.
            var file = new FileResult() { token = Guid.NewGuid().ToString(), name = Path.GetFileName(path), content = File.ReadAllBytes(path) };
            // InsertData runs on its own connection with no explicit transaction, so the row is
            // committed once this returns without errors.
            var response = new DataSQL(new DataConfig.Server(connection)).InsertData(Request(file, table, description, origin, permanente, reemplazar, indicador));
            if (response.Errors.Count != 0)
                throw new Exception(response.Errors[0]);
            return file;
        }

        /// <summary>
        /// Throws when no file is stored under the token.
        /// </summary>
        public static FileResult Download(string token, string connection = "SRVSQL_FILE", string table = "W_ARCHIVO")
        {
            // ORDER BY ID makes the row with the lowest ID win when several rows share one token.
            var response = new DataSQL(new DataConfig.Server(connection)).RunQuery($"SELECT NOMBRE, CONTENIDO FROM {table} WHERE C_ARCHIVO = @C_ARCHIVO ORDER BY ID",
                new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest() { name = "C_ARCHIVO", value = token } });
            if (response.Errors.Count != 0)
                throw new Exception(response.Errors[0]);
            if (response.result.rowsCount == 0)
                throw new Exception($"No existe el archivo [{token}].");
            return new FileResult() { token = token, name = response.result.rows[0]["NOMBRE"].ToString(), content = (byte[])response.result.rows[0]["CONTENIDO"] };
        }

        /// <summary>
        /// Unlike Upload, this defaults permanente to false and indicador to empty, which is what
        /// MasiveFiles gets.
        /// </summary>
        internal static DBRequest Request(FileResult file, string table, string description, string origin, bool permanente = false, bool reemplazar = false, string indicador = "")
        {
            // type is recorded, but DataSQL picks the INSERT by the method called, not by this
            // value.
            var request = new DBRequest() { type = (int)DBRequest.BehaviorDataMode.Insert, table = table };
            // The add_item order becomes the INSERT's column list and its parameter names.
            request.add_item("C_ARCHIVO", file.token);
            request.add_item("NOMBRE", file.name);
            request.add_item("CONTENIDO", file.content);
            request.add_item("DESCRIPCION", description);
            request.add_item("ORIGEN", origin);
            request.add_item("PERMANENTE", permanente);
            request.add_item("REEMPLAZAR", reemplazar);
            request.add_item("INDICADOR", indicador);
            request.add_item("FEC_CARGA", DateTime.Now);
            return request;
        }
    }
}
