#!/usr/bin/env python3
"""Stand-in for the outside services that the jobs call and that can't be had here.

HTTP on 127.0.0.1:8881:
  - SUNAT's SOAP billService at /ol-ti-itcpfegem-beta/billService: sendBill, sendSummary,
    getStatus, validaCDPcriterios, verificaCPEarchivo, with WS-Security users.
  - The HTTP/HTTPS proxy that stubs/env.sh names: plain http requests with an absolute URI, and
    https CONNECT tunnels whose TLS it ends itself (certificate from stubs/start.sh). It answers
    for SUNAT's OAuth token and validarcomprobante API, the DNI API, the SBS exchange-rate page
    (over https only) and the padron download.
SMTP on 127.0.0.1:2525: each message is stored as a .eml file under stubs/out/mail/.

Every answer is computed from the request and from stubs/registry.json (SOL users, API clients,
RUC states, issued receipts, DNI holders, exchange rates); what the billService accepts is kept
for the life of the process. Python 3 standard library only.
"""
import base64
import datetime
import hashlib
import io
import itertools
import json
import os
import secrets
import socketserver
import ssl
import threading
import urllib.parse
import xml.etree.ElementTree as ET
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
OUT = os.path.join(HERE, "out")
with open(os.path.join(HERE, "registry.json"), encoding="utf-8") as f:
    REGISTRY = json.load(f)

DS = "http://www.w3.org/2000/09/xmldsig#"
RUC_STATES = {"00": "ACTIVO", "01": "BAJA PROVISIONAL", "02": "BAJA PROV. POR OFICIO", "03": "SUSPENSION TEMPORAL",
              "10": "BAJA DEFINITIVA", "11": "BAJA DE OFICIO", "22": "INHABILITADO-VENT.UNICA"}
ADDRESS_STATES = {"00": "HABIDO", "09": "PENDIENTE", "11": "POR VERIFICAR", "12": "NO HABIDO", "20": "NO HALLADO"}
KINDS = {"01": "Factura", "03": "Boleta de Venta", "07": "Nota de Credito", "08": "Nota de Debito",
         "RC": "Resumen diario", "RA": "Comunicacion de baja"}

lock = threading.Lock()
accepted = {}   # (ruc, tipo, serie, numero) -> {"total", "estado", "sha256"}
tickets = {}    # ticket -> CDR zip (bytes)
api_tokens = set()
ticket_numbers = itertools.count(int(datetime.datetime.now().timestamp()) * 1000)


