/*
 * Turns one UBL XML file into a flat dictionary of trimmed strings that callers read by key.
 * Abrir_xml_fte loads the file, registers the cac and cbc prefixes, and sets every key to an empty
 * string first. An ApplicationResponse root then fills only the response keys and returns. For the
 * three document roots, the code picks the line, quantity and totals element names, then reads the
 * header fields and one dictionary per line. Every read takes the first match, and a missing
 * element becomes "" rather than null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace global.helper.XML
{
    public static class Helper
    {
        /// <summary>
        /// Reads one UBL 2.1 document (Invoice, CreditNote, DebitNote) or one CDR
        /// (ApplicationResponse). The cdr_ keys are filled only for a CDR; ruc_fact and
        /// razonsocial_fact name the party under masterNode; conceptos holds one dictionary a
        /// line. A file that is not such XML throws.
        /// </summary>
        public static Dictionary<string, object> Abrir_xml_fte(string path, string masterNode)
        {
            var xml = new XmlDocument();
            xml.Load(path);
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            var root = xml.DocumentElement;
            // The XPath is relative to the node passed in, so on the root "cbc:ID" matches only a
            // direct child. The ?. and ?? turn a missing node into "", so no key ever holds null.
            Func<XmlNode, string, string> text = (node, xpath) => node.SelectSingleNode(xpath, ns)?.InnerText.Trim() ?? "";

            var data = new Dictionary<string, object>();
            // Pre-filling means any key can be indexed whatever branch runs; for a response, for
            // example, tipo_fact stays "".
            foreach (var key in new[] { "cdr_respuesta", "cdr_doc", "cdr_ruc", "ruc_supplier", "ruc_customer", "nombre_supplier", "nombre_customer", "c_empresa", "tipo_fact", "num_fact", "fecha_fact", "moneda_fact", "monto_fact", "igv_fact", "base_fact", "tipo_fact_ref", "num_fact_ref", "ruc_fact", "razonsocial_fact" })
                data[key] = "";
            data["conceptos"] = new List<Dictionary<string, object>>();

            // A response leaves every document key empty and conceptos as an empty list.
            if (root.LocalName == "ApplicationResponse")
            {
                // Code "0" with description "ok" gives "0|ok"; if both are absent the value is
                // "|".
                data["cdr_respuesta"] = text(root, "cac:DocumentResponse/cac:Response/cbc:ResponseCode") + "|" + text(root, "cac:DocumentResponse/cac:Response/cbc:Description");
                data["cdr_doc"] = text(root, "cac:DocumentResponse/cac:DocumentReference/cbc:ID");
                // The leading "//" searches the whole document, so every PartyIdentification ID at
                // any depth is joined with "|" in document order; none gives "".
                data["cdr_ruc"] = string.Join("|", root.SelectNodes("//cac:PartyIdentification/cbc:ID", ns).Cast<XmlNode>().Select(x => x.InnerText.Trim()));
                return data;
            }

            // Setting these three names per root lets the shared reads below serve all three
            // documents; a debit note keeps its totals under RequestedMonetaryTotal instead of
            // LegalMonetaryTotal.
            string line, quantity, total;
            switch (root.LocalName)
            {
                case "Invoice":
                    // Only an invoice reads its type code from the XML; the notes get the fixed
                    // codes "07" and "08".
                    data["tipo_fact"] = text(root, "cbc:InvoiceTypeCode");
                    line = "cac:InvoiceLine"; quantity = "cbc:InvoicedQuantity"; total = "cac:LegalMonetaryTotal";
                    break;
                case "CreditNote":
                    data["tipo_fact"] = "07";
                    line = "cac:CreditNoteLine"; quantity = "cbc:CreditedQuantity"; total = "cac:LegalMonetaryTotal";
                    break;
                case "DebitNote":
                    data["tipo_fact"] = "08";
                    line = "cac:DebitNoteLine"; quantity = "cbc:DebitedQuantity"; total = "cac:RequestedMonetaryTotal";
                    break;
                default:
                    throw new XmlException($"El xml [{root.LocalName}] no es un comprobante electrónico.");
            }

            data["ruc_supplier"] = text(root, "cac:AccountingSupplierParty/cac:Party/cac:PartyIdentification/cbc:ID");
            data["nombre_supplier"] = text(root, "cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName");
            data["ruc_customer"] = text(root, "cac:AccountingCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID");
            data["nombre_customer"] = text(root, "cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName");
            // masterNode is a path from the root; "cac:AccountingSupplierParty", for example,
            // makes ruc_fact equal ruc_supplier. A path that matches nothing leaves both keys "".
            data["ruc_fact"] = text(root, masterNode + "/cac:Party/cac:PartyIdentification/cbc:ID");
            data["razonsocial_fact"] = text(root, masterNode + "/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName");
            data["num_fact"] = text(root, "cbc:ID");
            data["fecha_fact"] = text(root, "cbc:IssueDate");
            data["moneda_fact"] = text(root, "cbc:DocumentCurrencyCode");
            data["monto_fact"] = text(root, total + "/cbc:PayableAmount");
            data["base_fact"] = text(root, total + "/cbc:LineExtensionAmount");
            // Only the first TaxTotal directly under the root is read.
            data["igv_fact"] = text(root, "cac:TaxTotal/cbc:TaxAmount");
            data["tipo_fact_ref"] = text(root, "cac:BillingReference/cac:InvoiceDocumentReference/cbc:DocumentTypeCode");
            data["num_fact_ref"] = text(root, "cac:BillingReference/cac:InvoiceDocumentReference/cbc:ID");

            // Lines are direct children of the root in document order, and each path inside is
            // relative to the line. Only the first AllowanceCharge of a line is read; a line
            // without one gets "" for those four keys.
            foreach (XmlNode item in root.SelectNodes(line, ns))
            {
                ((List<Dictionary<string, object>>)data["conceptos"]).Add(new Dictionary<string, object>()
                {
                    ["orden"] = text(item, "cbc:ID"),
                    ["concepto"] = text(item, "cac:Item/cbc:Description"),
                    ["cantidad"] = text(item, quantity),
                    ["cod_concepto"] = text(item, "cac:Item/cac:SellersItemIdentification/cbc:ID"),
                    ["precio_item"] = text(item, "cac:Price/cbc:PriceAmount"),
                    ["baseImpuesto"] = text(item, "cac:TaxTotal/cac:TaxSubtotal/cbc:TaxableAmount"),
                    ["impuesto"] = text(item, "cac:TaxTotal/cbc:TaxAmount"),
                    ["AllowanceChargeReasonCode"] = text(item, "cac:AllowanceCharge/cbc:AllowanceChargeReasonCode"),
                    ["MultiplierFactorNumeric"] = text(item, "cac:AllowanceCharge/cbc:MultiplierFactorNumeric"),
                    ["Amount"] = text(item, "cac:AllowanceCharge/cbc:Amount"),
                    ["BaseAmount"] = text(item, "cac:AllowanceCharge/cbc:BaseAmount"),
                    ["json_item"] = JsonConvert.SerializeXmlNode(item),
                });
            }
            return data;
        }
    }
}
