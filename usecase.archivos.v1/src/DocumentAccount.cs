/*
 * Runs queued upload processes. Each process row is marked as started, its listed archives are
 * downloaded and unpacked into temporary folders, and the flat file list goes to a handler chosen
 * by C_TIPO. VENT and COMP pair each electronic-invoice XML with its PDF and CDR and register them
 * in bulk. PLE registers book text files with their .xple and PDF annexes, and OTRO registers
 * every file under one document. Each handler returns c_empresa, archivos and errores; the last
 * two are stored as JSON when the row is closed, or the stack trace if anything throws.
 * ProcesarPendientes feeds pending rows to ProcesarDocumento.
 */
using data.sql.v1;
using data.sql.v1.Core;
using data.sql.v1.DB;
using domain.files;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;

namespace usecase.archivos.v1
{
    /// <summary>
    /// Every member is static and no state is kept between calls. Each processing method builds its
    /// own DataSQL from a server config with an empty name, so calls share only the database and
    /// the file system.
    /// </summary>
    public class DocumentAccount
    {

        /// <summary>
        /// Processes the process rows that match the three keys. Each row is marked with IND_ESTADO
        /// "#" and FEC_INICIO before any work starts. It is then closed either with "*" plus the
        /// handler's errors and file details, or with "E" plus the exception's stack trace. When
        /// the query returns no rows, the method does nothing and reports nothing to its caller.
        /// </summary>
        public static void ProcesarDocumento(string C_EMPRESA, string C_TIPO, string C_PROCESO)
        {
            var sql = new data.sql.v1.Core.DataSQL(new data.sql.v1.Core.DataConfig.Server(""));

            DBRequest dbrequest = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>()
                {
                    new DBRequest.ItemDBRequest()
                    {
                        // The script name travels as the first item and the remaining items are
                        // its parameters. The returned row must carry every column read later
                        // (C_ARCHIVO_PROCESO, NO_EXTRACT_ZIP, PERIODO, NRO_DOCUMENTO and the
                        // rest), because each is read through the dictionary indexer and a missing
                        // key throws.
                        name="script",
                        value="gbl_archivos_obtener_proceso_por_id"
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name="C_EMPRESA",
                        value=C_EMPRESA
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name="C_TIPO",
                        value=C_TIPO
                    },
                    new DBRequest.ItemDBRequest()
                    {
                        name="C_PROCESO",
                        value=C_PROCESO
                    }
                }
            };
            var response = sql.RunQuery(dbrequest, sql.ConfigServer._transactRules, sql.ConfigServer._transactField, 1, false, null);
            // A zero row count skips the loop entirely, so nothing is written back for these keys.
            if (response.result.rowsCount != 0)
            {
                // Rows are processed one after another, and a failure inside the try below is
                // caught per row without stopping the next. An exception thrown by the opening
                // status update sits outside that try and would leave the method.
                foreach (Dictionary<string, object> data in response.result.rows)
                {
                    // Collects every temporary folder touched for this row, so they can be removed
                    // once the row has been closed successfully.
                    var path_temp = new List<string>();
                    // Marks the row as started before any download, so the "#" state and
                    // FEC_INICIO are already stored while the work runs. The condition string and
                    // the key items both use C_EMPRESA, C_TIPO and C_PROCESO from the fetched row.
                    sql.UpdateData(new DBRequest()
                    {
                        type = (int)DBRequest.BehaviorDataMode.Update,
                        table = "DOCUMENTO_PROCESO",
                        condition = String.Format("C_EMPRESA='{0}' and C_TIPO='{1}' and C_PROCESO='{2}'", data["C_EMPRESA"], data["C_TIPO"], data["C_PROCESO"]),
                        items = new List<DBRequest.ItemDBRequest>()
                    {
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_EMPRESA",
                            value=data["C_EMPRESA"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_TIPO",
                            value=data["C_TIPO"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_PROCESO",
                            value=data["C_PROCESO"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="FEC_INICIO",
                            value=DateTime.Now
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="IND_ESTADO",
                            value="#"
                        }
                        
                    }
                    }, false);

                    try
                    {
                        // Stays empty unless C_TIPO is VENT, COMP, PLE or OTRO. For any other
                        // type, the reads of "errores" and "archivos" in the closing update raise
                        // KeyNotFoundException, and the row ends in the catch branch with state
                        // "E".
                        var data_errors = new Dictionary<string, object>();
                        char[] delimiterChars = {',', ';', '|', ':' };
                        // C_ARCHIVO_PROCESO may list several archive ids separated by comma,
                        // semicolon, pipe or colon. For example, "A1;;B2|C3" splits into "A1", "",
                        // "B2" and "C3"; the empty piece is skipped below, giving three downloads.
                        var archivos_zip = data["C_ARCHIVO_PROCESO"].ToString().Split(delimiterChars);
                        var archivos_full = new List<string>();
                        var extract_zip = true;
                        // Only the exact value "*" turns extraction off. In that case ZIP files
                        // reach the handler as ordinary files instead of being unpacked.
                        if (data["NO_EXTRACT_ZIP"].ToString() == "*") extract_zip = false;

                        foreach (var archivo in archivos_zip)
                        {
                            if(archivo.Length!=0)
                            {
                                // Each archive is fetched and saved to a temporary path. Its whole
                                // folder is then walked by get_files, which also unpacks nested
                                // ZIPs and deletes each ZIP it unpacks.
                                var archivo_multimedia = ServiceFiles.Download(archivo, "SRVSQL_FILE", "W_ARCHIVO");
                                var zip_path = archivo_multimedia.SaveTemporal();
                                var archivos = get_files(Path.GetDirectoryName(zip_path), extract_zip, true);
                                // Both the download folder and the folder of every returned file
                                // are recorded. Folders extracted by get_files live under the
                                // application's Temporal directory, not beside the download, so
                                // they need their own entries.
                                path_temp.Add(Path.GetDirectoryName(zip_path));
                                path_temp.AddRange(archivos.Select(Path.GetDirectoryName));
                                // Files from all archives are merged into one list, so the handler
                                // sees every file of the row at once, whichever archive it came
                                // from.
                                archivos_full = archivos_full.Concat(archivos).ToList();
                            }
                        }
                        // VENT and COMP share one handler. They differ in the party node passed to
                        // the XML reader and in the mode letter, which decides whose RUC must
                        // equal the client's. Both pass ruc_supplier as the extra PDF name filter,
                        // but only mode "C" uses it.
                        if(data["C_TIPO"].ToString()=="VENT") data_errors = ProcesarComprobanteElectronico(archivos_full, data, "cac:AccountingCustomerParty", "ruc_supplier", "V");
                        if (data["C_TIPO"].ToString() == "COMP") data_errors = ProcesarComprobanteElectronico(archivos_full, data, "cac:AccountingSupplierParty", "ruc_supplier", "C");
                        if (data["C_TIPO"].ToString() == "PLE") data_errors =ProcesarPLE(archivos_full, data);
                        if (data["C_TIPO"].ToString() == "OTRO") data_errors = ProcesarOtrosDocumentos(archivos_full, data);
                        // After the handler runs, VENT, COMP and PLE rows run the code
                        // reassignment script; OTRO rows skip it.
                        if ( 
                            (data["C_TIPO"].ToString() == "VENT") || 
                            (data["C_TIPO"].ToString() == "COMP") ||
                            (data["C_TIPO"].ToString() == "PLE") 
                            )
                        {
                            var request_reasignar = new DBRequest()
                            {
                                type = (int)DBRequest.BehaviorDataMode.DirectCMD,
                                items = new List<DBRequest.ItemDBRequest>()
                            {
                                new DBRequest.ItemDBRequest()
                                {
                                    name="script",
                                    value="q_archivos_reasignar_codigos_nuevos_archivos"
                                }
                            }
                            };
                            sql.RunQuery(request_reasignar, sql.ConfigServer._transactRules, sql.ConfigServer._transactField, 2, false, null);
                        }
                        if (data["C_TIPO"].ToString() == "VENT"
                            || data["C_TIPO"].ToString() == "COMP")
                        {
                            // VENT and COMP rows also run the duplicate check for the row's
                            // company and period, strictly after the reassignment script.
                            var request_duplicados = new DBRequest()
                            {
                                type = (int)DBRequest.BehaviorDataMode.DirectCMD,
                                items = new List<DBRequest.ItemDBRequest>()
                            {
                                new DBRequest.ItemDBRequest()
                                {
                                    name="script",
                                    value="q_archivos_validar_duplicados_vetcomp"
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="empresa",
                                    value=data["C_EMPRESA"]
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="periodo",
                                    value=data["PERIODO"]
                                }
                            }
                            };
                            sql.RunQuery(request_duplicados, sql.ConfigServer._transactRules, sql.ConfigServer._transactField, 2, false, null);

                        }



                        // Closes the row with state "*" and FEC_PROCESO, storing the handler's
                        // "errores" and "archivos" dictionaries as JSON. Json.NET leaves out
                        // DocumentWork members marked [IgnoreDataMember], so full paths and parsed
                        // XML data do not reach DETALLE_PROCESO.
                        sql.UpdateData(new DBRequest()
                        {
                            type = (int)DBRequest.BehaviorDataMode.Update,
                            table = "DOCUMENTO_PROCESO",
                            condition = String.Format("C_EMPRESA='{0}' and C_TIPO='{1}' and C_PROCESO='{2}'", data["C_EMPRESA"], data["C_TIPO"], data["C_PROCESO"]),
                            items = new List<DBRequest.ItemDBRequest>()
                    {
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_EMPRESA",
                            value=data["C_EMPRESA"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_TIPO",
                            value=data["C_TIPO"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_PROCESO",
                            value=data["C_PROCESO"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="FEC_PROCESO",
                            value=DateTime.Now
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="IND_ESTADO",
                            value="*"
                        },
                         new DBRequest.ItemDBRequest()
                        {
                            name="ERRORES_PROCESO",
                            value=JsonConvert.SerializeObject(data_errors["errores"])
                        },
                          new DBRequest.ItemDBRequest()
                        {
                            name="DETALLE_PROCESO",
                            value=JsonConvert.SerializeObject(data_errors["archivos"])
                        }
                    }
                        }, false);

                        // Temporary folders are removed only on this successful path. A folder
                        // that a handler already deleted is skipped by the Exists check.
                        foreach (var dir in path_temp) if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    }
                    catch(Exception ex)
                    {
                        // Any exception raised inside the try closes the row with state "E",
                        // FEC_PROCESO and the stack trace in ERRORES_PROCESO. The exception
                        // message itself is not stored in this update.
                        sql.UpdateData(new DBRequest()
                        {
                            type = (int)DBRequest.BehaviorDataMode.Update,
                            table = "DOCUMENTO_PROCESO",
                            condition = String.Format("C_EMPRESA='{0}' and C_TIPO='{1}' and C_PROCESO='{2}'", data["C_EMPRESA"], data["C_TIPO"], data["C_PROCESO"]),
                            items = new List<DBRequest.ItemDBRequest>()
                            {
                                new DBRequest.ItemDBRequest()
                                {
                                    name="C_EMPRESA",
                                    value=data["C_EMPRESA"]
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="C_TIPO",
                                    value=data["C_TIPO"]
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="C_PROCESO",
                                    value=data["C_PROCESO"]
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="FEC_PROCESO",
                                    value=DateTime.Now
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="IND_ESTADO",
                                    value="E"
                                },
                                new DBRequest.ItemDBRequest()
                                {
                                    name="ERRORES_PROCESO",
                                    value=ex.StackTrace
                                }
                            }
                        }, false);
                    }

                }
            }

        }
        /// <summary>
        /// Fetches the pending process rows and runs ProcesarDocumento for each in turn. Each call
        /// re-reads its row by the three keys, so the only columns used from the pending result
        /// here are those keys.
        /// </summary>
        public static int ProcesarPendientes()
        {
            var sql = new data.sql.v1.Core.DataSQL(new data.sql.v1.Core.DataConfig.Server(""));

            DBRequest dbrequest = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>() {
                    new DBRequest.ItemDBRequest()
                    {
                        name="script",
                        value="gbl_archivos_obtener_proceso_pendientes"
                    }
                }
            };
            var response = sql.RunQuery(dbrequest, sql.ConfigServer._transactRules, sql.ConfigServer._transactField, 1, false, null);
            if (response.result.rowsCount != 0)
            {
                // Rows run sequentially on the calling thread, so a slow download or large archive
                // delays every row after it.
                foreach (Dictionary<string, object> data in response.result.rows)
                {
                    //Procesando =------------------------------
                    ProcesarDocumento(data["C_EMPRESA"].ToString(), data["C_TIPO"].ToString(), data["C_PROCESO"].ToString());

                }
            }

            // The count comes from the pending query, not from the outcomes. A caller sees a
            // non-zero result even when every row ended with state "E".
            return response.result.rowsCount;
        }

        /// <summary>
        /// Matches each electronic-invoice XML with its PDF and CDR and registers them in bulk.
        /// Files are sorted into three DocumentWork lists. Each valid XML is checked against the
        /// client in data and becomes a DocumentFTE plus one staging row, taking at most one PDF
        /// and one CDR. A claimed PDF or CDR is marked Procesado, so no later XML can take it. The
        /// bytes go through MasiveFiles and the rows through DOCUMENTO_PROCESO_MASIVO and
        /// gbl_registrar_documentos_masivos. Batch errors collect in data_errores, while per-file
        /// errors stay on the DocumentWork objects.
        /// </summary>
        public static Dictionary<string, object> ProcesarComprobanteElectronico(List<String> archivos, Dictionary<string, object> data, string masterNode, string othersearch, string mode)
        {
            var item = 0;
            // Sentinel meaning the company has not been looked up yet. The caller gets it back as
            // c_empresa when no XML reaches the lookup.
            var empresa_temp = "XXXXXXXXXX";
            var sql = new data.sql.v1.Core.DataSQL(new data.sql.v1.Core.DataConfig.Server(""));
            var lista_fte = new List<DocumentFTE>();
            var data_retorno = new Dictionary<string, object>();
            var data_archivos = new Dictionary<string, object>();
            var data_errores = new Dictionary<string, object>();
            var archivos_id = new List<String>();
            List<DocumentWork> lista_xml = new List<DocumentWork>();
            List<DocumentWork> lista_cdr = new List<DocumentWork>();
            List<DocumentWork> lista_pdf = new List<DocumentWork>();

            // Takes any path whose upper-cased text contains ".XML", sorted descending by full
            // path. The switch below keeps only true .xml extensions, so a name like "a.xml.bak"
            // is dropped without any report.
            List<string> lista_temp_xml = archivos.Where(x => x.ToUpper().Contains(".XML")).OrderByDescending(x => x).ToList();


            foreach (var file in lista_temp_xml)
            {
                string ext_value = Path.GetExtension(file).ToUpper();
                switch (ext_value)
                {
                    case ".XML":
                        // Files whose name contains "_VISOR." are skipped entirely: they join no
                        // list and appear nowhere in the returned details.
                        if(!file.ToUpper().Contains("_VISOR."))
                        {
                            var file_work = new DocumentWork()
                            {
                                NombreArchivo = file,
                                NombreArchivoCorto = Path.GetFileName(file),
                                Procesado = false,
                                Errores = "",
                                DataXML = new Dictionary<string, object>()
                            };
                            // A read failure marks the file as done and stores the exception text.
                            // Because DataXML then stays empty, the branch below overwrites that
                            // text with the "[Rev.XML]" message.
                            try
                            {
                                file_work.DataXML = global.helper.XML.Helper.Abrir_xml_fte(file, masterNode);
                            }
                            catch(Exception ex)
                            {
                                file_work.Procesado = true;
                                file_work.Errores = ex.Message;
                            }
                            
                            // An XML counts as a CDR when its parsed data is non-empty and
                            // cdr_respuesta is non-blank. Everything else, damaged files included,
                            // goes to lista_xml.
                            if (file_work.DataXML.Count != 0 && file_work.DataXML["cdr_respuesta"].ToString().Length!=0)
                            {
                                lista_cdr.Add(file_work);
                            }
                            else
                            {
                                if (file_work.DataXML.Count == 0)
                                {
                                    file_work.Procesado = true;
                                    file_work.Errores = "[Rev.XML] - El xml no tiene datos o se encuentra dañado.";

                                }
                                else
                                {
                                    // Only the first readable non-CDR XML, in descending path
                                    // order, triggers the EMPRESA lookup. After that, empresa_temp
                                    // holds that file's c_empresa, and later files skip the query.
                                    if (empresa_temp == "XXXXXXXXXX")
                                    {
                                        // Single quotes in both RUCs are doubled before they go
                                        // into the IN list. The query returns the EMPRESA rows
                                        // whose NRO_DOCUMENTO equals either the supplier RUC or
                                        // the customer RUC.
                                        var value_response = sql.RunQuery(String.Format("select*from EMPRESA where NRO_DOCUMENTO IN('{0}','{1}')",
                                            file_work.DataXML["ruc_supplier"].ToString().Replace("'", "''"),
                                            file_work.DataXML["ruc_customer"].ToString().Replace("'", "''")), null, CommandType.Text, false, false, null);
                                        if (value_response.Errors.Count == 0)
                                        {
                                            if (value_response.result.rowsCount != 0)
                                            {
                                                // The first row, in result order, that matches
                                                // either RUC wins. When both parties are registered
                                                // companies, the row order decides which C_EMPRESA
                                                // is written into DataXML.
                                                foreach (Dictionary<string, object> data_empresa in value_response.result.rows)
                                                {
                                                    if (data_empresa["NRO_DOCUMENTO"].ToString() == file_work.DataXML["ruc_supplier"].ToString())
                                                    {
                                                        file_work.DataXML["c_empresa"] = data_empresa["C_EMPRESA"].ToString();
                                                        break;
                                                    }
                                                    else if (data_empresa["NRO_DOCUMENTO"].ToString() == file_work.DataXML["ruc_customer"].ToString())
                                                    {
                                                        file_work.DataXML["c_empresa"] = data_empresa["C_EMPRESA"].ToString();
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        empresa_temp = file_work.DataXML["c_empresa"].ToString();
                                        
                                    }
                                }
                                // Both good files and damaged ones (Procesado already true) join
                                // lista_xml. Damaged files therefore reach the returned details
                                // with their error text but are skipped by the registration loop.
                                lista_xml.Add(file_work);
                            }
                        }
                       
                        break;
                }       
            }

            //Procesando PDF ----------------------------
            var lista_temp_pdf = archivos.Where(x => x.ToUpper().Contains(".PDF")).OrderByDescending(x => x).ToList();

            // PDFs are gathered the same way as XMLs: a ".PDF" substring picks candidates and the
            // extension check keeps real .pdf files. None of them is opened at this stage.
            foreach (var file in lista_temp_pdf)
            {
                string ext_value = Path.GetExtension(file).ToUpper();
                switch (ext_value)
                {
                    case ".PDF":
                        lista_pdf.Add(new DocumentWork()
                        {
                            NombreArchivo = file,
                            NombreArchivoCorto = Path.GetFileName(file),
                            Procesado = false,
                            Errores = ""
                        });
                        break;
                }
            }
            //----------------------------------------------------
            var accionDocumento = new Dictionary<string, string>()
            {
                {"01","FACTURA ELECTRÓNICA;FACTURA ELECTRONICA" },
                {"03","BOLETA ELECTRÓNICA;FACTURA ELECTRONICA;BOLETA DE VENTA ELECTRONICA" },
                {"07","NOTA DE CREDITO ELECTRÓNICA;NOTA DE CREDITO ELECTRONICA" },
                {"08","NOTA DE DEBITO ELECTRÓNICA;NOTA DE DEBITO ELECTRONICA" },
                {"04","LIQUIDACIÓN DE COMPRA;LIQUIDACIÓN DE COMPRA"}
            };

            // Holds one dictionary per accepted XML, using the column layout of
            // DOCUMENTO_PROCESO_MASIVO. Its C_ID equals the token under which the same document's
            // files are saved.
            var lista_docs_request = new List<Dictionary<string, object>>();

            // Files already marked Procesado are skipped. An exception for one XML is caught at
            // the end of this body, leaving that XML unprocessed with its message, and the loop
            // continues with the others.
            foreach (var data_xml in lista_xml)
            {
                if(!data_xml.Procesado)
                {
                    try
                    {
                        var fte = new DocumentFTE();
                        var data_file_xml = data_xml.DataXML;
                        if (data_file_xml.Count == 0)
                        {
                            throw new Exception("[Datos] - El xml no tiene datos o se encuentra dañado.");
                        }

                        if (data_file_xml.ContainsKey("tipo_fact"))
                        {
                            var listValidateTipo = new string[] { "01", "03", "07", "08", "04" };
                            // Validation passes when tipo_fact contains any allowed code as a
                            // substring, not only when it equals one. For example, "01" and "101"
                            // both pass, while "02" fails. Data without a tipo_fact key skips this
                            // check.
                            if (listValidateTipo.Any(data_file_xml["tipo_fact"].ToString().Contains) == false)
                            {
                                throw new Exception("[Validar Tipo Doc] - El xml es un tipo de documento no válido.");
                            }
                        }


                        // The period is the issue date's year and month: a fecha_fact of
                        // 2023-04-15 gives "2023-04". A string date is parsed with the current
                        // culture, and an unparsable value throws and is recorded on this XML.
                        DateTime date_filter = Convert.ToDateTime( data_file_xml["fecha_fact"]);
                        string Periodo = date_filter.ToString("yyyy-MM");
                        //Validaciones comunes
                        if (mode == "V" )
                        {
                            // In sales mode, the issuer must be the client. ruc_supplier has to
                            // equal the process row's NRO_DOCUMENTO exactly, or the XML is
                            // rejected with the client's name in the message.
                            if(data_file_xml["ruc_supplier"].ToString() != data["NRO_DOCUMENTO"].ToString())
                            {
                                throw new Exception(String.Format("El xml de ventas no pertenece al cliente [{0}].",data["RAZON_SOCIAL"]));
                            }
                        }
                        if (mode == "C")
                        {
                            // In purchase mode, the process row's PERIODO replaces the issue-date
                            // period unless tipo_fact contains "04". The client must then match
                            // the customer RUC instead of the supplier RUC.
                            if (data_file_xml["tipo_fact"].ToString().Contains("04") == false) Periodo = data["PERIODO"].ToString();
                            if (data_file_xml["ruc_customer"].ToString() != data["NRO_DOCUMENTO"].ToString())
                            {
                                throw new Exception(String.Format("El xml de compras no pertenece al cliente [{0}].",data["RAZON_SOCIAL"]));
                            }
                        }

                        // Candidates are only the PDFs not yet claimed by an earlier XML in this
                        // loop. Because XMLs run in descending path order, earlier paths get first
                        // pick.
                        var pdfs_list = lista_pdf.Where(x => x.Procesado == false ).ToList();
                        bool procesado_pdf = false;

                        if (pdfs_list.Count!=0)
                        {
                            //FILTRO POR NUMERO DE DOCUMENTO
                            string[] numero_data = data_file_xml["num_fact"].ToString().Split('-');
                            // num_fact is split on '-', so "F001-00012345" gives series "F001" and
                            // number "00012345". This first filter keeps short names whose upper
                            // case contains "00012345.PDF", so "X_F001-00012345.pdf" passes. A
                            // num_fact without '-' makes numero_data[1] throw, and the XML is
                            // recorded as failed.
                            pdfs_list = pdfs_list.Where(x => x.NombreArchivoCorto.ToUpper().Contains(String.Format("{0}.PDF", numero_data[1]))).ToList();
                            if (pdfs_list.Count!=0)
                            {
                                // Each later filter runs only when the previous one left
                                // candidates. The series match here is case-sensitive, unlike the
                                // upper-cased number match above.
                                pdfs_list = pdfs_list.Where(x => x.NombreArchivoCorto.Contains(numero_data[0])).ToList();
                                if(pdfs_list.Count!=0)
                                {
                                    if (mode == "C")
                                    {
                                        // In purchase mode, the name must also contain the value
                                        // found under othersearch in the XML data;
                                        // ProcesarDocumento sets othersearch to ruc_supplier.
                                        pdfs_list = pdfs_list.Where(x => x.NombreArchivoCorto.Contains(data_file_xml[othersearch].ToString())).ToList();
                                    }
                                }
                            }

                            

                            // When the name filters leave exactly one file, the else branch takes
                            // it without opening it. With no match, every unclaimed PDF is
                            // inspected; with several matches, only those candidates are
                            // inspected.
                            if (pdfs_list.Count == 0 || pdfs_list.Count > 1)
                            {
                                if (pdfs_list.Count == 0) pdfs_list = lista_pdf.Where(x => x.Procesado == false ).ToList();
                                foreach (var pdf in pdfs_list)
                                {
                                    // Only page one is read. The reader is closed in finally even
                                    // when extraction throws, and such an exception fails the
                                    // whole XML.
                                    PdfReader reader = new PdfReader(pdf.NombreArchivo);
                                    ITextExtractionStrategy strategy = new SimpleTextExtractionStrategy();
                                    string currentPageContent;
                                    try
                                    {
                                        currentPageContent = PdfTextExtractor.GetTextFromPage(reader, 1, strategy);
                                    }
                                    finally
                                    {
                                        reader.Close();
                                    }
                                    // A PDF is accepted only if its first page contains all of the
                                    // following: the supplier RUC, the number, the series, the
                                    // joined text such as "F001-00012345", and one of the type's
                                    // phrases. The first PDF passing every test is taken and the
                                    // search stops.
                                    if (currentPageContent.Contains(data_file_xml["ruc_supplier"].ToString()))
                                    {
                                        if (currentPageContent.Contains(numero_data[1]))
                                        {
                                            if(currentPageContent.Contains(numero_data[0]))
                                            {
                                                if (currentPageContent.Contains(String.Format("{0}-{1}", numero_data[0], numero_data[1])))
                                                {
                                                    char[] delimiterChars = { ',', ';', '|', ':' };
                                                    // The phrases come from accionDocumento, keyed by
                                                    // tipo_fact, and are split on the same four
                                                    // delimiters as archive ids. A tipo_fact that passed
                                                    // the substring check but is not an exact key, such
                                                    // as "101", throws KeyNotFoundException here and
                                                    // fails the XML.
                                                    var listPalabras = accionDocumento[data_file_xml["tipo_fact"].ToString()].Split(delimiterChars);
                                                    bool vigente = false;
                                                    foreach(var data_doc in listPalabras)
                                                    {
                                                        if (currentPageContent.Contains(data_doc))
                                                        {
                                                            // An empty phrase would match any text, so it is not
                                                            // allowed to mark the PDF as valid.
                                                            if (data_doc.Length != 0)
                                                            {
                                                                vigente = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    if(vigente)
                                                    {
                                                        // The PDF bytes are copied into the DocumentFTE
                                                        // before the file is deleted from disk. Setting
                                                        // Procesado on its DocumentWork keeps later XMLs
                                                        // from considering it.
                                                        fte.PDF = File.ReadAllBytes(pdf.NombreArchivo);
                                                        fte.NombrePDF = Path.GetFileName(pdf.NombreArchivo);
                                                        if (File.Exists(pdf.NombreArchivo)) File.Delete(pdf.NombreArchivo);
                                                        pdf.Procesado = true;
                                                        procesado_pdf = true;
                                                        break;
                                                    }

                                                    
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A single name match is attached directly, without checking its
                                // content.
                                if(pdfs_list.Count==1)
                                {
                                    fte.PDF = File.ReadAllBytes(pdfs_list[0].NombreArchivo);
                                    fte.NombrePDF = Path.GetFileName(pdfs_list[0].NombreArchivo);
                                    if (File.Exists(pdfs_list[0].NombreArchivo)) File.Delete(pdfs_list[0].NombreArchivo);
                                    pdfs_list[0].Procesado = true;
                                    procesado_pdf = true;
                                }
                            }
                        }
                        // A CDR belongs to this XML when it is unclaimed, its cdr_doc equals
                        // num_fact exactly, and its cdr_ruc contains either party's RUC.
                        var cdr_list = lista_cdr.Where(x => x.Procesado == false 
                        && x.DataXML["cdr_doc"].ToString()== data_file_xml["num_fact"].ToString()
                        && (x.DataXML["cdr_ruc"].ToString().Contains(data_file_xml["ruc_supplier"].ToString()) || x.DataXML["cdr_ruc"].ToString().Contains(data_file_xml["ruc_customer"].ToString()))).ToList();
                        bool procesado_cdr = false;
                        // Only one unambiguous CDR is attached. Zero or several matches leave the
                        // document without one, and DOC_CDR stays empty.
                        if (cdr_list.Count==1)
                        {
                            fte.CDR = File.ReadAllBytes(cdr_list[0].NombreArchivo);
                            fte.NombreCDR = Path.GetFileName(cdr_list[0].NombreArchivo);
                            if (File.Exists(cdr_list[0].NombreArchivo)) File.Delete(cdr_list[0].NombreArchivo);
                            cdr_list[0].Procesado = true;
                            procesado_cdr = true;
                        }
                        // The XML itself is read into memory and deleted from disk; from this
                        // point the bytes in fte are the only copy.
                        fte.XML = File.ReadAllBytes(data_xml.NombreArchivo);
                        fte.NombreXML = Path.GetFileName(data_xml.NombreArchivo);
                        if (File.Exists(data_xml.NombreArchivo)) File.Delete(data_xml.NombreArchivo);

                        // Values come from the parsed XML and the process row, and every key read
                        // here must exist in DataXML or the XML fails. DOC_FECHA_EMISION is
                        // formatted dd/MM/yyyy, while PERIODO keeps the yyyy-MM form.
                        lista_docs_request.Add(new Dictionary<string, object>()
                        {
                            {"C_ID", fte.Token},
                            {"C_EMPRESA", data["C_EMPRESA"] },
                            {"C_TIPO_DOCUMENTO", data["C_TIPO_DOCUMENTO"] },
                            {"PERIODO", Periodo },
                            {"C_USUARIO", data["C_USUARIO_REGISTRO"] },
                            {"FEC_ENV", DateTime.Now },
                            {"COMENTARIO", data["COMENTARIO"] },
                            {"IND_ESTADO", "P" },
                            {"DOC_RUC", data_file_xml["ruc_fact"]},
                            {"DOC_RAZON_SOCIAL",data_file_xml["razonsocial_fact"] },
                            {"DOC_TIPO",data_file_xml["tipo_fact"] },
                            {"DOC_NUMERO", data_file_xml["num_fact"]},
                            {"DOC_FECHA_EMISION",Convert.ToDateTime( data_file_xml["fecha_fact"]).ToString("dd/MM/yyyy")},
                            {"DOC_MONEDA",data_file_xml["moneda_fact"] },
                            {"DOC_MONTO",data_file_xml["monto_fact"] },
                            {"DOC_IGV",data_file_xml["igv_fact"] },
                            {"DOC_BASE",data_file_xml["base_fact"] },
                            {"DOC_TIPO_REF",data_file_xml["tipo_fact_ref"] },
                            {"DOC_NUMERO_REF",data_file_xml["num_fact_ref"] },
                            {"DOC_XML","X" },
                            {"DOC_PDF",""},
                            {"DOC_CDR",""},
                            {"RUC_SUPPLIER", data_file_xml["ruc_supplier"] },
                            {"RUC_CUSTOMER",data_file_xml["ruc_customer"] },
                            {"NOMBRE_SUPPLIER", data_file_xml["nombre_supplier"] },
                            {"NOMBRE_CUSTOMER",data_file_xml["nombre_customer"]},
                            {"IND_MODO_REG",data["IND_MODO_REG"] },
                            {"IND_AUDITORIAT", data["IND_AUDITORIAT"] }
                        });

                        // The PDF and CDR flags are patched on the row just added, which is always
                        // the last entry of the list.
                        if(procesado_pdf)
                        {
                            lista_docs_request[lista_docs_request.Count - 1]["DOC_PDF"] = "X";
                        }
                        if (procesado_cdr)
                        {
                            lista_docs_request[lista_docs_request.Count - 1]["DOC_CDR"] = "X";
                        }


                        // Only XMLs that reached this point are queued for upload and marked done.
                        // A rejected XML keeps Procesado false and carries its reason in Errores.
                        lista_fte.Add(fte);
                        data_xml.Procesado = true;


                    }
                    catch (Exception ex)
                    {
                        data_xml.Errores = ex.Message;
                    }
                }

            }
            // The bulk stage runs only if at least one XML was accepted; otherwise the only
            // recorded error is validacion_docs.
            if (lista_fte.Count != 0)
            {
                // Each document's XML, PDF and CDR are added under its DocumentFTE Token, which is
                // the same value written as C_ID in its staging row.
                var massFiles = new MasiveFiles();
                foreach (var archivo in lista_fte)
                {
                    try
                    {
                        if (archivo.XML != null)
                        {
                            massFiles.AddFile(archivo.XML, archivo.NombreXML, archivo.Token);
                        }
                        if (archivo.PDF != null)
                        {
                            massFiles.AddFile(archivo.PDF, archivo.NombrePDF, archivo.Token);
                        }
                        if (archivo.CDR != null)
                        {
                            massFiles.AddFile(archivo.CDR, archivo.NombreCDR, archivo.Token);
                        }
                       
                        archivo.Procesado = true;
                    }
                    catch (Exception ex)
                    {
                        archivo.Errores = ex.Message;
                    }
                }
                
                // The stages run in strict order, each only after the previous one succeeded: save
                // the files, load the staging rows, process the files, then run the registration
                // script. The first failing stage records its own error key.
                if(massFiles.SaveFiles())
                {
                    // Only when SaveFiles succeeds is DOCUMENTO_PROCESO_MASIVO emptied before the
                    // staging load. It is emptied again after the attempt, whatever the later
                    // steps return.
                    sql.RunCommand("TRUNCATE TABLE DOCUMENTO_PROCESO_MASIVO");
                    // MasiveSaveData signals success with the string "OK"; any other return value
                    // counts as failure.
                    if (sql.MasiveSaveData("DOCUMENTO_PROCESO_MASIVO", lista_docs_request) == "OK")
                    {
                        //Procesando master...
                        if (massFiles.ProcessFiles())
                        {
                            var request_registrar = new DBRequest()
                            {
                                type = (int)DBRequest.BehaviorDataMode.DirectCMD,
                                items = new List<DBRequest.ItemDBRequest>()
                            {
                                new DBRequest.ItemDBRequest()
                                {
                                    name="script",
                                    value="gbl_registrar_documentos_masivos"
                                }
                            }
                            };
                            var response = sql.RunQuery(request_registrar, sql.ConfigServer._transactRules, sql.ConfigServer._transactField, 2, false, null);
                            // Script errors are stored under cabecera_archivos plus numbered keys.
                            // For example, two errors give cabecera_archivos_1 and
                            // cabecera_archivos_2.
                            if (response.Errors.Count != 0)
                            {
                                item = 0;
                                data_errores.Add("cabecera_archivos", "Ocurrio un error al procesar los documentos no pudieron transferirse [gbl_registrar_documentos_masivos].");
                                foreach (var err in response.Errors)
                                {
                                    item++;
                                    data_errores.Add("cabecera_archivos_" + item, err);
                                }
                            }

                        }
                        else
                        {
                            // File processing errors follow the same numbering:
                            // carga_masiva_archivos, then carga_masiva_archivos_1, _2 and so on,
                            // one key per entry of _ErrProcessFiles.
                            data_errores.Add("carga_masiva_archivos", "Ocurrio un error al procesar los archivos no pudieron transferirse.");
                            item = 0;
                            foreach (var err in massFiles._ErrProcessFiles)
                            {
                                item++;
                                data_errores.Add($"carga_masiva_archivos_{item}", err);
                            }

                        }
                    }
                    else
                    {
                        data_errores.Add("cabecera_archivos", "Ocurrio un error al procesar la carga masiva de documentos.");
                    }
                    sql.RunCommand("TRUNCATE TABLE DOCUMENTO_PROCESO_MASIVO");
                }
                else
                {
                    data_errores.Add("carga_masiva_archivos", "Ocurrio un error al procesar la carga masiva de archivos.");
                }

                // CleanFiles runs whenever the bulk stage was entered, whether or not any step
                // failed.
                massFiles.CleanFiles();
            }
            else
            {
                data_errores.Add("validacion_docs", "No existen archivos válidos para procesar.");
            }

           
            // Removes the folder that holds each input file. Files sharing a folder delete it
            // once, and later ones find it gone. A failure is reported under
            // eliminar_temp_archivos_n, where n is the file's 1-based position in archivos.
            item = 0;
            foreach (var file in archivos)
            {
                item++;
                try
                {
                    if (Directory.Exists(Path.GetDirectoryName( file))) Directory.Delete(Path.GetDirectoryName(file), true);

                }
                catch (Exception ex)
                {
                    data_errores.Add($"eliminar_temp_archivos_{item}", $"[{file}] - {ex.Message}");
                }
            }


            // Only bare file names go into the returned details, never full paths.
            foreach (string file in archivos)
            {
                archivos_id.Add(Path.GetFileName(file));
            }

            // The three DocumentWork lists are returned as they stand. When ProcesarDocumento
            // serializes them, only each file's short name, Procesado flag and Errores text
            // remain.
            data_archivos.Add("archivos_full",archivos_id);
            data_archivos.Add("archivos_xml", lista_xml);
            data_archivos.Add("archivos_cdr", lista_cdr);
            data_archivos.Add("archivos_pdf", lista_pdf);

            // Uses the same three-key shape as the other handlers; ProcesarDocumento reads errores
            // and archivos from it by key.
            data_retorno = new Dictionary<string, object>()
            {
                {"c_empresa",empresa_temp },
                {"archivos",data_archivos},
                {"errores",data_errores }
            };
            return data_retorno;
        }
        /// <summary>
        /// Registers PLE book text files for the client. Each .txt named with the "LE" prefix must
        /// carry the client's RUC and the row's period. A valid book is uploaded together with its
        /// .xple and PDF annexes that share the same 23-character name prefix. One DOCUMENTO header
        /// and one DOCUMENTO_DETALLE per uploaded file are then written in a single DataHelper run.
        /// Problems are gathered per book and stored in data_errores.
        /// </summary>
        public static Dictionary<string, object> ProcesarPLE(List<String> archivos, Dictionary<string, object> data)
        {
            // Never updated in this method, so c_empresa always comes back as this sentinel.
            var empresa_temp = "XXXXXXXXXX";
            var data_retorno = new Dictionary<string, object>();
            var data_archivos = new Dictionary<string, object>();
            var data_errores = new Dictionary<string, object>();
            var archivos_id = new List<String>();



            // Text files are picked by a ".TXT" substring anywhere in the path and sorted
            // descending; unlike the invoice handler, there is no extension check.
            List<string> lista_temp_txt = archivos.Where(x => x.ToUpper().Contains(".TXT")).OrderByDescending(x => x).ToList();
            int item = 0;
            foreach (string file in lista_temp_txt)
            {
                item++;


                // PERIODO is read as, for example, "2023-04": the first four characters give year
                // 2023, and the text from index 5 gives month 4.
                int year = Convert.ToInt32((data["PERIODO"].ToString()).Substring(0, 4));
                int month = Convert.ToInt32((data["PERIODO"].ToString()).Substring(5));

                // A name shorter than a PLE book's is no book, and is skipped like any other text.
                if (Path.GetFileName(file).Length < 27) continue;
                // Fixed positions in the file name give the prefix (0–1), RUC (2–12), period as
                // yyyyMM (13–18) and book code (21–26); characters 19–20 are not read. For a name
                // starting "LE12345678901202304" + "00" + "140100", these give "LE",
                // "12345678901", "202304" and "140100".
                string prefijo = Path.GetFileName(file).Substring(0, 2);
                string ruc = Path.GetFileName(file).Substring(2, 11);
                string periodo = Path.GetFileName(file).Substring(13, 6);
                string codigo = Path.GetFileName(file).Substring(21, 6);

                bool statusitem = true;
                List<String> datoserrorItem = new List<string>();

                // Names with any other prefix are ignored without an error entry.
                if (prefijo == "LE")
                {

                    // The RUC must equal NRO_DOCUMENTO exactly. A mismatch skips the period check
                    // and registration, leaving one error for this book.
                    if (ruc != data["NRO_DOCUMENTO"].ToString())
                    {
                        statusitem = false;
                        datoserrorItem.Add(String.Format("El documento PLE no pertenece al cliente [{0}].", data["RAZON_SOCIAL"]));
                    }
      
                    if(statusitem)
                    {
                        // Period "202304" matches PERIODO "2023-04" because both parts are
                        // compared as numbers: 2023 with 2023 and 4 with 4.
                        if (Convert.ToInt32(periodo.Substring(0, 4)) == year && Convert.ToInt32(periodo.Substring(4,2))==month)
                        {
                            statusitem = true;
                        }
                        else
                        {
                            statusitem = false;
                            datoserrorItem.Add(String.Format("El xml de ventas no pertenece al periodo [{0}].", data["PERIODO"]));

                        }
                    }

                    //Registrando documentos =========================================================================================
                    if (statusitem)
                    {
                        //Buscando tipo codigo
                        var Code_ple = search_code_ple(codigo);
                        // Links the header insert to its detail rows: each detail resolves its
                        // C_DOCUMENTO through GetParentId with this token.
                        var tokenpadre = Guid.NewGuid().ToString();

                        var lista_docs = new List<Dictionary<string, object>>();

                        // Collects the header and detail inserts so they run together in one
                        // Execute call at the end; nothing is written before then.
                        var dhelper = new DataHelper();


                        if (Code_ple.Count != 0)
                        {

                            // Builds the header for the book; the add_item calls below rely on it
                            // being dBRequests[0] to set the DOC_* flags. C_DOCUMENTO is left
                            // blank, with a GetNextId action (max_length 10, columns C_EMPRESA)
                            // for DataHelper to resolve during Execute.
                            dhelper.dBRequests.Add(new DBRequest()
                            {
                                token = tokenpadre,
                                type = (int)DBRequest.BehaviorDataMode.Insert,
                                table = "DOCUMENTO",
                                items = new List<DBRequest.ItemDBRequest>()
                    {
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_EMPRESA",
                            value=data["C_EMPRESA"]
                        },
                         new DBRequest.ItemDBRequest()
                        {
                            name="C_DOCUMENTO",
                            value="",
                            action = new DBRequest.ItemDBAction()
                            {
                                 name = "GetNextId",
                                 args = new List<DBRequest.ItemDBRequest>()
                                 {
                                     new DBRequest.ItemDBRequest()
                                     {
                                        name="max_length",
                                        value=10
                                     },
                                     new DBRequest.ItemDBRequest()
                                     {
                                        name="columns",
                                        value="C_EMPRESA"
                                     }
                                 }
                            }
                        },
                         new DBRequest.ItemDBRequest()
                        {
                            name="C_TIPO_DOCUMENTO",
                            value=Code_ple["code"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="PERIODO",
                            value=data["PERIODO"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="C_USUARIO",
                            value=data["C_USUARIO_REGISTRO"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="FEC_ENV",
                            value=DateTime.Now
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="COMENTARIO",
                            value=Code_ple["name"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="IND_ESTADO",
                            value="P"
                        },
                         new DBRequest.ItemDBRequest()
                        {
                            name="DOC_RUC",
                            value=data["NRO_DOCUMENTO"]
                        },
                         new DBRequest.ItemDBRequest()
                        {
                            name="DOC_RAZON_SOCIAL",
                            value=data["RAZON_SOCIAL"]
                        },
                         new DBRequest.ItemDBRequest()
                        {
                            name="DOC_NUMERO",
                            value=Path.GetFileName(file)
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="IND_MODO_REG",
                            value=data["IND_MODO_REG"]
                        },
                        new DBRequest.ItemDBRequest()
                        {
                            name="IND_AUDITORIAT",
                            value=data["IND_AUDITORIAT"]
                        }
                    }
                            });

                            // DOC_TXT is flagged before the upload. If the upload fails, no
                            // Execute runs, so the flag is never written.
                            dhelper.dBRequests[0].add_item("DOC_TXT", "X");

                            //Guardando documentos====================================================

                            try
                            {
                                // Each uploaded file's FileResult is kept together with its
                                // document code. The token from that result becomes C_ARCHIVO in
                                // the detail row.
                                var freturn = ServiceFiles.Upload(file, "", "Archivos-Temporal", false, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                                lista_docs.Add(new Dictionary<string, object>()
                                {
                                    {"code",Code_ple["code"].ToString() },
                                    {"result",freturn }
                                });
                            }
                            catch (Exception ex)
                            {
                                datoserrorItem.Add(ex.Message);
                            }


                            // Annex searches run only while no error has been recorded for this
                            // book; the first failure stops all further uploads for it.
                            if (datoserrorItem.Count == 0)
                            {
                                //Buscando archivo .xple dentro de los archivos cargado.
                                var countItem = 0;
                                // Annexes are searched in the whole archivos list again for every
                                // book, including files that an earlier book already uploaded.
                                List<String> xples_list = archivos.Where(x => x.ToUpper().Contains(".XPLE")).OrderByDescending(x => x).ToList();

                                if (xples_list.Count != 0)
                                {
                                    foreach (string xple in xples_list)
                                    {
                                        if (System.IO.Path.GetFileName(xple).Length < 27) continue;
                                        // An annex belongs to the book when the first 23
                                        // characters of both names match: prefix, RUC, period,
                                        // characters 19–20 and the first two digits of the book
                                        // code. Book "…140100" therefore claims annex "…140000",
                                        // whose own code maps to its document type through
                                        // search_code_ple.
                                        string identificador_anexo = System.IO.Path.GetFileName(xple).Substring(0, 23);
                                        string identificador_libro = System.IO.Path.GetFileName(file).Substring(0, 23);

                                        string codigo_anexo = System.IO.Path.GetFileName(xple).Substring(21, 6);
                                        var Code_ple_2 = search_code_ple(codigo_anexo);

                                        if (identificador_anexo == identificador_libro)
                                        {
                                            try
                                            {
                                                var freturn = ServiceFiles.Upload(xple, "", "Archivos-Temporal", false, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                                                lista_docs.Add(new Dictionary<string, object>()
                                                {
                                                    {"code",Code_ple_2["code"].ToString() },
                                                    {"result",freturn }
                                                });
                                                // DOC_XPLE is added to the header only once, however
                                                // many annexes match.
                                                if (countItem == 0)
                                                {
                                                    countItem++;
                                                    dhelper.dBRequests[0].add_item("DOC_XPLE", "X");

                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                datoserrorItem.Add(ex.Message);
                                            }
                                        }

                                        // The first upload error ends the annex loop for this
                                        // book.
                                        if (datoserrorItem.Count != 0) break;
                                    }

                                }
                            }



                            //Buscando archivo .pdf dentro de los archivos cargados
                            if (datoserrorItem.Count == 0)
                            {
                                var countItem = 0;
                                // PDF annexes follow the same prefix rule and set DOC_PDF once.
                                // They are searched only when the .xple search left no error.
                                List<String> pdfs_list = archivos.Where(x => x.ToUpper().Contains(".PDF")).OrderByDescending(x => x).ToList();

                                if (pdfs_list.Count != 0)
                                {
                                    foreach (string pdf in pdfs_list)
                                    {
                                        if (System.IO.Path.GetFileName(pdf).Length < 27) continue;
                                        string identificador_anexo = System.IO.Path.GetFileName(pdf).Substring(0, 23);
                                        string identificador_libro = System.IO.Path.GetFileName(file).Substring(0, 23);

                                        string codigo_anexo = System.IO.Path.GetFileName(pdf).Substring(21, 6);
                                        var Code_ple_2 = search_code_ple(codigo_anexo);

                                        if (identificador_anexo == identificador_libro)
                                        {
                                            try
                                            {
                                                var freturn = ServiceFiles.Upload(pdf, "", "Archivos-Temporal", false, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                                                lista_docs.Add(new Dictionary<string, object>()
                                                {
                                                    {"code",Code_ple_2["code"].ToString() },
                                                    {"result",freturn }
                                                });
                                                if (countItem == 0)
                                                {
                                                    countItem++;
                                                    dhelper.dBRequests[0].add_item("DOC_PDF", "X");

                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                datoserrorItem.Add(ex.Message);
                                            }
                                        }

                                        if (datoserrorItem.Count != 0) break;
                                    }

                                }
                            }

                            // Detail inserts are built only when every upload for the book
                            // succeeded. There is one per uploaded file, in upload order: the
                            // book, then .xple annexes, then PDFs.
                            if (datoserrorItem.Count == 0)
                            {
                                foreach (Dictionary<string, object> file_body in lista_docs)
                                {

                                    // C_DOCUMENTO comes from the header through GetParentId with
                                    // tokenpadre. C_ITEM comes from GetNextId with max_length 3
                                    // and columns C_EMPRESA,C_DOCUMENTO. C_TIPO_DOCUMENTO is the
                                    // uploaded file's own code, which for an annex can differ from
                                    // the book's.
                                    dhelper.dBRequests.Add(new DBRequest()
                                    {
                                        type = (int)DBRequest.BehaviorDataMode.Insert,
                                        table = "DOCUMENTO_DETALLE",
                                        items = new List<DBRequest.ItemDBRequest>()
                                        {
                                            new DBRequest.ItemDBRequest()
                                            {
                                                name="C_EMPRESA",
                                                value=data["C_EMPRESA"]
                                            },
                                            new DBRequest.ItemDBRequest()
                                            {
                                                name="C_TIPO_DOCUMENTO",
                                                value=file_body["code"]
                                            },
                                            new DBRequest.ItemDBRequest()
                                            {
                                                name="C_ARCHIVO",
                                                value=((FileResult)file_body["result"]).token
                                            },
                                            new DBRequest.ItemDBRequest()
                                            {
                                                name="FEC_CARGA",
                                                value=DateTime.Now
                                            },
                                             new DBRequest.ItemDBRequest()
                                            {
                                                name="C_DOCUMENTO",
                                                value="",
                                                action = new DBRequest.ItemDBAction()
                                                {
                                                    name = "GetParentId",
                                                    args = new List<DBRequest.ItemDBRequest>()
                                                    {
                                                        new DBRequest.ItemDBRequest
                                                        {
                                                            name = "token",
                                                            value = tokenpadre
                                                        },
                                                        new DBRequest.ItemDBRequest
                                                        {
                                                            name = "column",
                                                            value = "C_DOCUMENTO"
                                                        }
                                                    }
                                                }
                                            },
                                             new DBRequest.ItemDBRequest()
                                            {
                                                name="C_ITEM",
                                                value="",
                                                action = new DBRequest.ItemDBAction()
                                                {
                                                    name = "GetNextId",
                                                    args = new List<DBRequest.ItemDBRequest>()
                                                     {
                                                         new DBRequest.ItemDBRequest()
                                                         {
                                                            name="max_length",
                                                            value=3
                                                         },
                                                         new DBRequest.ItemDBRequest()
                                                         {
                                                            name="columns",
                                                            value="C_EMPRESA,C_DOCUMENTO"
                                                         }
                                                     }
                                                }
                                            }
                                        }
                                    });

                                }

                                // The header and details run in one Execute. Any reported error
                                // adds a single generic message, and DataHelper's own error texts
                                // are not copied.
                                dhelper.Execute(new DataConfig.Server(""));
                                if (dhelper.Errors.Count != 0)
                                {
                                    datoserrorItem.Add("El xml y sus documentos anexos no se registraron correctamente.");
                                }
                            }


                        }
                        else
                        {
                            datoserrorItem.Add("El archivo no tiene la estructura correcta.");
                        }

                    }

                    // Error lists are keyed by the running count of text files plus the name, such
                    // as "3_LE…txt". Skipped or non-LE names still advance the count, and books
                    // without problems leave no entry.
                    if (datoserrorItem.Count != 0) data_errores.Add($"{item}_{Path.GetFileName(file)}", datoserrorItem);
                    
                    //------------------------------------------------------------------------------------------------------------------------
                }

            }



            // The returned details list every input file name: books, annexes and unrelated files
            // alike.
            foreach (string file in archivos)
            {
                archivos_id.Add(Path.GetFileName(file));
            }

            data_archivos.Add("archivos_full", archivos_id);

            data_retorno = new Dictionary<string, object>()
            {
                {"c_empresa",empresa_temp },
                {"archivos",data_archivos},
                {"errores",data_errores }
            };
            return data_retorno;
        }
        /// <summary>
        /// Registers every file of an OTRO row as one document. All files are uploaded first,
        /// stopping at the first failure. Only if every upload succeeds are one DOCUMENTO header
        /// with DOC_OTRO and one DOCUMENTO_DETALLE row per uploaded file written. errores gets a
        /// single entry keyed by the header token, holding the upload or registration messages.
        /// </summary>
        public static Dictionary<string, object> ProcesarOtrosDocumentos(List<String> archivos, Dictionary<string, object> data)
        {
            var empresa_temp = "XXXXXXXXXX";
            var data_retorno = new Dictionary<string, object>();
            var data_archivos = new Dictionary<string, object>();
            var data_errores = new Dictionary<string, object>();
            var data_archivos_list = new List<String>();

            // With no files, nothing is uploaded and errores stays empty.
            if (archivos.Count != 0)
            {
                var freturn = new FileResult();
                var dhelper = new DataHelper();
                var tokenpadre = Guid.NewGuid().ToString();
                var lista_fileok = new List<FileResult>();
                var lista_fileerror = new List<String>();
                foreach(var file in archivos)
                {
                    try
                    {
                        freturn = ServiceFiles.Upload(file, "", "Archivos-Temporal", false, false, "&", "SRVSQL_FILE", "W_ARCHIVO");
                        lista_fileok.Add(freturn);
                    }
                    catch(Exception ex)
                    {
                        lista_fileerror.Add(ex.Message);
                    }
                    // Stops on the first upload failure. Files already uploaded stay in
                    // lista_fileok but are not registered, because the header is then never built.
                    if (lista_fileerror.Count != 0) break;
                    
                }
                if (lista_fileerror.Count ==0 && lista_fileok.Count!=0)
                {
                    // The header uses the same GetNextId and GetParentId actions as ProcesarPLE.
                    // C_TIPO_DOCUMENTO and COMENTARIO come from the process row instead of a book
                    // code and name.
                    dhelper.dBRequests.Add(new DBRequest()
                    {
                        token = tokenpadre,
                        type = (int)DBRequest.BehaviorDataMode.Insert,
                        table = "DOCUMENTO",
                        items = new List<DBRequest.ItemDBRequest>()
                        {
                            new DBRequest.ItemDBRequest()
                            {
                                name="C_EMPRESA",
                                value=data["C_EMPRESA"]
                            },
                            new DBRequest.ItemDBRequest()
                            {
                                name="C_DOCUMENTO",
                                value="",
                                action = new DBRequest.ItemDBAction()
                                {
                                     name = "GetNextId",
                                     args = new List<DBRequest.ItemDBRequest>()
                                     {
                                         new DBRequest.ItemDBRequest()
                                         {
                                            name="max_length",
                                            value=10
                                         },
                                         new DBRequest.ItemDBRequest()
                                         {
                                            name="columns",
                                            value="C_EMPRESA"
                                         }
                                     }
                                }
                            },
                             new DBRequest.ItemDBRequest()
                             {
                                name="C_TIPO_DOCUMENTO",
                                value=data["C_TIPO_DOCUMENTO"]
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="PERIODO",
                                value=data["PERIODO"]
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="C_USUARIO",
                                value=data["C_USUARIO_REGISTRO"]
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="FEC_ENV",
                                value=DateTime.Now
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="COMENTARIO",
                                value=data["COMENTARIO"]
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="IND_ESTADO",
                                value="P"
                            },
                             new DBRequest.ItemDBRequest()
                             {
                                name="DOC_RUC",
                                value=data["NRO_DOCUMENTO"]
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="DOC_RAZON_SOCIAL",
                                value=data["RAZON_SOCIAL"]
                             },
                             new DBRequest.ItemDBRequest()
                             {
                                name="DOC_OTRO",
                                value="X"
                             }
                        }
                    });

                    

                    // Every detail row carries the process row's C_TIPO_DOCUMENTO, and each file's
                    // upload token becomes its C_ARCHIVO.
                    foreach (var file in lista_fileok)
                    {
                        dhelper.dBRequests.Add(new DBRequest()
                        {
                            type = (int)DBRequest.BehaviorDataMode.Insert,
                            table = "DOCUMENTO_DETALLE",
                            items = new List<DBRequest.ItemDBRequest>()
                                            {
                                                new DBRequest.ItemDBRequest()
                                                {
                                                    name="C_EMPRESA",
                                                    value=data["C_EMPRESA"]
                                                },
                                                new DBRequest.ItemDBRequest()
                                                {
                                                    name="C_TIPO_DOCUMENTO",
                                                    value=data["C_TIPO_DOCUMENTO"]
                                                },
                                                new DBRequest.ItemDBRequest()
                                                {
                                                    name="C_ARCHIVO",
                                                    value=file.token
                                                },
                                                new DBRequest.ItemDBRequest()
                                                {
                                                    name="FEC_CARGA",
                                                    value=DateTime.Now
                                                },
                                                 new DBRequest.ItemDBRequest()
                                                {
                                                    name="C_DOCUMENTO",
                                                    value="",
                                                    action = new DBRequest.ItemDBAction()
                                                    {
                                                        name = "GetParentId",
                                                        args = new List<DBRequest.ItemDBRequest>()
                                                        {
                                                            new DBRequest.ItemDBRequest
                                                            {
                                                                name = "token",
                                                                value = tokenpadre
                                                            },
                                                            new DBRequest.ItemDBRequest
                                                            {
                                                                name = "column",
                                                                value = "C_DOCUMENTO"
                                                            }
                                                        }
                                                    }
                                                },
                                                 new DBRequest.ItemDBRequest()
                                                {
                                                    name="C_ITEM",
                                                    value="",
                                                    action = new DBRequest.ItemDBAction()
                                                    {
                                                        name = "GetNextId",
                                                        args = new List<DBRequest.ItemDBRequest>()
                                                         {
                                                             new DBRequest.ItemDBRequest()
                                                             {
                                                                name="max_length",
                                                                value=3
                                                             },
                                                             new DBRequest.ItemDBRequest()
                                                             {
                                                                name="columns",
                                                                value="C_EMPRESA,C_DOCUMENTO"
                                                             }
                                                         }
                                                    }
                                                }
                            }
                        });

                    }

                    // One Execute writes the header and all details; any reported error adds a
                    // single generic message.
                    dhelper.Execute(new DataConfig.Server(""));
                    if (dhelper.Errors.Count != 0)
                    {
                        lista_fileerror.Add("Los documentos no se registraron correctamente.");
                    }

                }

                // The entry is added even when its list is empty, so errores always has one entry
                // whenever files were given.
                data_errores.Add(tokenpadre, lista_fileerror);

            }

            foreach (string file in archivos)
            {
                data_archivos_list.Add(Path.GetFileName(file));
            }

            data_archivos.Add("archivos_full", data_archivos_list);

            var data_return = new Dictionary<string, object>()
            {
                {"c_empresa",empresa_temp },
                {"archivos",data_archivos},
                {"errores",data_errores }
            };
            return data_return;

        }


        /// <summary>
        /// Returns every file path under ruta_trabajo, walking subfolders recursively. When extract
        /// is true, each file whose extension contains "ZIP" is unpacked into a fresh folder under
        /// the application's Temporal directory. That folder is walked the same way, so ZIPs inside
        /// ZIPs are unpacked too. The ZIP itself is not listed and is deleted when deletezip is
        /// true. With extract false, ZIPs are listed like any other file.
        /// </summary>
        public static List<String> get_files(string ruta_trabajo, bool extract=true, bool deletezip=true)
        {
            var lista = new List<string>();
            var files = Directory.GetFiles(ruta_trabajo).ToList();
            foreach (var file in files)
            {
                // The test is a substring check on the upper-cased extension, so ".zip", ".ZIP"
                // and ".zipx" all match. The non-short-circuit & evaluates both sides, which has
                // no side effect here.
                if(Path.GetExtension(file).ToUpper().Contains("ZIP") & extract)
                {
                    // A new GUID folder per ZIP keeps archives with equal entry names from
                    // clashing during extraction. The folder lies outside ruta_trabajo, so the
                    // subfolder walk below never visits it.
                    var path_temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
                    ZipFile.ExtractToDirectory(file, path_temp);
                    var lista_temp = get_files(path_temp, extract, deletezip);
                    lista = lista.Concat(lista_temp).ToList();

                    // The ZIP is deleted only after its contents have been listed, and only when
                    // deletezip is true.
                    if(File.Exists(file) & deletezip) File.Delete(file);
                }
                else
                {
                    lista.Add(file);
                }
                
            }

            // Subfolders are walked after this folder's own files. The result therefore lists a
            // folder's files, including contents extracted from its ZIPs, before those of its
            // subfolders.
            var directorios = Directory.GetDirectories(ruta_trabajo).ToList();
            foreach (var dir in directorios)
            {
                var lista_temp = get_files(dir, extract, deletezip);
                lista = lista.Concat(lista_temp).ToList();
            }

            return lista;
        }

        /// <summary>
        /// Maps a six-character book code from a PLE file name to a document type code and a
        /// display name. Several book codes share one type; for example, 140000 and 140100 both
        /// give "063". An unknown code still returns both keys, with empty strings as values.
        /// </summary>
        public static Dictionary<string, object> search_code_ple( string Libro)
        {
            var data = new Dictionary<string, object>();

            string Code = "";
            string Name = "";
            if (Libro == "050100")
            {
                Code = "061";
                Name = "Libro Diario";
            }
            else if (Libro == "050300")
            {
                Code = "061";
                Name = "Libro Diario - Detalle del plan";
            }
            else if (Libro == "050000")
            {
                Code = "061";
                Name = "Constancia de libros electrónicos";
            }
            else if (Libro == "060100")
            {
                Code = "062";
                Name = "Libro Mayor";
            }
            else if (Libro == "060000")
            {
                Code = "062";
                Name = "Constancia de libros electrónicos";
            }
            else if (Libro == "080000")
            {
                Code = "064";
                Name = "Constancia de libros electrónicos";
            }
            else if (Libro == "080100")
            {
                Code = "064";
                Name = "Registro de Compras";
            }
            else if (Libro == "080200")
            {
                Code = "064";
                Name = "Registro de Compras Información de operaciones con sujetos no domiciliados";
            }
            else if (Libro == "080300")
            {
                Code = "064";
                Name = "Registro de Compras Simplificado";
            }
            else if (Libro == "140000")
            {
                Code = "063";
                Name = "Constancia de libros electrónicos";
            }
            else if (Libro == "140100")
            {
                Code = "063";
                Name = "Registro de Ventas e ingresos";
            }
            else if (Libro == "140200")
            {
                Code = "063";
                Name = "Registro de Ventas e ingresos Simplificado";
            }

            data.Add("code",Code);
            data.Add("name", Name);
            return data;

        }


        

        /// <summary>
        /// Holds per-file state while invoices are matched: the short name, whether the file is
        /// consumed or rejected, and the reason. NombreArchivo and DataXML carry
        /// [IgnoreDataMember], so the JSON stored in DETALLE_PROCESO keeps only NombreArchivoCorto,
        /// Procesado and Errores.
        /// </summary>
        class DocumentWork
        {
            [IgnoreDataMember]
            public String NombreArchivo { get; set; }
            public String NombreArchivoCorto { get; set; }
            /// <summary>
            /// True when the file needs no more work: it was claimed by an XML, registered, or
            /// found unreadable. An invoice XML rejected by validation keeps it false.
            /// </summary>
            public bool Procesado { get; set; }
            public String Errores { get; set; }

            [IgnoreDataMember]
            public Dictionary<string, object> DataXML { get; set; }

        }

        /// <summary>
        /// Holds one document as assembled for the bulk upload. It always has the XML bytes, plus
        /// PDF and CDR bytes when matched, each with its file name. Token is a fresh GUID per
        /// instance and links the saved files to the staging row's C_ID.
        /// </summary>
        class DocumentFTE
        {
            [IgnoreDataMember]
            public DBRequest Documento { get; set; }
            public String NombreXML { get; set; }
            public String NombreCDR { get; set; }
            public String NombrePDF { get; set; }
            [IgnoreDataMember]
            public Byte[] XML { get; set; }
            [IgnoreDataMember]
            public Byte[] CDR { get; set; }
            [IgnoreDataMember]
            public Byte[] PDF { get; set; }
            public bool Procesado { get; set; }
            public String Errores { get; set; }
            private String _Token = Guid.NewGuid().ToString();
            [IgnoreDataMember]
            public String Token { get { return _Token; } set { _Token = value; } }

        }
    }
}
