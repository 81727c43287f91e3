/*
 * Tests the data.sql layer directly: DataSQL running named scripts, raw SQL, updates and bulk
 * loads, and DataHelper executing a list of DBRequest objects that insert parent and child rows.
 * Item builds request items, optionally with an action such as GetNextId or GetParentId plus its
 * arguments. Document and File build the two request kinds that DataHelper links through a shared
 * token. Failures are read from Errors lists rather than caught as exceptions.
 */
using data.sql.v1;
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using Xunit;

namespace tests
{
    public class DataSqlTests
    {
        /// <summary>
        /// When an action name is given, it is attached with its arguments as nested items; without
        /// one, the item carries only its value.
        /// </summary>
        private static DBRequest.ItemDBRequest Item(string name, object value, string action = null, params DBRequest.ItemDBRequest[] args)
        {
            return new DBRequest.ItemDBRequest() { name = name, value = value, action = action == null ? null : new DBRequest.ItemDBAction() { name = action, args = new List<DBRequest.ItemDBRequest>(args) } };
        }

        /// <summary>
        /// The token lets later File requests find this document's generated C_DOCUMENTO. GetNextId
        /// numbers it within C_EMPRESA, padded to 10 characters, as in 0000000001.
        /// </summary>
        private static DBRequest Document(string token, string empresa)
        {
            return new DBRequest()
            {
                token = token, table = "DOCUMENTO",
                items = new List<DBRequest.ItemDBRequest>() {
                    Item("C_EMPRESA", empresa),
                    Item("C_DOCUMENTO", "", "GetNextId", Item("max_length", 10), Item("columns", "C_EMPRESA")),
                    Item("C_TIPO_DOCUMENTO", "090"), Item("FEC_ENV", DateTime.Now) }
            };
        }

        /// <summary>
        /// A File request has no token of its own. GetParentId copies C_DOCUMENTO from the Document
        /// request holding the given token, and GetNextId numbers C_ITEM per company and document
        /// in 3 characters.
        /// </summary>
        private static DBRequest File(string token, string empresa, string archivo)
        {
            return new DBRequest()
            {
                table = "DOCUMENTO_DETALLE",
                items = new List<DBRequest.ItemDBRequest>() {
                    Item("C_EMPRESA", empresa), Item("C_ARCHIVO", archivo),
                    Item("C_DOCUMENTO", "", "GetParentId", Item("token", token), Item("column", "C_DOCUMENTO")),
                    Item("C_ITEM", "", "GetNextId", Item("max_length", 3), Item("columns", "C_EMPRESA,C_DOCUMENTO")) }
            };
        }

        [Fact]
        public void NamedScriptRunsWithItsParameters()
        {
            var sql = new DataSQL(new DataConfig.Server());
            // The script item names a stored script and the other items become its parameters. The
            // rules and field settings come from the same instance's configuration.
            var response = sql.RunQuery(new DBRequest() { items = new List<DBRequest.ItemDBRequest>() { Item("script", "gbl_obtener_parametro_general"), Item("TIPOPARAMETRO", "Datos clave sol") } },
                sql.ConfigServer._transactRules, sql.ConfigServer._transactField);

            Assert.Empty(response.Errors);
            Assert.Equal(2, response.result.rowsCount);
            Assert.Equal("client_id", response.result.rows[0]["codigo_parametro"]);
            // An unknown script name shows up in Errors instead of throwing.
            Assert.NotEmpty(sql.RunQuery(new DBRequest() { items = new List<DBRequest.ItemDBRequest>() { Item("script", "no_existe") } }).Errors);
        }

        [Fact]
        public void GivenTSqlFormsAreRewritten()
        {
            // The query uses T-SQL forms such as len, isnull and CONVERT with style 20, and it
            // must still run against the PostgreSQL-style database the other tests use.
            var row = Db.Rows("select len(isnull(null, 'abc')) as largo, CONVERT(varchar, f, 20) as fecha from (select CAST('2026-03-04 05:06:07' AS timestamp) as f) x")[0];

            // isnull yields 'abc' for the null, so its length is 3; style 20 gives yyyy-MM-dd
            // HH:mm:ss.
            Assert.Equal(3, row["LARGO"]);
            Assert.Equal("2026-03-04 05:06:07", row["FECHA"]);
        }

        [Fact]
        public void DataHelperNumbersDocumentsAndFilesUnderTheirParent()
        {
            // Company T1 is cleared first so that both numberings start from 1.
            Db.Run("DELETE FROM DOCUMENTO_DETALLE WHERE C_EMPRESA = 'T1'; DELETE FROM DOCUMENTO WHERE C_EMPRESA = 'T1'");
            var helper = new DataHelper();
            // Order matters: each File follows the Document whose token it names. Document b's
            // file restarts at item 001 because C_ITEM counts per document.
            helper.dBRequests.AddRange(new[] { Document("a", "T1"), File("a", "T1", "x1"), File("a", "T1", "x2"), Document("b", "T1"), File("b", "T1", "x3") });

            helper.Execute(new DataConfig.Server());

            Assert.Empty(helper.Errors);
            var files = Db.Rows("SELECT C_DOCUMENTO, C_ITEM, C_ARCHIVO FROM DOCUMENTO_DETALLE WHERE C_EMPRESA = 'T1' ORDER BY C_ARCHIVO");
            // Files x1 and x2 get items 001 and 002 under document 0000000001, and x3 gets 001
            // under 0000000002.
            Assert.Equal(new[] { "0000000001/001/x1", "0000000001/002/x2", "0000000002/001/x3" }, files.ConvertAll(x => $"{x["C_DOCUMENTO"]}/{x["C_ITEM"]}/{x["C_ARCHIVO"]}"));
        }

