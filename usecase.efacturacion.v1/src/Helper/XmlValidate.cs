/*
 * Validates an XML file against an XSD schema entirely in the constructor, and callers read the
 * collected error messages through Errores afterwards. A schema-validating reader is read to the
 * end, and the callback records error messages along the way.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace usecase.efacturacion.v1.Helper
{
    public class XmlValidate
    {
        public List<String> Errores
        {
            get { return _errores; }
            set { _errores = value; }
        }
        private List<String> _errores = new List<string>();

        public XmlValidate(string PathXSD, string PathXML, string NameSpace = "")
        {
            XmlSchemaSet schema = new XmlSchemaSet();
            XmlReaderSettings settings = new XmlReaderSettings();

            schema.Add(NameSpace, PathXSD);
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas = schema;
            // With a handler attached, validation errors are reported here instead of being
            // thrown, so reading continues past them.
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
            using XmlReader validator = XmlReader.Create(PathXML, settings);

            // Reading every node is what drives validation. Malformed XML still throws from Read
            // and is not added to the list.
            while (validator.Read()) { }
            validator.Close();
        }

        void ValidationCallBack(object sender, ValidationEventArgs e)
        {
            // Without ReportValidationWarnings in the settings only errors reach this handler.
            if (e.Severity == XmlSeverityType.Error)
            {
                _errores.Add(e.Message);
            }
        }
    }
}
