/*
 * Builds a UBL XML document for one document type from template rows stored in the database, runs
 * it through XmlCertificate.SignXml, and uploads it. The constructor picks the root from the type,
 * loads the template for that type and version, and registers the root. CreateDocument passes the
 * header, each detail line and the computed tax subtotals through CreateNodes. CreateNodes fills
 * value placeholders and has CreateNode build or reuse elements keyed by slash paths in the
 * _elements registry. CreateDocument then edits the tree directly for ISC, payment terms, notes,
 * advances and discounts, and returns the upload token. The document and the registry are instance
 * state, so one instance serves one document.
 */
namespace usecase.efacturacion.v1.Helper
{
    using data.sql.v1.Core;
    using static data.sql.v1.Core.DataConfig;
    using data.sql.v1.DB;
    using domain.files;
    using global.helper;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using usecase.efacturacion.v1.Properties;
    public partial class XmlGenerate
    {
        /// <summary>
        /// Connection settings for the template query; the constructor names the connection from
        /// ConnectionDB.
        /// </summary>
        private Server _config;
        private DataSQL _sql;
        /// <summary>
        /// Template rows for the chosen type and version. CreateNodes reads each row as a
        /// dictionary through these columns: UBICACION (which pass uses the row), RAIZ and NODO
        /// (element paths), ATRIBUTO, VALOR_DEFECTO (the value template), CDATA, FORMATO and
        /// RRSSPP. Row order matters because the current path and target element carry over from
        /// one row to the next.
        /// </summary>
        private DBResponse _structure;
        /// <summary>
        /// Rebuilt on every read against the current xml_doc name table, so it stays valid after
        /// CreateDocument replaces xml_doc with the signed document. It maps the prefixes used in
        /// template paths and XPath queries, such as cac and cbc, to their namespace URIs.
        /// </summary>
        private XmlNamespaceManager _xmlns
        {
            get
            {
                var _xmlns = new XmlNamespaceManager(xml_doc.NameTable);
                _xmlns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                _xmlns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                _xmlns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                _xmlns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
                _xmlns.AddNamespace("qdt", "urn:oasis:names:specification:ubl:schema:xsd:QualifiedDatatypes-2");
                _xmlns.AddNamespace("sce", "urn:sce:names:specification:ubl:peru:schema:xsd:SceAggregateComponents-1");
                _xmlns.AddNamespace("udt", "urn:un:unece:uncefact:data:specification:UnqualifiedDataTypesSchemaModule:2");
                _xmlns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                _xmlns.AddNamespace("ccts", "urn:un:unece:uncefact:documentation:2");
                _xmlns.AddNamespace("sac", "urn:sunat:names:specification:ubl:peru:schema:xsd:SunatAggregateComponents-1");
                return _xmlns;
            }
        }