        [Fact]
        public void DataHelperWhoseSecondRequestFailsLeavesNothing()
        {
            Db.Run("DELETE FROM DOCUMENTO WHERE C_EMPRESA = 'T2'");
            var helper = new DataHelper();
            var broken = File("a", "T2", "x1");
            // A column the table lacks makes the second insert fail after the first one has
            // already run.
            broken.items.Add(Item("NO_EXISTE", 1));
            helper.dBRequests.AddRange(new[] { Document("a", "T2"), broken });

            helper.Execute(new DataConfig.Server());

            Assert.Contains(helper.Errors, x => x.Contains("no_existe"));
            // The document row from the first request is gone too, so its insert was undone
            // together with the failed one.
            Assert.Equal(0L, Db.Value("SELECT count(*) FROM DOCUMENTO WHERE C_EMPRESA = 'T2'"));
        }

        [Fact]
        public void UpdateDataSetsItsItemsWhereTheConditionHolds()
        {
            Db.Run("DELETE FROM auditoria.CHECKLIST WHERE C_CHECKLIST LIKE 'T-%'; INSERT INTO auditoria.CHECKLIST (C_CHECKLIST) VALUES ('T-1'), ('T-2')");
            // The condition is used as given, so only T-1 changes and T-2 keeps its defaults,
            // shown as P0.
            var request = new DBRequest() { table = "auditoria.CHECKLIST", condition = "C_CHECKLIST = 'T-1'" };
            request.add_item("IND_ESTADO", "A");
            request.add_item("TOTAL", 7);

            var response = new DataSQL(new DataConfig.Server()).UpdateData(request);

            Assert.Empty(response.Errors);
            Assert.Equal("A7 P0", string.Join(" ", Db.Rows("SELECT IND_ESTADO, TOTAL FROM auditoria.CHECKLIST WHERE C_CHECKLIST LIKE 'T-%' ORDER BY 1").ConvertAll(x => $"{x["IND_ESTADO"]}{x["TOTAL"]}")));
        }

        [Fact]
        public void MasiveSaveDataConvertsMappedColumnsAndReportsItsError()
        {
            Db.Run("DELETE FROM DOCUMENTO_FTE_DETALLE WHERE C_EMPRESA = 'T3'");
            var sql = new DataSQL(new DataConfig.Server());
            var rows = new List<Dictionary<string, object>>() {
                new Dictionary<string, object>() { ["C_EMPRESA"] = "T3", ["C_DOCUMENTO"] = "1", ["C_ITEM"] = 1, ["IGV"] = "18.50", ["Amount"] = "", ["DESCRIPCION"] = "tab\there" },
                new Dictionary<string, object>() { ["C_EMPRESA"] = "T3", ["C_DOCUMENTO"] = "1", ["C_ITEM"] = 2, ["IGV"] = 3m, ["Amount"] = "1", ["DESCRIPCION"] = null } };

            // The type map makes MasiveSaveData convert IGV and Amount to decimal: the string
            // 18.50 becomes 18.50m and the empty Amount becomes null.
            Assert.Equal("OK", sql.MasiveSaveData("DOCUMENTO_FTE_DETALLE", rows, new Dictionary<string, Type>() { { "IGV", typeof(decimal) }, { "Amount", typeof(decimal) } }));
            var saved = Db.Rows("SELECT IGV, Amount, DESCRIPCION FROM DOCUMENTO_FTE_DETALLE WHERE C_EMPRESA = 'T3' ORDER BY C_ITEM");
            Assert.Equal(18.50m, saved[0]["IGV"]);
            Assert.Equal(DBNull.Value, saved[0]["AMOUNT"]);
            // The tab inside the text passes through the load unchanged.
            Assert.Equal("tab\there", saved[0]["DESCRIPCION"]);
            // Without the type map the empty Amount goes as it is, and the load fails.
            Assert.Contains("invalid input syntax for type numeric", sql.MasiveSaveData("DOCUMENTO_FTE_DETALLE", rows));
        }

        [Fact]
        public void UnknownConnectionNameLandsInErrors()
        {
            // A connection name missing from the configuration leaves one error on the instance at
            // construction, and any query run on it fails as well.
            var sql = new DataSQL(new DataConfig.Server("NO_EXISTE"));

            Assert.Single(sql.Errors);
            Assert.NotEmpty(sql.RunQuery("select 1").Errors);
        }
    }
}