class Fault(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code, self.message = code, message


def local(tag):
    return tag.rsplit("}", 1)[-1]


def child(element, *path):
    """The first element reached by local names, or None."""
    for name in path:
        if element is None:
            return None
        element = next((e for e in element if local(e.tag) == name), None)
    return element


def text(element, *path):
    found = child(element, *path)
    return (found.text or "").strip() if found is not None else ""


def receipt_key(ruc, tipo, serie, numero):
    try:
        return (ruc, tipo, serie.upper(), int(numero))
    except ValueError:
        return (ruc, tipo, serie.upper(), numero)


def registry_receipt(key):
    for r in REGISTRY["receipts"]:
        if receipt_key(r["ruc"], r["tipo"], r["serie"], r["numero"]) == key:
            return {"total": r["monto"], "estado": r["estado"], "sha256": None}
    return None


def find_receipt(key):
    with lock:
        return accepted.get(key) or registry_receipt(key)


# ---------------------------------------------------------------- billService

def read_zip(content):
    try:
        archive = zipfile.ZipFile(io.BytesIO(base64.b64decode(content)))
        entry = next(n for n in archive.namelist() if n.lower().endswith(".xml"))
        data = archive.read(entry)
    except Exception:
        raise Fault("0156", "El archivo ZIP esta corrupto o no contiene un XML")
    try:
        return ET.fromstring(data), entry, data
    except ET.ParseError:
        raise Fault("0306", "No se puede leer (parsear) el archivo XML")


def identity(doc):
    """(issuer RUC, document kind, ID, customer) read from the document's content."""
    kind = {"Invoice": text(doc, "InvoiceTypeCode"), "CreditNote": "07", "DebitNote": "08",
            "SummaryDocuments": "RC", "VoidedDocuments": "RA"}.get(local(doc.tag), "")
    ruc = text(doc, "AccountingSupplierParty", "Party", "PartyIdentification", "ID") \
        or text(doc, "AccountingSupplierParty", "CustomerAssignedAccountID")
    customer = text(doc, "AccountingCustomerParty", "Party", "PartyIdentification", "ID")
    return ruc, kind, text(doc, "ID"), customer


def is_signed(doc):
    return any(e.tag == "{%s}Signature" % DS for e in doc.iter())


def check(doc, file_name, entry):
    """The CDR's response code, description and notes for a received document."""
    ruc, kind, number, customer = identity(doc)
    name = file_name[:-4] if file_name.lower().endswith(".zip") else file_name
    expected = f"{ruc}-{number}" if kind in ("RC", "RA") else f"{ruc}-{kind}-{number}"
    label = f"{KINDS.get(kind, 'El comprobante')} numero {number}"
    if name != expected or os.path.splitext(os.path.basename(entry))[0] != name:
        return "2031", f"{label}: el nombre del archivo no coincide con su contenido", [f"2031 - Se esperaba {expected} y se recibio {name}"]
    if not is_signed(doc):
        return "2076", f"{label}: el documento no contiene la firma digital", ["2076 - No se encontro ds:Signature en ext:UBLExtensions"]
    notes = []
    if customer and len(customer) == 11 and customer not in REGISTRY["rucs"]:
        notes.append(f"4093 - El RUC del receptor {customer} no esta registrado")
    return "0", f"{label}, ha sido aceptada", notes


def cdr(doc, name, code, description, notes):
    ruc, kind, number, customer = identity(doc)
    now = datetime.datetime.now()
    note_xml = "".join(f"<cbc:Note>{escape(n)}</cbc:Note>" for n in notes)
    xml = f"""<?xml version="1.0" encoding="UTF-8"?>
<ar:ApplicationResponse xmlns:ar="urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
<cbc:UBLVersionID>2.0</cbc:UBLVersionID><cbc:CustomizationID>1.0</cbc:CustomizationID>
<cbc:ID>{int(now.timestamp() * 1000)}</cbc:ID><cbc:IssueDate>{now:%Y-%m-%d}</cbc:IssueDate><cbc:IssueTime>{now:%H:%M:%S}</cbc:IssueTime>
<cbc:ResponseDate>{now:%Y-%m-%d}</cbc:ResponseDate><cbc:ResponseTime>{now:%H:%M:%S}</cbc:ResponseTime>{note_xml}
<cac:SenderParty><cac:PartyIdentification><cbc:ID>{escape(ruc)}</cbc:ID></cac:PartyIdentification></cac:SenderParty>
<cac:ReceiverParty><cac:PartyIdentification><cbc:ID>{escape(customer or ruc)}</cbc:ID></cac:PartyIdentification></cac:ReceiverParty>
<cac:DocumentResponse>
<cac:Response><cbc:ReferenceID>{escape(number)}</cbc:ReferenceID><cbc:ResponseCode>{code}</cbc:ResponseCode><cbc:Description>{escape(description)}</cbc:Description></cac:Response>
<cac:DocumentReference><cbc:ID>{escape(number)}</cbc:ID></cac:DocumentReference>
</cac:DocumentResponse>
</ar:ApplicationResponse>"""
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr(f"R-{name}.xml", xml.encode("utf-8"))
    return buffer.getvalue()


def remember(doc, data, code):
    """Keeps what was accepted: receipts as informed ("1"), and the receipts that an accepted
    summary or void withdraws as in a void ("2")."""
    if code != "0":
        return
    ruc, kind, number, _ = identity(doc)
    with lock:
        if kind in ("RC", "RA"):
            for line in doc:
                if local(line.tag) == "SummaryDocumentsLine" and text(line, "Status", "ConditionCode") == "3":
                    serie, _, numero = text(line, "ID").partition("-")
                    accepted[receipt_key(ruc, text(line, "DocumentTypeCode"), serie, numero)] = {"total": text(line, "TotalAmount"), "estado": "2", "sha256": None}
                if local(line.tag) == "VoidedDocumentsLine":
                    key = receipt_key(ruc, text(line, "DocumentTypeCode"), text(line, "DocumentSerialID"), text(line, "DocumentNumberID"))
                    accepted[key] = dict(accepted.get(key) or {"total": "", "sha256": None}, estado="2")
        else:
            serie, _, numero = number.partition("-")
            total = text(doc, "LegalMonetaryTotal", "PayableAmount") or text(doc, "RequestedMonetaryTotal", "PayableAmount")
            accepted[receipt_key(ruc, kind, serie, numero)] = {"total": total, "estado": "1", "sha256": hashlib.sha256(data).hexdigest()}


def status_answer(code, message):
    return f"<return><statusCode>{code}</statusCode><statusMessage>{escape(message)}</statusMessage></return>"


def bill_service(envelope):
    user = text(next((e for e in envelope.iter() if local(e.tag) == "UsernameToken"), None), "Username")
    password = text(next((e for e in envelope.iter() if local(e.tag) == "UsernameToken"), None), "Password")
    operation = next(iter(child(envelope, "Body")), None)
    if operation is None:
        raise Fault("0100", "El sistema no puede responder su solicitud")
    if not any(u["usuario"] == user and u["clave"] == password for u in REGISTRY["sol_users"]):
        raise Fault("0102", "Usuario o contrasena incorrectos")
    name, arg = local(operation.tag), lambda n: text(operation, n)

    if name in ("sendBill", "sendSummary"):
        doc, entry, data = read_zip(arg("contentFile"))
        if (local(doc.tag) in ("SummaryDocuments", "VoidedDocuments")) != (name == "sendSummary"):
            raise Fault("0151", "El nombre del archivo ZIP es incorrecto para la operacion " + name)
        file_name = arg("fileName")[:-4]
        code, description, notes = check(doc, arg("fileName"), entry)
        remember(doc, data, code)
        answer = cdr(doc, file_name, code, description, notes)
        if name == "sendBill":
            return f"<applicationResponse>{base64.b64encode(answer).decode()}</applicationResponse>"
        ticket = str(next(ticket_numbers))
        with lock:
            tickets[ticket] = (answer, code)
        return f"<ticket>{ticket}</ticket>"

    if name == "getStatus":
        with lock:
            found = tickets.get(arg("ticket"))
        if found is None:
            raise Fault("0127", "El ticket no existe")
        return f"<status><statusCode>{'0' if found[1] == '0' else '99'}</statusCode><content>{base64.b64encode(found[0]).decode()}</content></status>"

    if name == "validaCDPcriterios":
        receipt = find_receipt(receipt_key(arg("rucEmisor"), arg("tipoCDP"), arg("serieCDP"), arg("numeroCDP")))
        if receipt is None:
            return status_answer("0011", "El comprobante de pago electronico no existe")
        if receipt["estado"] == "2":
            return status_answer("0003", "El comprobante existe pero esta comunicado de baja")
        if receipt["total"] and arg("importeTotal") and float(receipt["total"]) != float(arg("importeTotal")):
            return status_answer("0012", "El comprobante existe pero el importe total no coincide")
        return status_answer("0001", "El comprobante existe y esta aceptado")

    if name == "verificaCPEarchivo":
        data = base64.b64decode(arg("archivo"))
        try:
            doc = ET.fromstring(data)
        except ET.ParseError:
            raise Fault("0306", "No se puede leer (parsear) el archivo XML")
        ruc, kind, number, _ = identity(doc)
        serie, _, numero = number.partition("-")
        receipt = find_receipt(receipt_key(ruc, kind, serie, numero))
        if not is_signed(doc):
            return status_answer("0002", "El archivo no contiene la firma digital")
        if receipt is None:
            return status_answer("0011", "El comprobante de pago electronico no existe")
        if receipt["sha256"] and receipt["sha256"] != hashlib.sha256(data).hexdigest():
            return status_answer("0004", "El archivo no corresponde al comprobante informado")
        return status_answer("0001", "El archivo corresponde al comprobante informado")

    raise Fault("0100", "Operacion no soportada: " + name)


def soap(inner, operation):
    return (f'<soap-env:Envelope xmlns:soap-env="http://schemas.xmlsoap.org/soap/envelope/"><soap-env:Header/>'
            f'<soap-env:Body><br:{operation}Response xmlns:br="http://service.sunat.gob.pe">{inner}'
            f'</br:{operation}Response></soap-env:Body></soap-env:Envelope>')


def soap_fault(fault):
    return (f'<soap-env:Envelope xmlns:soap-env="http://schemas.xmlsoap.org/soap/envelope/"><soap-env:Body>'
            f'<soap-env:Fault><faultcode>soap-env:Client.{fault.code}</faultcode><faultstring>{escape(fault.message)}</faultstring>'
            f'</soap-env:Fault></soap-env:Body></soap-env:Envelope>')


# ---------------------------------------------------------------- proxied hosts

def oauth_token(path, body):
    form = urllib.parse.parse_qs(body.decode())
    client_id, secret = form.get("client_id", [""])[0], form.get("client_secret", [""])[0]
    if not path.startswith(f"/v1/clientesextranet/{client_id}/oauth2/token") or \
            not any(c["client_id"] == client_id and c["client_secret"] == secret for c in REGISTRY["api_clients"]):
        return 401, "application/json", json.dumps({"error": "invalid_client", "error_description": "cliente no autorizado"})
    token = secrets.token_hex(24)
    with lock:
        api_tokens.add(token)
    return 200, "application/json", json.dumps({"access_token": token, "token_type": "JWT", "expires_in": 3600})


def validar_comprobante(headers, body):
    token = headers.get("Authorization", "").replace("Bearer", "").strip()
    with lock:
        known = token in api_tokens
    if not known:
        return 401, "application/json", json.dumps({"msg": "Token invalido"})
    request = json.loads(body)
    receipt = find_receipt(receipt_key(request["numRuc"], request["codComp"], request["numeroSerie"], request["numero"]))
    data = {"estadoCp": receipt["estado"] if receipt else "0", "observaciones": []}
    state = REGISTRY["rucs"].get(request["numRuc"])
    if receipt and state:
        data.update(estadoRuc=state["estado"], condDomiRuc=state["condicion"])
    if not receipt:
        data["observaciones"].append("- El comprobante no ha sido informado a SUNAT.")
    return 200, "application/json", json.dumps({"success": True, "message": "Operation Success! ", "data": data})


def dni(path, query):
    if query.get("token", [""])[0] != REGISTRY["dni_token"]:
        return 401, "application/json", json.dumps({"success": False, "message": "Token invalido"})
    holder = REGISTRY["dni"].get(path.rstrip("/").rsplit("/", 1)[-1])
    if holder is None:
        return 404, "application/json", json.dumps({"success": False, "message": "No se encontraron resultados."})
    return 200, "application/json", json.dumps(dict(holder, dni=path.rstrip("/").rsplit("/", 1)[-1]))


def sbs_page(query):
    day = lambda s: datetime.datetime.strptime(s, "%d/%m/%Y").date()
    first, last = day(query["fecha1"][0]), day(query["fecha2"][0])
    rates = sorted(REGISTRY["exchange_rates"], key=lambda r: r["fecha"])
    rows = ["<tr><td>FECHA</td><td>MONEDA</td><td>COMPRA</td><td>VENTA</td></tr>"]
    current = first
    while current <= last:
        known = [r for r in rates if r["fecha"] <= current.isoformat()]
        if current.weekday() < 5 and known:
            rows.append(f"<tr>\n  <td>{current:%d/%m/%Y}</td>\n  <td>Dólar de N.A.</td>\n  <td>{known[-1]['compra']}</td>\n  <td>{known[-1]['venta']}</td>\n</tr>")
        current += datetime.timedelta(days=1)
    page = "<html><body><table>\n" + "\n".join(rows) + "\n</table></body></html>"
    return 200, "text/html", page.encode("iso-8859-1")


def padron():
    lines = ["RUC|RAZON_SOCIAL|ESTADO_CONTRIBUYENTE|CONDICION_DOMICILIO|UBIGEO|DIRECCION|"]
    for ruc, r in sorted(REGISTRY["rucs"].items()):
        lines.append(f"{ruc}|{r['razon_social']}|{RUC_STATES[r['estado']]}|{ADDRESS_STATES[r['condicion']]}|{r['ubigeo']}|{r['direccion']}|")
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("padron_reducido_ruc.txt", "\n".join(lines) + "\n")
    return 200, "application/zip", buffer.getvalue()


# ---------------------------------------------------------------- HTTP

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def log_message(self, format, *args):
        print("%s %s" % (self.tunnel_host or "-", format % args), flush=True)

    def answer(self, status, content_type, body):
        body = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        self.tunnel_host = self.path.split(":")[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(OUT, "server.crt"), os.path.join(OUT, "server.key"))
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        url = urllib.parse.urlsplit(self.path)
        host = self.tunnel_host or url.hostname or "127.0.0.1"
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        query = urllib.parse.parse_qs(url.query)
        try:
            if url.path.endswith("/billService"):
                envelope = ET.fromstring(body)
                operation = local(next(iter(child(envelope, "Body"))).tag)
                try:
                    self.answer(200, "text/xml;charset=UTF-8", soap(bill_service(envelope), operation))
                except Fault as fault:
                    self.answer(500, "text/xml;charset=UTF-8", soap_fault(fault))
            elif host == "api-seguridad.sunat.gob.pe":
                self.answer(*oauth_token(url.path, body))
            elif host == "api.sunat.gob.pe" and url.path.endswith("/validarcomprobante"):
                self.answer(*validar_comprobante(self.headers, body))
            elif host == "dniruc.apisperu.com" and url.path.startswith("/api/v1/dni/"):
                self.answer(*dni(url.path, query))
            elif host == "www.sbs.gob.pe" and self.tunnel_host:
                self.answer(*sbs_page(query))
            elif host == "www2.sunat.gob.pe" and url.path.endswith(".zip"):
                self.answer(*padron())
            else:
                self.answer(404, "text/plain", f"{host}{url.path}: no existe")
        except Exception as error:
            self.answer(400, "text/plain", f"{type(error).__name__}: {error}")


# ---------------------------------------------------------------- SMTP

class Smtp(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 stand-in ESMTP")
        sender, recipients = "", []
        while True:
            line = self.rfile.readline().decode("utf-8", "replace").rstrip("\r\n")
            if not line:
                return
            verb = line[:4].upper()
            if verb == "EHLO":
                self.reply("250-stand-in")
                self.reply("250 8BITMIME")
            elif verb in ("HELO", "RSET", "NOOP"):
                self.reply("250 OK")
            elif verb == "MAIL":
                sender, recipients = line.split(":", 1)[1].strip(), []
                self.reply("250 OK")
            elif verb == "RCPT":
                recipients.append(line.split(":", 1)[1].strip())
                self.reply("250 OK")
            elif verb == "DATA":
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                data = []
                for raw in iter(self.rfile.readline, b""):
                    if raw in (b".\r\n", b".\n"):
                        break
                    data.append(raw[1:] if raw.startswith(b"..") else raw)
                name = f"{datetime.datetime.now():%Y%m%d-%H%M%S}-{secrets.token_hex(4)}.eml"
                os.makedirs(os.path.join(OUT, "mail"), exist_ok=True)
                with open(os.path.join(OUT, "mail", name), "wb") as f:
                    f.write(f"X-Stand-In-From: {sender}\r\nX-Stand-In-To: {', '.join(recipients)}\r\n".encode())
                    f.write(b"".join(data))
                self.reply("250 OK stored " + name)
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


class SmtpServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    ThreadingHTTPServer.allow_reuse_address = True
    ThreadingHTTPServer.daemon_threads = True
    smtp = SmtpServer(("127.0.0.1", 2525), Smtp)
    threading.Thread(target=smtp.serve_forever, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", 8881), Handler).serve_forever()