        /// <summary>
        /// Maps a document type code to the root element name. Codes 01 and 03 share Invoice, and
        /// 09 and 31 share DespatchAdvice. Any unlisted code, null included, falls back to Invoice.
        /// </summary>
        public string GetTypeHeader(string _tipo)
        {
            if (_tipo == "01" || _tipo == "03")
                return "Invoice";
            else if (_tipo == "07")
                return "CreditNote";
            else if (_tipo == "08")
                return "DebitNote";
            else if (_tipo == "CB")
                return "VoidedDocuments";
            else if (_tipo == "RC")
                return "SummaryDocuments";
            else if (_tipo == "09" || _tipo == "31")
                return "DespatchAdvice";
            else
                return "Invoice";
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so this is the connection name
        /// the constructor hands to the Server settings.
        /// </summary>
        public string ConnectionDB = "SRVSQL_FTE";
        /// <summary>
        /// The single document under construction; CreateNode, CreateNodes and CreateDocument all
        /// write into it.
        /// </summary>
        private XmlDocument xml_doc = new XmlDocument();
        /// <summary>
        /// Registry of created elements keyed by slash path, with a -N suffix on the level that
        /// repeats. CreateNode checks it before creating anything, so each path maps to one element
        /// and later rows with the same path reuse that element.
        /// </summary>
        private List<XmlElementLocal> _elements = new List<XmlElementLocal>();
        private List<XmlElementLocal> Elements
        {
            get
            {
                return _elements;
            }
        }

        /// <summary>
        /// Prepares an empty document for one type and version: the root element, its namespace
        /// declarations and the loaded template. It throws when the template query returns no rows,
        /// so a missing template fails here rather than inside CreateDocument.
        /// </summary>
        public XmlGenerate(string _tipo, string _version, string _xml_namespace)
        {
            string _xml_doc = GetTypeHeader(_tipo);
            // Created without a namespace; the default namespace is supplied below as a plain
            // xmlns attribute on this element.
            XmlElement _element = xml_doc.CreateElement(_xml_doc);

            _config = new Server("");
            _config.name_connectionStrings = ConnectionDB;
            _sql = new DataSQL(_config);

            // The request items carry the script name plus the type and version filters. The
            // resulting rows become the template that every CreateNodes pass consumes.
            _structure = _sql.RunQuery(new DBRequest()
            {
                items = new List<DBRequest.ItemDBRequest>()
                {
                    new DBRequest.ItemDBRequest() { name = "script", value = "gbl_obtener_estructura_xml_fte" },
                    new DBRequest.ItemDBRequest() { name = "tipo", value = _tipo },
                    new DBRequest.ItemDBRequest() { name = "version", value = _version }
                }
            }, _sql.ConfigServer._transactRules, _sql.ConfigServer._transactField, 1, false, null);

            if (_structure.result.rowsCount == 0)
                throw new Exception($"[tipo:{_tipo},version:{_version},namespace={_xml_namespace}] No ha definido un extructura para el XML");

            // Declares the default namespace and every prefix known to _xmlns on the root, so the
            // prefixes used by template paths are declared once at the top.
            _element.SetAttribute("xmlns", _xml_namespace);
            _element.SetAttribute("xmlns:cac", _xmlns.LookupNamespace("cac"));
            _element.SetAttribute("xmlns:cbc", _xmlns.LookupNamespace("cbc"));
            _element.SetAttribute("xmlns:ccts", _xmlns.LookupNamespace("ccts"));
            _element.SetAttribute("xmlns:ds", _xmlns.LookupNamespace("ds"));
            _element.SetAttribute("xmlns:ext", _xmlns.LookupNamespace("ext"));
            _element.SetAttribute("xmlns:qdt", _xmlns.LookupNamespace("qdt"));
            _element.SetAttribute("xmlns:sac", _xmlns.LookupNamespace("sac"));
            _element.SetAttribute("xmlns:udt", _xmlns.LookupNamespace("udt"));
            _element.SetAttribute("xmlns:xsi", _xmlns.LookupNamespace("xsi"));

            // The declaration names ISO-8859-1; XmlDocument.Save uses the encoding named in the
            // declaration when it writes the file.
            xml_doc.AppendChild(xml_doc.CreateXmlDeclaration("1.0", "ISO-8859-1", "no"));
            xml_doc.AppendChild(_element);

            // Registers the root under /{root name}, for example /Invoice. Template paths must
            // start with this segment, because CreateNode only attaches new elements beneath an
            // already registered parent.
            _elements.Add(new XmlElementLocal() { Name = $"/{_xml_doc}", Element = _element });
        }

        /// <summary>
        /// Builds the file name from the emitter number plus the series and number, split at the
        /// first hyphen. For document number F001-123 with type 01 the result is
        /// {emitter}-01-F001-123. Types CB and RC omit the type code and give {emitter}-F001-123. A
        /// number without a hyphen makes IndexOf return -1, and Substring then throws.
        /// </summary>
        private string GetName(Dictionary<string, object> comprobante)
        {
            var _serie = comprobante["nro_documento_comprobante"].ToString().Substring(0, comprobante["nro_documento_comprobante"].ToString().IndexOf("-"));
            var _numero = comprobante["nro_documento_comprobante"].ToString().Substring(comprobante["nro_documento_comprobante"].ToString().IndexOf("-") + 1);

            if (comprobante["tipo_documento_comprobante"].ToString() == "CB")
                return $"{comprobante["nro_doc_emisor"].ToString()}-{_serie}-{_numero}";
            else if (comprobante["tipo_documento_comprobante"].ToString() == "RC")
                return $"{comprobante["nro_doc_emisor"].ToString()}-{_serie}-{_numero}";
            else
                return $"{comprobante["nro_doc_emisor"].ToString()}-{comprobante["tipo_documento_comprobante"]?.ToString()}-{_serie}-{_numero}";
        }

        #region funciones privadas
        /// <summary>
        /// Linear search of the registry by exact path. It returns the first match, or null when
        /// that path has not been created yet.
        /// </summary>
        private XmlElement GetElement(string name_element)
        {
            XmlElement _element = null;
            foreach (var _item in _elements)
            {
                if (_item.Name == name_element)
                {
                    _element = _item.Element;
                    break;
                }
            }
            return _element;
        }

        /// <summary>
        /// Fills a value template by replacing each {key} with the matching value. Dictionaries use
        /// their keys, and DBNull becomes an empty string. Other objects use their public property
        /// names through reflection, and null, empty or unreadable values become empty.
        /// Placeholders with no matching key stay in the text. For example, {serie}-{numero} with
        /// serie F001 and numero 123 gives F001-123.
        /// </summary>
        private string GetValueByAssignment(string _valor, object informacion)
        {
            string _result = _valor;
            if (informacion.IsDictionary())
            {
                foreach (var _item in informacion as Dictionary<string, object>)
                {
                    var _value = "";
                    if (_item.Value != DBNull.Value)
                        _value = _item.Value.ToString();

                    _result = _result.Replace("{" + _item.Key + "}", _value);
                }
            }
            else
            {
                // In this file the non-dictionary input is comprobante_subtotal, so SUBTOTAL
                // templates refer to its property names, such as {SumatoriaIGV}.
                foreach (var _prop in informacion.GetType().GetProperties())
                {
                    string _value = "";
                    if (_prop.CanRead)
                    {
                        if (_prop.GetValue(informacion, null) != null)
                        {
                            if (_prop.GetValue(informacion, null).ToString() != "")
                            {
                                _value = _prop.GetValue(informacion, null).ToString();
                            }
                        }
                    }
                    _result = _result.Replace("{" + _prop.Name + "}", _value);
                }
            }
            return _result;
        }
        #endregion

        #region Funciones Publicas
        /// <summary>
        /// Fills the template, applies the direct edits, then saves, signs and uploads the XML and
        /// returns the upload token. comprobante supplies header values and flags.
        /// detalleComprobante supplies the lines, of which only rows with tipo_detalle detalle are
        /// used. cuotasComprobante supplies the installments. A failure while building is rethrown
        /// with the file name and the GenerandoXML label, and a signing failure with FirmandoXML.
        /// </summary>
        public string CreateDocument(Dictionary<string, object> comprobante, List<Dictionary<string, object>> detalleComprobante, List<Dictionary<string, object>> cuotasComprobante)
        {
            var comprobante_subtotal = new List<comprobante_subtotal>();
            // A per-call folder under Temporal named by a new GUID, so separate calls never write
            // to the same folder.
            var _tmp_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            // 1-based line counter, used as the -N suffix that keeps each detail line in its own
            // subtree.
            var _valuedetalle = 0;
            var _xmlname = GetName(comprobante) + ".xml";
            // Starts at -1 and is incremented before each add, so every subtotal's Item equals its
            // index in comprobante_subtotal. The accumulation branches index the list by Item and
            // rely on this.
            var _itemSubtotal = -1;
            try
            {
                if (!Directory.Exists(_tmp_path))
                    Directory.CreateDirectory(_tmp_path);

                // CreateNodes returns the same xml_doc instance, so this assignment does not
                // switch documents.
                xml_doc = CreateNodes(comprobante, "CABECERA");

                // -1 marks an absent key and keeps it distinct from an explicit 0. The later
                // checks treat the two differently: 0 removes template nodes, while absent leaves
                // them in place.
                var _descuento_global = -1M;
                if (comprobante.ContainsKey("factor_dscto_global"))
                {
                    _descuento_global = Convert.ToDecimal(comprobante["factor_dscto_global"].ToString());
                }

                var _montoAnticipo = -1M;
                if (comprobante.ContainsKey("monto_anticipo"))
                {
                    _montoAnticipo = Convert.ToDecimal(comprobante["monto_anticipo"].ToString());
                }

                var _montoRetencion = -1M;
                if (comprobante.ContainsKey("monto_retencion"))
                {
                    _montoRetencion = Convert.ToDecimal(comprobante["monto_retencion"].ToString());
                }

                var _tipo_guia_remision = "-1";
                if (comprobante.ContainsKey("tipo_guia_remision"))
                {
                    _tipo_guia_remision = comprobante["tipo_guia_remision"].ToString();
                }

                foreach (var comprobante_detalle in detalleComprobante)
                {
                    // Other tipo_detalle values are skipped entirely. Each kept line is rendered
                    // with the DETALLE rows and suffix N, so the second line gets keys such as
                    // /Invoice/cac:InvoiceLine-2/... when the template's second segment is the
                    // line element.
                    if (comprobante_detalle["tipo_detalle"].ToString() == "detalle")
                    {
                        _valuedetalle++;
                        xml_doc = CreateNodes(comprobante_detalle, "DETALLE", Convert.ToString(_valuedetalle));

                        // Types CB, RC, 09 and 31 get no tax subtotals, neither per line here nor
                        // in the SUBTOTAL pass below.
                        if (comprobante["tipo_documento_comprobante"].ToString() != "CB" && comprobante["tipo_documento_comprobante"].ToString() != "RC" && comprobante["tipo_documento_comprobante"].ToString() != "09" && comprobante["tipo_documento_comprobante"].ToString() != "31")
                        {
                            // Looks for an existing subtotal with the same tax code, international
                            // code, tax name and internal affectation code. Lines that share all
                            // four are summed into one entry.
                            var _detalle = comprobante_subtotal.Where(x => x.CodigoTributo == comprobante_detalle["codigo_tributo"].ToString() && x.CodigoTriburoInternacional == comprobante_detalle["codigo_tributo_internacional"].ToString() && x.NombreTributo == comprobante_detalle["nombre_tributo"].ToString() && x.CodigoInternoAfectacion == comprobante_detalle["codigo_interno_afectacion"].ToString()).ToList();

                            var _totalValorVentasGravadas = Convert.ToDecimal(comprobante_detalle["valor_venta"].ToString());
                            var _sumatoriaIGV = Convert.ToDecimal(comprobante_detalle["monto_igv"].ToString());
                            // The global discount factor applies only when a discount exists with
                            // retention explicitly 0, or when retention and advance are both
                            // positive. An absent retention key leaves -1, so a discount alone
                            // does not trigger this branch. Example: valor_venta 100 and monto_igv
                            // 18 with factor 0.10 become 90 and 16.2.
                            if ((_descuento_global > 0 && _montoRetencion == 0) || (_montoRetencion > 0 && _montoAnticipo > 0))
                            {
                                _totalValorVentasGravadas = _totalValorVentasGravadas - (_totalValorVentasGravadas * _descuento_global);
                                _sumatoriaIGV = _sumatoriaIGV - (_sumatoriaIGV * _descuento_global);
                            }

                            if (_detalle.Count == 0)
                            {
                                _itemSubtotal++;
                                comprobante_subtotal.Add(new comprobante_subtotal
                                {
                                    Item = _itemSubtotal,
                                    TotalValorVentasGravadas = _totalValorVentasGravadas,
                                    SumatoriaIGV = _sumatoriaIGV,
                                    TipoMoneda = comprobante["tipo_moneda_comprobante"].ToString(),
                                    CodigoTributo = comprobante_detalle["codigo_tributo"].ToString(),
                                    NombreTributo = comprobante_detalle["nombre_tributo"].ToString(),
                                    CodigoTriburoInternacional = comprobante_detalle["codigo_tributo_internacional"].ToString(),
                                    CodigoInternoAfectacion = comprobante_detalle["codigo_interno_afectacion"].ToString()
                                });
                            }
                            else
                            {
                                comprobante_subtotal[_detalle[0].Item].TotalValorVentasGravadas += _totalValorVentasGravadas;
                                comprobante_subtotal[_detalle[0].Item].SumatoriaIGV += _sumatoriaIGV;
                            }

                            // A positive ISC rate adds a second TaxSubtotal to the line just
                            // rendered, plus a matching ISC subtotal entry.
                            if (Convert.ToDecimal(comprobante_detalle["sistema_isc"].ToString()) > 0)
                            {
                                // The line created above is last in document order, so the last
                                // element of the first line kind found is that line.
                                var _xmlInvoices = xml_doc.GetElementsByTagName("cac:InvoiceLine");
                                if (_xmlInvoices.Count == 0)
                                    _xmlInvoices = xml_doc.GetElementsByTagName("cac:CreditNoteLine");

                                if (_xmlInvoices.Count == 0)
                                    _xmlInvoices = xml_doc.GetElementsByTagName("cac:DebitNoteLine");

                                var _xmlInvoice = _xmlInvoices[_xmlInvoices.Count - 1];

                                var _taxTotal = _xmlInvoice.SelectSingleNode("cac:TaxTotal", _xmlns);
                                var _taxSubtotal = _taxTotal.SelectSingleNode("cac:TaxSubtotal", _xmlns);
                                // Copies the line's first TaxSubtotal with all its children and
                                // rewrites the copy as the ISC subtotal. Base and amount come from
                                // base_isc and monto_isc, the rate goes into Percent, and the
                                // scheme gets the fixed values below.
                                var _taxSubtotalCopy = _taxSubtotal.CloneNode(true);
                                var _taxCategory = _taxSubtotalCopy.SelectSingleNode("cac:TaxCategory", _xmlns);
                                var _taxScheme = _taxCategory.SelectSingleNode("cac:TaxScheme", _xmlns);

                                _taxSubtotalCopy.SelectSingleNode("cbc:TaxableAmount", _xmlns).InnerText = Convert.ToDecimal(comprobante_detalle["base_isc"].ToString()).ToString("0.00");
                                _taxSubtotalCopy.SelectSingleNode("cbc:TaxAmount", _xmlns).InnerText = Convert.ToDecimal(comprobante_detalle["monto_isc"].ToString()).ToString("0.00");

                                _taxCategory.SelectSingleNode("cbc:Percent", _xmlns).InnerText = (Convert.ToDecimal(comprobante_detalle["sistema_isc"].ToString())).ToString("0.00");
                                _taxScheme.SelectSingleNode("cbc:ID", _xmlns).InnerText = "2000";
                                _taxScheme.SelectSingleNode("cbc:Name", _xmlns).InnerText = "ISC";
                                _taxScheme.SelectSingleNode("cbc:TaxTypeCode", _xmlns).InnerText = "EXC";

                                // The copied category is required to contain TaxScheme and
                                // TaxExemptionReasonCode, since the steps around here dereference
                                // and remove them directly.
                                _taxCategory.RemoveChild(_taxCategory.SelectSingleNode("cbc:TaxExemptionReasonCode", _xmlns));

                                var _node_TierRange = xml_doc.CreateElement("cbc", "TierRange", _xmlns.LookupNamespace("cbc"));
                                _node_TierRange.InnerText = "02";
                                _taxCategory.InsertBefore(_node_TierRange, _taxScheme);

                                // Appended after the existing subtotals, so the ISC entry is last
                                // in the line's TaxTotal.
                                _taxTotal.AppendChild(_taxSubtotalCopy);

                                // ISC amounts from all lines collect in one fixed-key entry. In
                                // that entry SumatoriaIGV holds the ISC amount rather than IGV.
                                var _subtotalIsc = comprobante_subtotal.Where(x => x.CodigoTributo == "2000" && x.CodigoTriburoInternacional == "EXC" && x.NombreTributo == "ISC" && x.CodigoInternoAfectacion == "S").ToList();
                                if (_subtotalIsc.Count == 0)
                                {
                                    _itemSubtotal++;
                                    comprobante_subtotal.Add(new comprobante_subtotal
                                    {
                                        Item = _itemSubtotal,
                                        TotalValorVentasGravadas = Convert.ToDecimal(comprobante_detalle["base_isc"].ToString()),
                                        SumatoriaIGV = Convert.ToDecimal(comprobante_detalle["monto_isc"].ToString()),
                                        TipoMoneda = comprobante["tipo_moneda_comprobante"].ToString(),
                                        CodigoTributo = "2000",
                                        NombreTributo = "ISC",
                                        CodigoTriburoInternacional = "EXC",
                                        CodigoInternoAfectacion = "S"
                                    });
                                }
                                else
                                {
                                    comprobante_subtotal[_subtotalIsc[0].Item].TotalValorVentasGravadas += Convert.ToDecimal(comprobante_detalle["base_isc"].ToString());
                                    comprobante_subtotal[_subtotalIsc[0].Item].SumatoriaIGV += Convert.ToDecimal(comprobante_detalle["monto_isc"].ToString());
                                }
                            }
                        }
                    }
                }

                // Emits one SUBTOTAL branch per collected entry, in insertion order. Level 2 puts
                // the -N suffix on the third path segment, so the first two segments are shared
                // and each entry gets its own branch beneath them.
                if (comprobante["tipo_documento_comprobante"].ToString() != "CB" && comprobante["tipo_documento_comprobante"].ToString() != "RC" && comprobante["tipo_documento_comprobante"].ToString() != "09" && comprobante["tipo_documento_comprobante"].ToString() != "31")
                {
                    _valuedetalle = 0;
                    foreach (var item in comprobante_subtotal)
                    {
                        _valuedetalle++;
                        xml_doc = CreateNodes(item, "SUBTOTAL", Convert.ToString(_valuedetalle), 2);
                    }
                }

                // Payment terms are written only for type 01, and for type 07 with credit note
                // type 13. A type 07 document must carry tipo_nota_credito_comprobante, because
                // the key is read whenever the type is 07.
                if (comprobante["tipo_documento_comprobante"].ToString() == "01" || (comprobante["tipo_documento_comprobante"].ToString() == "07" && comprobante["tipo_nota_credito_comprobante"].ToString() == "13"))
                {
                    // Tries Invoice, then CreditNote, then DebitNote, and edits the last match of
                    // the first name found.
                    var _xmlInvoices = xml_doc.GetElementsByTagName("Invoice");
                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("CreditNote");

                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("DebitNote");

                    var _xmlInvoice = _xmlInvoices[_xmlInvoices.Count - 1];
                    // Every PaymentTerms block below is inserted right after
                    // AccountingCustomerParty, so each later insert lands closer to it than the
                    // earlier ones.
                    var _node = _xmlInvoice.SelectSingleNode("cac:AccountingCustomerParty", _xmlns);

                    var _montoCuota = 0M;
                    if (cuotasComprobante.Count != 0)
                    {
                        // Installments are visited in descending ID_CUOTA order, and each is
                        // inserted at the same spot, which reverses them. IDs 1, 2, 3 are handled
                        // as 3, 2, 1 and appear in the document as 1, 2, 3.
                        var _cuotasComprobante = cuotasComprobante.OrderByDescending(pair => pair["ID_CUOTA"]);
                        foreach (var _item in _cuotasComprobante)
                        {
                            var _paymentTerms = xml_doc.CreateElement("cac", "PaymentTerms", _xmlns.LookupNamespace("cac"));
                            var _id = xml_doc.CreateElement("cbc", "ID", _xmlns.LookupNamespace("cbc"));
                            _id.InnerText = "FormaPago";
                            var _paymentMeansId = xml_doc.CreateElement("cbc", "PaymentMeansID", _xmlns.LookupNamespace("cbc"));
                            _paymentMeansId.InnerText = $"Cuota{_item["ID_CUOTA"].ToString()}";
                            var _amount = xml_doc.CreateElement("cbc", "Amount", _xmlns.LookupNamespace("cbc"));
                            _amount.InnerText = Convert.ToDecimal(_item["MONTO_CUOTA"]).ToString("0.00");
                            // Running total of the installment amounts; it becomes the amount of
                            // the summary FormaPago block.
                            _montoCuota += Convert.ToDecimal(_item["MONTO_CUOTA"]);

                            var _attribute = xml_doc.CreateAttribute("currencyID");
                            _attribute.Value = $"{comprobante["tipo_moneda_comprobante"].ToString()}";
                            _amount.Attributes.Append(_attribute);
                            var _paymentDueDate = xml_doc.CreateElement("cbc", "PaymentDueDate", _xmlns.LookupNamespace("cbc"));
                            _paymentDueDate.InnerText = $"{_item["FECHA_VENCIMIENTO"].ToString()}";

                            _paymentTerms.AppendChild(_id);
                            _paymentTerms.AppendChild(_paymentMeansId);
                            _paymentTerms.AppendChild(_amount);
                            _paymentTerms.AppendChild(_paymentDueDate);

                            _xmlInvoice.InsertAfter(_paymentTerms, _node);
                        }
                    }

                    // With no installments, or installments summing to 0, the summary amount falls
                    // back to the document total.
                    if (_montoCuota == 0)
                    {
                        _montoCuota = Convert.ToDecimal(comprobante["total_venta_comprobante"]);
                    }

                    // Inserted after the installments at the same spot, so this summary block
                    // comes before all of them. Its PaymentMeansID is forma_pago in title case, so
                    // CREDITO becomes Credito.
                    var _paymentTermsForma = xml_doc.CreateElement("cac", "PaymentTerms", _xmlns.LookupNamespace("cac"));
                    var _idForma = xml_doc.CreateElement("cbc", "ID", _xmlns.LookupNamespace("cbc"));
                    _idForma.InnerText = "FormaPago";
                    var _paymentMeansIdForma = xml_doc.CreateElement("cbc", "PaymentMeansID", _xmlns.LookupNamespace("cbc"));
                    _paymentMeansIdForma.InnerText = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(comprobante["forma_pago"].ToString().ToLower());
                    var _amountForma = xml_doc.CreateElement("cbc", "Amount", _xmlns.LookupNamespace("cbc"));
                    _amountForma.InnerText = _montoCuota.ToString("0.00");
                    var _attributeForma = xml_doc.CreateAttribute("currencyID");
                    _attributeForma.Value = $"{comprobante["tipo_moneda_comprobante"].ToString()}";
                    _amountForma.Attributes.Append(_attributeForma);

                    _paymentTermsForma.AppendChild(_idForma);
                    _paymentTermsForma.AppendChild(_paymentMeansIdForma);
                    _paymentTermsForma.AppendChild(_amountForma);

                    _xmlInvoice.InsertAfter(_paymentTermsForma, _node);
                }

                //Operacion Sujeta a Detraccion
                if (comprobante.ContainsKey("aplica_detraccion_comprobante"))
                {
                    // The flag must be exactly SI. When it is, cod_detraccion_comprobante,
                    // porc_detraccion_comprobante and monto_detraccion_comprobante must also be
                    // present.
                    if (comprobante["aplica_detraccion_comprobante"].ToString() == "SI")
                    {
                        var _node_note = xml_doc.CreateElement("cbc", "Note", _xmlns.LookupNamespace("cbc"));
                        _node_note.SetAttribute("languageLocaleID", "2006");
                        _node_note.InnerText = "Operación sujeta a detracción";
                        // //cbc:Note selects the first Note in the whole document, and InsertAfter
                        // needs it to be a direct child of the root. When no Note exists the
                        // reference is null, and InsertAfter puts the new note first among the
                        // root's children.
                        var _previous_node = xml_doc.DocumentElement.SelectSingleNode("//cbc:Note", _xmlns);
                        xml_doc.DocumentElement.InsertAfter(_node_note, _previous_node);

                        var _node_paymentTerms = xml_doc.CreateElement("cac", "PaymentTerms", _xmlns.LookupNamespace("cac"));
                        var _node_paymentMeansId = xml_doc.CreateElement("cbc", "PaymentMeansID", _xmlns.LookupNamespace("cbc"));
                        _node_paymentMeansId.SetAttribute("schemeName", "Codigo de detraccion");
                        _node_paymentMeansId.SetAttribute("schemeURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo54");
                        _node_paymentMeansId.SetAttribute("schemeAgencyName", "PE:SUNAT");
                        _node_paymentMeansId.InnerText = comprobante["cod_detraccion_comprobante"].ToString();
                        _node_paymentTerms.AppendChild(_node_paymentMeansId);

                        var _node_paymentPercent = xml_doc.CreateElement("cbc", "PaymentPercent", _xmlns.LookupNamespace("cbc"));
                        _node_paymentPercent.InnerText = Convert.ToDecimal(comprobante["porc_detraccion_comprobante"]).ToString("0.00");
                        _node_paymentTerms.AppendChild(_node_paymentPercent);

                        var _node_amount = xml_doc.CreateElement("cbc", "Amount", _xmlns.LookupNamespace("cbc"));
                        _node_amount.SetAttribute("currencyID", $"{comprobante["tipo_moneda_comprobante"].ToString()}");
                        _node_amount.InnerText = Convert.ToDecimal(comprobante["monto_detraccion_comprobante"]).ToString("0.00");
                        _node_paymentTerms.AppendChild(_node_amount);

                        _previous_node = xml_doc.DocumentElement.SelectSingleNode("//cac:AllowanceCharge", _xmlns);
                        // Placed before the first AllowanceCharge. When there is none the
                        // reference is null, and InsertBefore appends the block at the end of the
                        // root.
                        xml_doc.DocumentElement.InsertBefore(_node_paymentTerms, _previous_node);
                    }
                }

                // Uses the same first-Note anchor as the detraction note. When both apply, the
                // retention note ends up between the first Note and the detraction note.
                if (_montoRetencion > 0)
                {
                    var _node_note = xml_doc.CreateElement("cbc", "Note", _xmlns.LookupNamespace("cbc"));
                    _node_note.InnerText = "Operación sujeta a la retencion del igv del 3%";

                    var _previous_node = xml_doc.DocumentElement.SelectSingleNode("//cbc:Note", _xmlns);
                    xml_doc.DocumentElement.InsertAfter(_node_note, _previous_node);
                }

                // An explicit 0 advance removes the template's PrepaidPayment, while an absent key
                // (-1) keeps it. Advance entries added later in this method come after this
                // removal and stay.
                if (_montoAnticipo == 0)
                {
                    var _xmlInvoices = xml_doc.GetElementsByTagName("Invoice");
                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("CreditNote");

                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("DebitNote");

                    var _xmlInvoice = _xmlInvoices[_xmlInvoices.Count - 1];
                    if (_xmlInvoice != null)
                    {
                        var _node = _xmlInvoice.SelectSingleNode("cac:PrepaidPayment", _xmlns);
                        if (_node != null)
                            _xmlInvoice.RemoveChild(_node);
                    }
                }

                // With both advance and retention positive, the first AllowanceCharge is
                // duplicated and rewritten as the retention charge. The copy gets code 62, factor
                // 0.03000, the retention amount and the document total as base, and is placed
                // right after the original. The template must already hold an AllowanceCharge for
                // the copy to be made from.
                if (_montoAnticipo > 0 && _montoRetencion > 0)
                {
                    var _xmlInvoices = xml_doc.GetElementsByTagName("Invoice");
                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("CreditNote");

                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("DebitNote");

                    var _xmlInvoice = _xmlInvoices[_xmlInvoices.Count - 1];
                    var _childAllowanceCharge = _xmlInvoice.SelectSingleNode("cac:AllowanceCharge", _xmlns);
                    var _clonarAllowanceCharge = _childAllowanceCharge.Clone();

                    var _AllowanceChargeReasonCode = _clonarAllowanceCharge.SelectSingleNode("cbc:AllowanceChargeReasonCode", _xmlns);
                    _AllowanceChargeReasonCode.InnerText = "62";

                    var _MultiplierFactorNumeric = _clonarAllowanceCharge.SelectSingleNode("cbc:MultiplierFactorNumeric", _xmlns);
                    _MultiplierFactorNumeric.InnerText = "0.03000";

                    var _Amount = _clonarAllowanceCharge.SelectSingleNode("cbc:Amount", _xmlns);
                    _Amount.InnerText = _montoRetencion.ToString("0.00");

                    var _BaseAmount = _clonarAllowanceCharge.SelectSingleNode("cbc:BaseAmount", _xmlns);
                    // The total is copied as its raw string, without the 0.00 formatting used for
                    // the other amounts.
                    _BaseAmount.InnerText = comprobante["total_venta_comprobante"].ToString();

                    xml_doc.DocumentElement.InsertAfter(_clonarAllowanceCharge, _childAllowanceCharge);
                }

                // Only an explicitly empty tipo_guia_remision removes DespatchDocumentReference;
                // an absent key leaves -1 and keeps it.
                if (_tipo_guia_remision == "")
                {
                    var _xmlInvoices = xml_doc.GetElementsByTagName("Invoice");
                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("CreditNote");

                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("DebitNote");

                    var _xmlInvoice = _xmlInvoices[_xmlInvoices.Count - 1];
                    if (_xmlInvoice != null)
                    {
                        var _node = _xmlInvoice.SelectSingleNode("cac:DespatchDocumentReference", _xmlns);
                        if (_node != null)
                            _xmlInvoice.RemoveChild(_node);
                    }
                }

                //Anticipo
                if (comprobante.ContainsKey("lista_anticipos"))
                {
                    // Each advance adds an AdditionalDocumentReference before the first Signature,
                    // or at the end of the root when there is none, numbered by _i from 1. For
                    // type 01 it also adds a PrepaidPayment carrying the same number, which ties
                    // the two together.
                    var _lista = comprobante["lista_anticipos"] as List<Dictionary<string, object>>;
                    var _i = 0;
                    foreach (var _item in _lista)
                    {
                        var _node_additionalDocumentReference = xml_doc.CreateElement("cac", "AdditionalDocumentReference", _xmlns.LookupNamespace("cac"));
                        var _node_id = xml_doc.CreateElement("cbc", "ID", _xmlns.LookupNamespace("cbc"));
                        var _node_documentTypeCode = xml_doc.CreateElement("cbc", "DocumentTypeCode", _xmlns.LookupNamespace("cbc"));
                        var _node_documentStatusCode = xml_doc.CreateElement("cbc", "DocumentStatusCode", _xmlns.LookupNamespace("cbc"));
                        var _node_issuerParty = xml_doc.CreateElement("cac", "IssuerParty", _xmlns.LookupNamespace("cac"));
                        var _node_partyIdentification = xml_doc.CreateElement("cac", "PartyIdentification", _xmlns.LookupNamespace("cac"));
                        var _node_id_emision = xml_doc.CreateElement("cbc", "ID", _xmlns.LookupNamespace("cbc"));

                        _i++;

                        // TIPO, NUMERO and TIPO_DOC_RELACIONADO come from the advance row. The
                        // issuer identification always repeats the emitter's own document type and
                        // number.
                        _node_id.SetAttribute("schemeID", _item["TIPO"].ToString());
                        _node_id.InnerText = _item["NUMERO"].ToString();
                        _node_documentTypeCode.SetAttribute("listAgencyName", "PE:SUNAT");
                        _node_documentTypeCode.SetAttribute("listName", "Documento Relacionado");
                        _node_documentTypeCode.SetAttribute("listURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo12");
                        _node_documentTypeCode.InnerText = _item["TIPO_DOC_RELACIONADO"].ToString();
                        _node_documentStatusCode.SetAttribute("listName", "Anticipo");
                        _node_documentStatusCode.SetAttribute("listAgencyName", "PE:SUNAT");
                        _node_documentStatusCode.InnerText = _i.ToString("0");
                        _node_id_emision.SetAttribute("schemeAgencyName", "PE:SUNAT");
                        _node_id_emision.SetAttribute("schemeID", comprobante["tipo_doc_sunat_emisor"].ToString());
                        _node_id_emision.SetAttribute("schemeName", "Documento de Identidad");
                        _node_id_emision.SetAttribute("schemeURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo06");
                        _node_id_emision.InnerText = comprobante["nro_doc_emisor"].ToString();

                        _node_partyIdentification.AppendChild(_node_id_emision);
                        _node_issuerParty.AppendChild(_node_partyIdentification);

                        _node_additionalDocumentReference.AppendChild(_node_id);
                        _node_additionalDocumentReference.AppendChild(_node_documentTypeCode);
                        _node_additionalDocumentReference.AppendChild(_node_documentStatusCode);
                        _node_additionalDocumentReference.AppendChild(_node_issuerParty);

                        var _node = xml_doc.DocumentElement.SelectSingleNode("//cac:Signature", _xmlns);
                        xml_doc.DocumentElement.InsertBefore(_node_additionalDocumentReference, _node);

                        if (comprobante["tipo_documento_comprobante"].ToString() == "01")
                        {
                            // The element created here is PrepaidPayment, placed before the first
                            // AllowanceCharge. Its amount comes from the advance's MONTO_IGV.
                            var _node_PaymentTerms = xml_doc.CreateElement("cac", "PrepaidPayment", _xmlns.LookupNamespace("cac"));
                            var _node_id_anticipo = xml_doc.CreateElement("cbc", "ID", _xmlns.LookupNamespace("cbc"));
                            var _node_paidAmount_anticipo = xml_doc.CreateElement("cbc", "PaidAmount", _xmlns.LookupNamespace("cbc"));
                            var _node_instructionID_anticipo = xml_doc.CreateElement("cbc", "InstructionID", _xmlns.LookupNamespace("cbc"));

                            _node_id_anticipo.SetAttribute("schemeID", _item["TIPO"].ToString());
                            _node_id_anticipo.SetAttribute("schemeName", "Anticipo");
                            _node_id_anticipo.SetAttribute("schemeAgencyName", "PE:SUNAT");
                            _node_id_anticipo.InnerText = _i.ToString("0");

                            _node_paidAmount_anticipo.SetAttribute("currencyID", comprobante["tipo_moneda_comprobante"].ToString());
                            _node_paidAmount_anticipo.InnerText = Convert.ToDecimal(_item["MONTO_IGV"].ToString()).ToString("0.00");

                            _node_instructionID_anticipo.SetAttribute("schemeID", comprobante["tipo_doc_sunat_emisor"].ToString());
                            _node_instructionID_anticipo.InnerText = comprobante["nro_doc_emisor"].ToString();

                            _node_PaymentTerms.AppendChild(_node_id_anticipo);
                            _node_PaymentTerms.AppendChild(_node_paidAmount_anticipo);
                            _node_PaymentTerms.AppendChild(_node_instructionID_anticipo);

                            _node = xml_doc.DocumentElement.SelectSingleNode("//cac:AllowanceCharge", _xmlns);
                            xml_doc.DocumentElement.InsertBefore(_node_PaymentTerms, _node);
                        }
                    }
                }

                // An explicit 0 discount removes the first AllowanceCharge, and an absent key (-1)
                // removes nothing. This runs after the retention copy is made, so when advance and
                // retention are both positive the original is removed and the retention copy
                // remains.
                if (_descuento_global == 0)
                {
                    var _xmlInvoices = xml_doc.GetElementsByTagName("Invoice");
                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("CreditNote");

                    if (_xmlInvoices.Count == 0)
                        _xmlInvoices = xml_doc.GetElementsByTagName("DebitNote");

                    var _xmlInvoice = _xmlInvoices[_xmlInvoices.Count - 1];
                    if (_xmlInvoice != null)
                    {
                        var _node = _xmlInvoice.SelectSingleNode("cac:AllowanceCharge", _xmlns);
                        if (_node != null)
                            _xmlInvoice.RemoveChild(_node);
                    }
                }
            }
            catch (Exception ex)
            {
                // Prefixes the message with the file name and the stage, so callers can tell a
                // build error from a signing error.
                throw new Exception($"[{_xmlname} - GenerandoXML] {ex.Message}");
            }

            string value;
            if (Elements.Count() != 0)
            {
                // The unsigned document is saved first because the signer is given a file path,
                // not the in-memory document. The document it returns then replaces xml_doc.
                var _xml_path = Path.Combine(_tmp_path, _xmlname);
                xml_doc.Save(_xml_path);

                try
                {
                    // The certificate object is built from a project resource and the emitter's
                    // clavepfx_emisor value, read from comprobante.
                    xml_doc = new XmlCertificate(Resources.C21062546004, comprobante["clavepfx_emisor"].ToString()).SignXml(_xml_path);
                }
                catch (Exception ex)
                {
                    throw new Exception($"[{_xmlname} - FirmandoXML] {ex.Message}");
                }

                // Uploads the file at _xml_path; this method returns the token from the upload,
                // not a path.
                var _fileResult = ServiceFiles.Upload(_xml_path, $"Generado por FTE {DateTime.Now}", "FTE-SOLVER", true, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                _xml_path = _fileResult.token;
                value = _xml_path;

                // Removes the per-call folder and everything in it once the token is in hand.
                Directory.Delete(_tmp_path, true);
            }
            else
            {
                throw new Exception("No se ha definido una estructura para el tipo y versión de comprobante solicitado.");
            }

            return value;
        }

        /// <summary>
        /// Walks a slash path such as /Invoice/cac:TaxTotal/cbc:TaxAmount, reusing registered
        /// elements and creating missing ones under the previous segment. Segment index xml_level,
        /// counting the root as 0, gets the -referer suffix in its key. With level 1 and referer 2
        /// the keys become /Invoice/cac:TaxTotal-2 and /Invoice/cac:TaxTotal-2/cbc:TaxAmount, so
        /// each referer gets its own subtree. The value goes into the deepest element, and the
        /// method returns the last element created, or null when every segment already existed.
        /// </summary>
        private XmlElement CreateNode(string xml_secuence, string xml_value, string referer = "", int xml_level = 1)
        {
            // Spaces are stripped before splitting. The leading slash yields an empty first entry,
            // which the length check skips.
            var _secuences = xml_secuence.Replace(" ", "").Split(new string[] { "/" }, StringSplitOptions.None);
            var _xml_name = "";
            var _position = -1;
            XmlElement _node = null;
            XmlElement _nodeFather = null;

            foreach (var _item in _secuences)
            {
                if (_item.Length != 0)
                {
                    // A prefix:name segment splits into a prefix, resolved through _xmlns, and a
                    // local name. A segment without a colon is created unqualified.
                    var _items = _item.Split(new string[] { ":" }, StringSplitOptions.None);
                    _xml_name = _xml_name + "/" + _item;
                    _position++;

                    // The suffix is added once and then carries into every deeper key, because
                    // _xml_name keeps growing from it.
                    if (_position == xml_level)
                    {
                        if (referer.Length != 0)
                            _xml_name = _xml_name + "-" + referer;
                    }

                    if (GetElement(_xml_name) == null)
                    {
                        if (_items.Length != 1)
                        {
                            _node = xml_doc.CreateElement(_items[0], _items[1], _xmlns.LookupNamespace(_items[0]));
                        }
                        else
                        {
                            _node = xml_doc.CreateElement(_item);
                        }

                        // An element is attached and registered only when it has a parent. A path
                        // whose first segment is not the registered root therefore builds only
                        // detached, unregistered elements and leaves the tree unchanged.
                        if (_nodeFather != null)
                        {
                            _nodeFather.AppendChild(_node);
                            _elements.Add(new XmlElementLocal() { Name = _xml_name, Element = _node });
                            _nodeFather = _node;
                        }
                    }
                    else
                    {
                        _nodeFather = GetElement(_xml_name);
                    }

                }
            }

            if (_nodeFather != null)
            {
                // Setting InnerXml replaces any existing children, so a value written to a path
                // that already has children removes them. An empty value leaves the element as it
                // is.
                if (xml_value.Length != 0)
                    _nodeFather.InnerXml = xml_value;
            }

            return _node;
        }

        /// <summary>
        /// Applies every template row whose UBICACION equals filterBy, in row order, to one input:
        /// a dictionary or a comprobante_subtotal. RAIZ sets and creates the current base path,
        /// NODO creates base plus /NODO, and ATRIBUTO sets an attribute on the element returned by
        /// the latest CreateNode call. Both the base path and that element persist across rows, so
        /// a row with only NODO or only ATRIBUTO builds on the rows before it. When the latest call
        /// returned null because its path already existed, the attribute is skipped.
        /// </summary>
        private XmlDocument CreateNodes(object informacion, string filterBy = "CABECERA", string referer = "", int xml_level = 1)
        {
            var _xml_secuence = "";
            XmlElement _xml_node = null;
            try
            {
                foreach (Dictionary<string, object> item in _structure.result.rows)
                {
                    // An empty template skips placeholder filling and formatting and leaves an
                    // empty value.
                    var _value = item["VALOR_DEFECTO"].ToString().Trim();
                    var _addNode = true;
                    var _isCData = false;

                    if (item["UBICACION"].ToString().Trim() == filterBy)
                    {
                        if (_value.Length != 0)
                        {
                            _value = GetValueByAssignment(_value, informacion);
                            // A non-empty CDATA column wraps the filled value in a CDATA section.
                            // That markup is then used as the content as it is, instead of being
                            // escaped.
                            if (item["CDATA"].ToString().Trim().Length != 0)
                            {
                                XmlCDataSection node = xml_doc.CreateCDataSection(_value);
                                _value = node.OuterXml;
                                _isCData = true;
                            }

                            // Only yyyy-MM-dd and HH:mm:ss are treated as date formats. Any other
                            // non-empty FORMATO is applied as a decimal format when the value is
                            // numeric, so 0.00 turns 12.5 into 12.50. A non-numeric value with
                            // such a format is left unchanged.
                            if (item["FORMATO"].ToString().Trim() == "yyyy-MM-dd" && _value.Length != 0)
                            {
                                _value = Convert.ToDateTime(_value).ToString(item["FORMATO"].ToString().Trim());
                            }
                            else if (item["FORMATO"].ToString().Trim() == "HH:mm:ss" && _value.Length != 0)
                            {
                                _value = Convert.ToDateTime(_value).ToString(item["FORMATO"].ToString().Trim());
                            }
                            else if (item["FORMATO"].ToString().Trim().Length != 0 && _value.IsNumeric())
                            {
                                _value = Convert.ToDecimal(_value).ToString(item["FORMATO"].ToString().Trim());
                            }
                        }

                        // A non-empty RRSSPP makes the row optional, so its element or attribute
                        // is written only when the filled value is non-empty. Without it, a row
                        // with an empty value still creates its elements.
                        if (item["RRSSPP"].ToString().Trim().Length != 0)
                        {
                            _addNode = false;
                            if (_value.Length != 0)
                                _addNode = true;
                        }

                        if (_addNode)
                        {
                            // Plain values are escaped by serializing a text node, so "&" becomes
                            // "&amp;" before InnerXml parses it back.
                            var _content = _isCData ? _value : xml_doc.CreateTextNode(_value).OuterXml;

                            if (item["RAIZ"].ToString().Trim().Length != 0)
                            {
                                _xml_secuence = item["RAIZ"].ToString();
                                _xml_node = CreateNode(_xml_secuence, _content, referer, xml_level);
                            }

                            if (item["NODO"].ToString().Trim().Length != 0)
                            {
                                _xml_node = CreateNode(_xml_secuence + "/" + item["NODO"].ToString(), _content, referer, xml_level);
                            }

                            if (item["ATRIBUTO"].ToString().Trim().Length != 0)
                            {
                                if (_xml_node != null)
                                {
                                    var _atributo = item["ATRIBUTO"].ToString().Replace(" ", "").Replace("@", "").Trim();
                                    // The attribute takes the raw value rather than _content,
                                    // since attribute values are escaped when the document is
                                    // written.
                                    _xml_node.SetAttribute(_atributo, _value);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner message is kept but wrapped, and CreateDocument wraps it again with
                // the file name.
                throw new Exception($"Error Creando Nodos:[{ex.Message}]");
            }
            return xml_doc;
        }

        /// <summary>
        /// One tax group total. Item is the entry's own index in its list, and the four code and
        /// name fields form the grouping key. TipoMoneda is copied from the header so that SUBTOTAL
        /// templates can reference it like any other property.
        /// </summary>
        public class comprobante_subtotal
        {
            public int Item { get; set; }
            public decimal TotalValorVentasGravadas { get; set; }
            public string TipoMoneda { get; set; }
            public decimal SumatoriaIGV { get; set; }
            public string CodigoTributo { get; set; }
            public string NombreTributo { get; set; }
            public string CodigoTriburoInternacional { get; set; }
            public string CodigoInternoAfectacion { get; set; }
        }
        /// <summary>
        /// Pairs a registry key with the element created for it. Name holds the suffixed path form
        /// that CreateNode produces.
        /// </summary>
        private class XmlElementLocal
        {
            private string _name = "";
            private XmlElement _element;
            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _name = value;
                }
            }
            public XmlElement Element
            {
                get
                {
                    return _element;
                }
                set
                {
                    _element = value;
                }
            }
        }
        #endregion
    }
}
