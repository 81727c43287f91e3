/*
 * Tests read UBL sample documents through Helper.Abrir_xml_fte, which returns a dictionary of
 * header fields plus a "conceptos" list of per-line dictionaries. The same reader handles
 * invoices, credit notes and CDR responses. Fields that do not apply to a document come back as
 * empty strings rather than missing keys. The second argument names the party element passed to
 * the reader.
 */
using global.helper.XML;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace tests
{
    public class HelperTests
    {
        [Fact]
        public void FacturaGivesItsPartiesTotalsAndLinesWithTheirDiscount()
        {
            var data = Helper.Abrir_xml_fte(Db.Data("ubl/20498765432-01-F001-150.xml"), "cac:AccountingSupplierParty");

            // An invoice is not a CDR, so cdr_respuesta is present but empty.
            Assert.Equal("", data["cdr_respuesta"]);
            Assert.Equal("01 F001-150 2026-12-03 PEN 1121.00 171.00 950.00", $"{data["tipo_fact"]} {data["num_fact"]} {data["fecha_fact"]} {data["moneda_fact"]} {data["monto_fact"]} {data["igv_fact"]} {data["base_fact"]}");
            // With AccountingSupplierParty passed, ruc_fact and razonsocial_fact come from the
            // supplier, so ruc_fact equals ruc_supplier.
            Assert.Equal("20498765432 20100066603 20498765432 PROVEEDORA DEL SUR S.R.L.", $"{data["ruc_supplier"]} {data["ruc_customer"]} {data["ruc_fact"]} {data["razonsocial_fact"]}");
            var lines = (List<Dictionary<string, object>>)data["conceptos"];
            Assert.Equal(2, lines.Count);
            // The first line has an allowance: factor 0.10 on base 500.00 gives Amount 50.00,
            // leaving baseImpuesto 450.00, and impuesto 81.00 is 450.00 × 0.18.
            Assert.Equal("1 Cemento Portland tipo I 10 CEM-01 50.00 450.00 81.00 00 0.10 50.00 500.00", string.Join(" ", lines[0]["orden"], lines[0]["concepto"], lines[0]["cantidad"], lines[0]["cod_concepto"], lines[0]["precio_item"], lines[0]["baseImpuesto"], lines[0]["impuesto"], lines[0]["AllowanceChargeReasonCode"], lines[0]["MultiplierFactorNumeric"], lines[0]["Amount"], lines[0]["BaseAmount"]));
            // The second line has no allowance, so its Amount is an empty string.
            Assert.Equal("", lines[1]["Amount"]);
            // json_item holds the whole line as JSON, with the inch mark in the description
            // escaped as \".
            Assert.Contains("\"cbc:Description\":\"Fierro corrugado 1/2\\\"\"", lines[1]["json_item"].ToString());
        }

        [Fact]
        public void CreditNoteGivesItsReference()
        {
            var data = Helper.Abrir_xml_fte(Db.Data("ubl/20100066603-07-FC01-3.xml"), "cac:AccountingCustomerParty");

            // A credit note also fills tipo_fact_ref and num_fact_ref from the document it refers
            // to.
            Assert.Equal("07 FC01-3 01 F001-95 USD 20512345678", $"{data["tipo_fact"]} {data["num_fact"]} {data["tipo_fact_ref"]} {data["num_fact_ref"]} {data["moneda_fact"]} {data["ruc_fact"]}");
            Assert.Equal("1", ((List<Dictionary<string, object>>)data["conceptos"])[0]["cantidad"]);
        }

        [Fact]
        public void CdrGivesItsResponseDocumentAndParties()
        {
            var data = Helper.Abrir_xml_fte(Db.Data("ubl/R-20100066603-01-F001-95.xml"), "cac:AccountingCustomerParty");

            // For a CDR, cdr_respuesta starts with the response code and a pipe, "0|" for this
            // one.
            Assert.StartsWith("0|", data["cdr_respuesta"].ToString());
            Assert.Equal("F001-95", data["cdr_doc"]);
            // cdr_ruc holds both parties' numbers in one string, so each is checked with Contains.
            Assert.Contains("20100066603", data["cdr_ruc"].ToString());
            Assert.Contains("20512345678", data["cdr_ruc"].ToString());
        }

        [Fact]
        public void BrokenFileThrows()
        {
            string path = Path.Combine(Db.Copy("ubl/20100066603-01-F001-95.xml"), "20100066603-01-F001-95.xml");
            // Keeping only the first 400 characters leaves unclosed elements, and the reader lets
            // the XmlException escape instead of returning partial data.
            File.WriteAllText(path, File.ReadAllText(path).Substring(0, 400));

            Assert.ThrowsAny<XmlException>(() => Helper.Abrir_xml_fte(path, "cac:AccountingCustomerParty"));
        }
    }
}
