/*
 * Runs one named entry point of the use-case libraries from the command line and prints its
 * result. Commands is a sorted table from command name to a usage text and a lambda over the
 * remaining arguments. Main looks up args[0], passes the rest to that lambda, and hands the result
 * to Print, which picks an output form by the result's type. Void, Arg and Save adapt the calls:
 * void calls become null so nothing prints, optional trailing arguments get defaults, and
 * downloaded bytes go to a file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using domain.files;
using usecase.auditoriat.v1;
using usecase.archivos.v1;
using usecase.conciliacion.v1;
using usecase.efacturacion.v1;
using usecase.efacturacion.v1.Helper;
using usecase.sbs.v1;
using usecase.solver.v1;
using usecase.sunat.services;

namespace jobs
{
    /// <summary>
    /// The example host: `jobs.exe COMMAND [ARGS]` calls the entry point that COMMAND names with
    /// the arguments given and prints what it returns. Without a command it lists the commands.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Run receives the arguments after the command name, so a[0] is the first of them.
        /// Required arguments are indexed directly, so too few throw IndexOutOfRangeException
        /// before the entry point runs; only optional ones go through Arg.
        /// </summary>
        private class Command
        {
            public string Usage;
            public Func<string[], object> Run;
        }

        /// <summary>
        /// Keys come out sorted, so the usage listing is alphabetical. The index initializer
        /// overwrites, so a repeated key silently replaces the earlier entry. In the lambdas,
        /// int.Parse throws FormatException on non-numeric IDs, .Result blocks until the task ends,
        /// and Path.GetFullPath resolves a relative XML path against the current folder.
        /// </summary>
        private static readonly SortedDictionary<string, Command> Commands = new SortedDictionary<string, Command>()
        {
            ["archivo-subir"] = new Command { Usage = "PATH", Run = a => ServiceFiles.Upload(a[0], "Subido por jobs", "jobs", false).token },

            ["auditoria-validar-documento"] = new Command { Usage = "EMPRESA DOCUMENTO LIBRO [DETALLE]", Run = a => Void(() => ValidaComprobante.ValidarPeriodoPorId(a[0], a[1], a[2], Arg(a, 3))) },
            ["auditoria-validar-periodo"] = new Command { Usage = "EMPRESA LIBRO ANIO MESINI MESFIN [CHECKLIST]", Run = a => Void(() => ValidaComprobante.ValidarPeriodo(a[0], a[1], a[2], a[3], a[4], Arg(a, 5))) },
            ["auditoria-validar-comprobante"] = new Command { Usage = "DOCUMENTO EMPRESA TIPO_DOCUMENTO RUC RUC_CLIENTE TIPO SERIE NUMERO FECHA MONTO TOKEN [DETALLE CONTRIBUYENTE CONDICION]", Run = a => Void(() => ValidaComprobante.ValidarComprobante(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], Arg(a, 11), Arg(a, 12), Arg(a, 13), true)) },
            ["auditoria-conceptos"] = new Command { Usage = "EMPRESA LIBRO ANIO MESINI MESFIN [CHECKLIST]", Run = a => Void(() => ValidaComprobante.GenerarConceptosComprobantes(a[0], a[1], a[2], a[3], a[4], Arg(a, 5))) },
            ["auditoria-ple"] = new Command { Usage = "EMPRESA LIBRO ANIO DESDE HASTA [CHECKLIST]", Run = a => Void(() => ValidaComprobante.ValidarPLE(a[0], a[1], a[2], a[3], a[4], Arg(a, 5))) },
            ["auditoria-job"] = new Command { Usage = "[LIBRO]", Run = a => ValidaComprobante.Jobs.JobValidarPendientesTotal(Arg(a, 0, "048")) },

            ["conciliacion"] = new Command { Usage = "EMPRESA ANIO MES BANCO CUENTA ARCHIVO", Run = a => ProcesarConciliacion.ProcesarFormatoConciliacion(a[0], int.Parse(a[1]), int.Parse(a[2]), a[3], a[4], a[5]) },

            ["sunat-enviar"] = new Command { Usage = "USUARIO CLAVE URL XML", Run = a => SunatFacade.SendBill(a[0], a[1], a[2], Path.GetFullPath(a[3])) },
            ["sunat-resumen"] = new Command { Usage = "USUARIO CLAVE URL XML", Run = a => SunatFacade.SendSummary(a[0], a[1], a[2], Path.GetFullPath(a[3])) },
            ["sunat-estado"] = new Command { Usage = "USUARIO CLAVE URL XML TICKET", Run = a => SunatFacade.GetStatus(a[0], a[1], a[2], Path.GetFullPath(a[3]), a[4]) },
            ["sunat-consultar"] = new Command { Usage = "USUARIO CLAVE URL RUC TIPO SERIE NUMERO FECHA IMPORTE", Run = a => new BillService(a[0], a[1], a[2]).GetStatusCdr(a[3], a[4], a[5], a[6], a[7], a[8]) },
            ["sunat-verificar"] = new Command { Usage = "USUARIO CLAVE URL ARCHIVO", Run = a => new BillService(a[0], a[1], a[2]).GetStatusCdrFile(Path.GetFileName(a[3]), Convert.ToBase64String(File.ReadAllBytes(a[3]))) },

            ["balance-lectura"] = new Command { Usage = "ID", Run = a => Void(() => usecase.balance.v1.ProcesarInformacion.ProcesarInformacionPorId(a[0])) },
            ["balance-job"] = new Command { Usage = "", Run = a => usecase.balance.v1.ProcesarInformacion.Jobs.JobValidarPendientes() },

            ["archivos-proceso"] = new Command { Usage = "EMPRESA TIPO PROCESO", Run = a => Void(() => DocumentAccount.ProcesarDocumento(a[0], a[1], a[2])) },
            ["archivos-job"] = new Command { Usage = "", Run = a => DocumentAccount.ProcesarPendientes() },

            ["sbs-tipo-cambio"] = new Command { Usage = "DESDE [HASTA]", Run = a => new UI.SBS().TipoCambio(a[0], Arg(a, 1)).Result },
            ["sbs-job"] = new Command { Usage = "", Run = a => UI.Jobs.JobObtenerTipoCambioSbs().Result },

            ["fte-job"] = new Command { Usage = "", Run = a => Invoice.Jobs.ProcesarComprobantesPendientes() },
            ["fte-resumen-job"] = new Command { Usage = "", Run = a => Invoice.Jobs.ProcesarComprobantesResumen() },
            ["fte-xml"] = new Command { Usage = "ID EMISOR", Run = a => new Invoice(int.Parse(a[0]), int.Parse(a[1])).GenerarXML() },
            ["fte-cdr"] = new Command { Usage = "ID EMISOR", Run = a => new Invoice(int.Parse(a[0]), int.Parse(a[1])).GenerarCDR() },
            ["fte-pdf"] = new Command { Usage = "ID EMISOR", Run = a => new Invoice(int.Parse(a[0]), int.Parse(a[1])).GenerarPDF() },
            ["fte-correo"] = new Command { Usage = "ID EMISOR", Run = a => new Invoice(int.Parse(a[0]), int.Parse(a[1])).EnviarEmail() },
            ["fte-qr"] = new Command { Usage = "ID EMISOR", Run = a => new Invoice(int.Parse(a[0]), int.Parse(a[1])).GenerarQR() },
            ["fte-qr-local"] = new Command { Usage = "EMPRESA VENTA", Run = a => new Invoice(0, 0).GenerarQRLocal(a[0], a[1]) },
            ["baja-boletas-job"] = new Command { Usage = "", Run = a => SummaryDocument.Jobs.ProcesarComprobantesPendientes() },
            ["baja-facturas-job"] = new Command { Usage = "", Run = a => VoidedDocuments.Jobs.ProcesarComprobantesPendientes() },
            ["padron-descargar"] = new Command { Usage = "URL (saves the download in the current folder)", Run = a => Save(PadronRucs.DescargarPadron(a[0]).ToArray(), Path.GetFileName(new Uri(a[0]).AbsolutePath)) },
            ["padron-cargar"] = new Command { Usage = "FILE [LIMIT]", Run = a => Void(() => PadronRucs.ProcesarPadron(a[0], int.Parse(Arg(a, 1, "50000")))) },
            ["xml-validar"] = new Command { Usage = "XSD XML [NAMESPACE]", Run = a => new XmlValidate(a[0], a[1], Arg(a, 2)).Errores },
            ["xml-firmar"] = new Command { Usage = "PFX CLAVE XML", Run = a => new XmlCertificate(File.ReadAllBytes(a[0]), a[1]).SignXml(a[2]) },

            ["solver-centro-costo"] = new Command { Usage = "EMPRESA ANIO PRODUCTO UNIDAD CLIENTE VENDEDOR MONEDA MES MES_FIN ESTABLECIMIENTO MODULO CAJA", Run = a => ProcesarQuerys.ProcesarCentroCostoDetallado(a[0], int.Parse(a[1]), a[2], a[3], a[4], a[5], a[6], int.Parse(a[7]), int.Parse(a[8]), a[9], a[10], a[11]) },
            ["solver-sincronizar"] = new Command { Usage = "", Run = a => usecase.solver.v1.ProcesarInformacion.ProcesarSincronizacionSolver() },
        };

        /// <summary>
        /// Exit code 0 means a run or a bare listing, and 2 means an unknown command. An exception
        /// from a command is not caught here and ends the process.
        /// </summary>
        public static int Main(string[] args)
        {
            Command command;
            // An empty call and an unknown name both print the listing; only the return value
            // tells them apart.
            if (args.Length == 0 || !Commands.TryGetValue(args[0], out command))
            {
                Console.WriteLine("usage: jobs.exe COMMAND [ARGS]");
                foreach (var item in Commands) Console.WriteLine($"  {item.Key} {item.Value.Usage}");
                return args.Length == 0 ? 0 : 2;
            }
            // `jobs.exe fte-xml 15 3` passes ["15", "3"], which fte-xml parses as ID 15 and issuer
            // 3.
            Print(command.Run(args.Skip(1).ToArray()));
            return 0;
        }

        /// <summary>
        /// Wraps a call that returns nothing so it fits Func&lt;string[], object&gt;; the null it
        /// returns makes Print write nothing.
        /// </summary>
        private static object Void(Action action)
        {
            action();
            return null;
        }

        /// <summary>
        /// A missing position yields the default: auditoria-job with no arguments gets "048", and
        /// padron-cargar with no limit parses "50000".
        /// </summary>
        private static string Arg(string[] args, int index, string missing = "")
        {
            return args.Length > index ? args[index] : missing;
        }

        /// <summary>
        /// The name is relative to the current working directory and an existing file is
        /// overwritten; the result names the full path and the byte count, for example "(2048
        /// bytes)".
        /// </summary>
        private static string Save(byte[] content, string name)
        {
            File.WriteAllBytes(name, content);
            return $"{Path.GetFullPath(name)} ({content.Length} bytes)";
        }

        /// <summary>
        /// Specific result types are matched before the last branch, because that branch serializes
        /// anything else as indented JSON.
        /// </summary>
        private static void Print(object result)
        {
            if (result == null) return;
            if (result is ResultSendBill bill)
            {
                Console.WriteLine($"Estado: {bill.Estado}\nResponseText: {bill.ResponseText}\nPathXML: {bill.PathXML}\nTicket: {bill.Ticket}\nStatusCode: {bill.StatusCode}\nStatusMessage: {bill.StatusMessage}");
            }
            else if (result is ResultadoEN rates) Console.WriteLine(rates.AsJson());
            else if (result is ResultQR qr) Console.WriteLine(qr.base64);
            else if (result is XmlDocument xml) Console.WriteLine(xml.OuterXml);
            else if (result is string || result.GetType().IsPrimitive) Console.WriteLine(result);
            else Console.WriteLine(JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
