using data.sql.v1.DB;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace data.sql.v1.Core
{
    /// <summary>
    /// Runs requests on the PostgreSQL database named by the server's connection string. It never
    /// throws: a missing connection string lands in Errors, a failed statement in the response's
    /// Errors.
    /// </summary>
    public class DataSQL
    {
        private readonly string _connectionString;

        public DataConfig.Server ConfigServer { get; }
        public List<string> Errors { get; } = new List<string>();

        public DataSQL(DataConfig.Server server)
        {
            ConfigServer = server;
            var setting = ConfigurationManager.ConnectionStrings[server.name_connectionStrings];
            if (setting == null)
                Errors.Add($"No existe la cadena de conexión [{server.name_connectionStrings}].");
            else
                _connectionString = setting.ConnectionString;
        }

        /// <summary>
        /// Runs the script that item "script" names, read from the script store (rules, field),
        /// with every other item as a parameter. Mode 1 reads rows, mode 2 runs a command. The two
        /// trailing arguments that callers pass (false, null) are accepted and not used.
        /// </summary>
        public DBResponse RunQuery(DBRequest request, string rules = null, string field = null, int mode = 1, bool reserved = false, object reservedArgument = null)
        {
            var response = new DBResponse();
            Run(response, connection =>
            {
                string name = request.items.First(x => x.name == "script").value.ToString();
                string text;
                using (var command = new NpgsqlCommand($"SELECT {field ?? ConfigServer._transactField} FROM {rules ?? ConfigServer._transactRules} WHERE NOMBRE = @NOMBRE", connection))
                {
                    command.Parameters.AddWithValue("NOMBRE", name);
                    text = command.ExecuteScalar() as string;
                }
                if (text == null)
                    throw new Exception($"No existe el script [{name}].");
                Execute(connection, null, text, request.items.Where(x => x.name != "script"), mode, response);
            });
            return response;
        }

        /// <summary>
        /// Runs SQL text and reads its rows. The two flags and the last argument that callers
        /// pass (false, false, null) are accepted and not used.
        /// </summary>
        public DBResponse RunQuery(string sql, List<DBRequest.ItemDBRequest> parameters = null, CommandType commandType = CommandType.Text, bool reserved = false, bool reservedFlag = false, object reservedArgument = null)
        {
            var response = new DBResponse();
            Run(response, connection => Execute(connection, null, ToPostgres(sql), parameters, 1, response, commandType));
            return response;
        }

        public DBResponse RunCommand(string sql, List<DBRequest.ItemDBRequest> parameters = null)
        {
            var response = new DBResponse();
            Run(response, connection => Execute(connection, null, ToPostgres(sql), parameters, 2, response));
            return response;
        }

        /// <summary>
        /// UPDATE table SET item = @item, … WHERE condition. The flag that callers pass is
        /// accepted and not used.
        /// </summary>
        public DBResponse UpdateData(DBRequest request, bool reserved = false)
        {
            var response = new DBResponse();
            string sets = string.Join(", ", request.items.Select(x => $"{x.name} = @{x.name}"));
            Run(response, connection => Execute(connection, null, $"UPDATE {request.table} SET {sets} WHERE {request.condition}", request.items, 2, response));
            return response;
        }

        public DBResponse InsertData(DBRequest request)
        {
            var response = new DBResponse();
            Run(response, connection => Insert(connection, null, request, new List<DBRequest>(), response));
            return response;
        }

        /// <summary>
        /// Inserts the requests in order in one transaction and rolls it back at the first failure.
        /// </summary>
        internal List<DBResponse> InsertAll(List<DBRequest> requests)
        {
            var responses = new List<DBResponse>();
            var response = new DBResponse();
            Run(response, connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    for (int i = 0; i < requests.Count; i++)
                    {
                        var item = new DBResponse();
                        responses.Add(item);
                        try
                        {
                            Insert(connection, transaction, requests[i], requests.Take(i).ToList(), item);
                        }
                        catch (Exception ex)
                        {
                            item.Errors.Add(ex.Message);
                            transaction.Rollback();
                            return;
                        }
                    }
                    transaction.Commit();
                }
            });
            if (response.Errors.Count != 0) responses.Add(response);
            return responses;
        }

        /// <summary>
        /// Bulk load (COPY) of the dictionaries by their keys. Values of the columns in types are
        /// converted to that type first, an empty one to null; the others go as they are.
        /// Returns "OK" or the error's text.
        /// </summary>
        public string MasiveSaveData(string table, List<Dictionary<string, object>> rows, Dictionary<string, Type> types = null)
        {
            var columns = rows.SelectMany(x => x.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return Copy(table, columns, rows.Select(row => columns.Select(column =>
            {
                object value;
                row.TryGetValue(column, out value);
                Type type;
                if (types == null || !types.TryGetValue(column, out type)) return value;
                if (value == null || value == DBNull.Value || value.ToString().Length == 0) return null;
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            })));
        }

        /// <summary>
        /// Bulk load (COPY) of a DataTable by its column names. The flag that callers pass is
        /// accepted and not used.
        /// </summary>
        public string MasiveSaveData(string table, DataTable data, bool reserved = false)
        {
            var columns = data.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
            return Copy(table, columns, data.Rows.Cast<DataRow>().Select(x => x.ItemArray.AsEnumerable()));
        }

        /// <summary>
        /// Runs the request's script for the data row, fills the subject and body of the FORMATO
        /// row named by item codigo_formato with its columns, and mails it to items email and cc
        /// with the stored files whose tokens item attachment lists, as mailSettings configures.
        /// </summary>
        public DBResponse EmailData(DBRequest request, string rules, string field)
        {
            Func<string, string> item = name => request.items.FirstOrDefault(x => x.name == name)?.value?.ToString() ?? "";
            var response = RunQuery(request, rules, field);
            if (response.Errors.Count != 0) return response;

            var format = RunQuery("SELECT ASUNTO, CUERPO FROM FORMATO WHERE CODIGO = @CODIGO", new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest() { name = "CODIGO", value = item("codigo_formato") } });
            if (format.Errors.Count != 0 || format.result.rowsCount == 0)
            {
                response.Errors.AddRange(format.Errors);
                response.Errors.Add($"No existe el formato [{item("codigo_formato")}].");
                return response;
            }
            var data = response.result.rows.FirstOrDefault() ?? new Dictionary<string, object>();
            Func<object, string> fill = text => Regex.Replace(text.ToString(), @"\{(\w+)\}", m => data.ContainsKey(m.Groups[1].Value) ? Convert.ToString(data[m.Groups[1].Value]) : m.Value);

            try
            {
                var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                using (var message = new MailMessage())
                {
                    message.From = new MailAddress(smtp.From);
                    message.Subject = fill(format.result.rows[0]["ASUNTO"]);
                    message.Body = fill(format.result.rows[0]["CUERPO"]);
                    foreach (var address in item("email").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) message.To.Add(address.Trim());
                    foreach (var address in item("cc").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) message.CC.Add(address.Trim());

                    // The stored files are read here from W_ARCHIVO, since domain.files is built on this library.
                    var files = new DataSQL(new DataConfig.Server("SRVSQL_FILE"));
                    foreach (var token in item("attachment").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var file = files.RunQuery("SELECT NOMBRE, CONTENIDO FROM W_ARCHIVO WHERE C_ARCHIVO = @C_ARCHIVO", new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest() { name = "C_ARCHIVO", value = token } });
                        if (file.result.rowsCount == 0)
                            throw new Exception($"No existe el archivo [{token}].");
                        message.Attachments.Add(new Attachment(new MemoryStream((byte[])file.result.rows[0]["CONTENIDO"]), file.result.rows[0]["NOMBRE"].ToString()));
                    }
                    new SmtpClient().Send(message);
                }
            }
            catch (Exception ex)
            {
                response.Errors.Add(ex.Message);
            }
            return response;
        }

        private void Run(DBResponse response, Action<NpgsqlConnection> action)
        {
            if (Errors.Count != 0)
            {
                response.Errors.AddRange(Errors);
                return;
            }
            try
            {
                using (var connection = new NpgsqlConnection(_connectionString))
                {
                    connection.Open();
                    action(connection);
                }
            }
            catch (Exception ex)
            {
                response.Errors.Add(ex.Message);
            }
        }

        private static void Execute(NpgsqlConnection connection, NpgsqlTransaction transaction, string text, IEnumerable<DBRequest.ItemDBRequest> parameters, int mode, DBResponse response, CommandType commandType = CommandType.Text)
        {
            using (var command = new NpgsqlCommand(text, connection, transaction) { CommandType = commandType })
            {
                foreach (var parameter in parameters ?? Enumerable.Empty<DBRequest.ItemDBRequest>())
                {
                    // Strings go untyped, so that the server converts them to the column's type.
                    var value = command.Parameters.AddWithValue(parameter.name, parameter.value ?? DBNull.Value);
                    if (parameter.value == null || parameter.value is string) value.NpgsqlDbType = NpgsqlDbType.Unknown;
                }
                if (mode == 2)
                {
                    command.ExecuteNonQuery();
                    return;
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                            response.result.rows.Add(row);
                        }
                    } while (reader.NextResult());
                }
            }
        }

        /// <summary>
        /// Resolves the actions first: GetParentId takes the value that column got in the earlier
        /// request with that token, GetNextId gives max + 1 of the column among the rows equal to
        /// this request on columns, padded with zeros to max_length.
        /// </summary>
        private static void Insert(NpgsqlConnection connection, NpgsqlTransaction transaction, DBRequest request, List<DBRequest> earlier, DBResponse response)
        {
            Func<DBRequest.ItemDBRequest, string, string> arg = (item, name) => item.action.args.FirstOrDefault(x => x.name == name)?.value?.ToString();
            foreach (var item in request.items.Where(x => x.action?.name == "GetParentId"))
            {
                var parent = earlier.Last(x => x.token == arg(item, "token"));
                item.value = parent.items.First(x => x.name.Equals(arg(item, "column"), StringComparison.OrdinalIgnoreCase)).value;
            }
            foreach (var item in request.items.Where(x => x.action?.name == "GetNextId"))
            {
                var columns = (arg(item, "columns") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                string where = columns.Count == 0 ? "" : " WHERE " + string.Join(" AND ", columns.Select(x => $"{x} = @{x}"));
                var next = new DBResponse();
                Execute(connection, transaction, $"SELECT COALESCE(MAX(CAST({item.name} AS numeric)), 0) + 1 AS NEXT_ID FROM {request.table}{where}",
                    columns.Select(x => request.items.First(y => y.name.Equals(x, StringComparison.OrdinalIgnoreCase))).Select(x => new DBRequest.ItemDBRequest() { name = x.name, value = x.value }), 1, next);
                string value = Convert.ToInt64(next.result.rows[0]["NEXT_ID"]).ToString();
                string length = arg(item, "max_length");
                item.value = length == null ? value : value.PadLeft(int.Parse(length), '0');
            }
            Execute(connection, transaction, $"INSERT INTO {request.table} ({string.Join(", ", request.items.Select(x => x.name))}) VALUES ({string.Join(", ", request.items.Select(x => "@" + x.name))})", request.items, 2, response);
        }

        private string Copy(string table, List<string> columns, IEnumerable<IEnumerable<object>> rows)
        {
            var response = new DBResponse();
            Run(response, connection =>
            {
                using (var writer = connection.BeginTextImport($"COPY {table} ({string.Join(", ", columns)}) FROM STDIN"))
                {
                    foreach (var row in rows)
                        writer.Write(string.Join("\t", row.Select(CopyText)) + "\n");
                }
            });
            return response.Errors.Count == 0 ? "OK" : response.Errors[0];
        }

        private static string CopyText(object value)
        {
            if (value == null || value == DBNull.Value) return "\\N";
            string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)
                : value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)
                : value.ToString();
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// The given SQL is T-SQL in three forms, rewritten here and nothing else: len(…) to
        /// length(…), isnull(a, b) to coalesce(a, b) and CONVERT(varchar, x, 20) to to_char.
        /// </summary>
        private static string ToPostgres(string sql)
        {
            sql = Regex.Replace(sql, @"\blen\s*\(", "length(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "coalesce(", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bconvert\s*\(\s*varchar\s*,\s*([^,()]+?)\s*,\s*20\s*\)", "to_char($1, 'YYYY-MM-DD HH24:MI:SS')", RegexOptions.IgnoreCase);
        }
    }
}
