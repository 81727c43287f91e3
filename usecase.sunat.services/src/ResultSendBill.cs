/*
 * Carries the outcome of one service call between BillService, CDR and SunatFacade as settable
 * properties and has no behaviour of its own. Every field starts non-null: an empty XmlDocument,
 * empty strings, and Estado 0.
 */
namespace usecase.sunat.services
{
    using System.Xml;

    public class ResultSendBill
    {
        XmlDocument _responseXML = new XmlDocument();
        private int _estado;
        string _responseText = "";
        string _pathXML = "";
        string _ticket = "";
        string _statusCode = "";
        string _statusMessage = "";
        /// <summary>
        /// Set to 0 for a failed call or a caught exception, 1 for a fault or rejection, 2 for CDR
        /// codes 2000 to 3999, and 3 for acceptance or a generated ticket.
        /// </summary>
        public int Estado
        {
            get
            {
                return this._estado;
            }
            set
            {
                this._estado = value;
            }
        }
        public XmlDocument ResponseXML
        {
            get
            {
                return this._responseXML;
            }
            set
            {
                this._responseXML = value;
            }
        }
        public string ResponseText
        {
            get
            {
                return this._responseText;
            }
            set
            {
                this._responseText = value;
            }
        }
        /// <summary>
        /// Path of the extracted CDR or of a saved copy of the reply, depending on which
        /// SunatFacade branch ran.
        /// </summary>
        public string PathXML
        {
            get
            {
                return this._pathXML;
            }
            set
            {
                this._pathXML = value;
            }
        }

        /// <summary>
        /// Only SunatFacade.SendSummary fills this.
        /// </summary>
        public string Ticket
        {
            get
            {
                return this._ticket;
            }
            set
            {
                this._ticket = value;
            }
        }

        public string StatusCode
        {
            get
            {
                return this._statusCode;
            }
            set
            {
                this._statusCode = value;
            }
        }

        public string StatusMessage
        {
            get
            {
                return this._statusMessage;
            }
            set
            {
                this._statusMessage = value;
            }
        }
    }
}
