/*
 * Downloads the exchange-rate table for a date range, parses its HTML rows into TipoCambioEN items
 * and forwards each row as a petition to a ClientRequest, collecting that request's error
 * messages. Jobs runs this for today's date and returns how many rows were parsed. SBS.TipoCambio
 * makes the HTTP call and hands the body to __Regex.Create. Create splits the body into tr and td
 * tags with regular expressions and cleans each cell through UI.ValueTrimFull. TipoCambio and
 * Create report failures in ResultadoEN.mensaje rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace usecase.sbs.v1
{
    public class UI
    {
        /// <summary>
        /// Returns DefaultValue for null or an empty string. Any other object goes through
        /// Convert.ToString, and an exception during that conversion also yields DefaultValue.
        /// </summary>
        public string Value(object Valor, string DefaultValue = "")
        {
            try
            {
                return (Valor as string) == "" || Valor == null ? DefaultValue : Convert.ToString(Valor);
            }
            catch (Exception)
            {
                return DefaultValue;
            }
        }

        public string ValueTrim(object Valor, string DefaultValue = "")
        {
            var s = Value(Valor, DefaultValue);
            return s.Trim();
        }        
         
        /// <summary>
        /// Optionally strips tags, then trims and deletes line breaks and tabs without putting a
        /// space in their place, so "a\nb" becomes "ab". It then shrinks runs of spaces, from ten
        /// down to two, in that order. For example, twelve spaces become three after the ten-space
        /// pass and one after the three-space pass. With cleartags set, "&lt;td&gt; 3.450
        /// &lt;/td&gt;" becomes "3.450".
        /// </summary>
        public string ValueTrimFull(string node, bool cleartags = false)
        {
            var __Regex = new __Regex();
            if (cleartags)
            {
                node = __Regex.Trim(node);
            }
            node = ValueTrim(node);
            node = node.Replace("\r\n", "");
            node = node.Replace("\n", "");
            node = node.Replace("\t", "");
            node = node.Replace("          ", " ");
            node = node.Replace("         ", " ");
            node = node.Replace("        ", " ");
            node = node.Replace("       ", " ");
            node = node.Replace("      ", " ");
            node = node.Replace("     ", " ");
            node = node.Replace("    ", " ");
            node = node.Replace("   ", " ");
            node = node.Replace("  ", " ");
            return node;
        }

        public static class Jobs
        {            
            /// <summary>
            /// Requests only today's rate, passing it as both bounds in dd/MM/yyyy form.
            /// </summary>
            public static async System.Threading.Tasks.Task<int> JobObtenerTipoCambioSbs()
            {
                var SBS = new SBS();
                try
                {
                    var tipoCambio = await SBS.TipoCambio(DateTime.Now.ToString("dd/MM/yyyy"));
                    return tipoCambio.tipo_cambio.Count();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        public class SBS
        {
            /// <summary>
            /// An empty fecha_fin makes the query a single day. Dashes are turned into slashes so
            /// that input written with dashes gets the same separators the Jobs caller uses.
            /// </summary>
            public async Task<ResultadoEN> TipoCambio(string fecha_inicio, string fecha_fin="")
            {
                var resultado = new ResultadoEN();
                var __Regex = new __Regex();
                try
                {         
                    if(string.IsNullOrEmpty(fecha_fin))
                    {
                        fecha_fin = fecha_inicio;
                    }
                    fecha_inicio = fecha_inicio.Replace('-', '/');
                    fecha_fin = fecha_fin.Replace('-', '/');

                    // These ServicePointManager settings are static and apply to every connection
                    // in the process, not only to this request. The callback accepts a certificate
                    // only when there are no policy errors, and only TLS 1.2 is offered.
                    ServicePointManager.UseNagleAlgorithm = true;
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.CheckCertificateRevocationList = true;
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.MaxServicePointIdleTime = 2000;
                    var URL = "https://www.sbs.gob.pe/app/stats/seriesH-tipo_cambio_moneda_excel.asp?fecha1=" + fecha_inicio + "&fecha2=" + fecha_fin + "&moneda=02";

                    // Each call gets a fresh handler, client and cookie container, so cookies set
                    // during redirects are kept only for that call.
                    CookieContainer cookies = new CookieContainer();
                    string DATA = "";
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.CookieContainer = cookies;
                    handler.UseCookies = true;
                    handler.AllowAutoRedirect = true;
                    using var _client = new HttpClient(handler);
                    using var response = await _client.GetAsync(URL);
                    // On a non-success status nothing is parsed, and the empty result is returned
                    // with success false and no message.
                    if (response.IsSuccessStatusCode)
                    {
                        DATA = await response.Content.ReadAsStringAsync();
                        DATA = DATA.Replace("�", "ó");
                        // This replaces resultado with the parsed result, so success reflects
                        // whether Create found data rows.
                        resultado = __Regex.Create(DATA);

                        // Each parsed row becomes one petition that names the script and carries
                        // the date, sale price and purchase price; moneda_descripcion is not sent.
                        var petitions = new List<domain.client.Helper.ClientRequest.Petition>();

                        foreach (var tc  in resultado.tipo_cambio)
                        {
                            petitions.Add(new domain.client.Helper.ClientRequest.Petition() { items =  new List<domain.client.Helper.ClientRequest.Petition.ItemPetition> () 
                            { 
                                new domain.client.Helper.ClientRequest.Petition.ItemPetition() { name = "script", value = "gbl_guardar_tipo_cambio"},
                                new domain.client.Helper.ClientRequest.Petition.ItemPetition() { name = "C_FECHA", value = tc.fecha},
                                new domain.client.Helper.ClientRequest.Petition.ItemPetition() { name = "PRECIO_VENTA", value = tc.precio_venta},
                                new domain.client.Helper.ClientRequest.Petition.ItemPetition() { name = "PRECIO_COMPRA", value = tc.precio_compra},
                            }});
                        }

                        domain.client.Helper.ClientRequest client = new domain.client.Helper.ClientRequest();
                        client.petitions = petitions;                        
                        // Execute runs even when no rows were parsed. Any error messages are
                        // joined with commas into mensaje, and success stays as Create set it.
                        client.Execute();
                        if (client.errores.Count > 0)
                        {
                            var errores = new List<string>();
                            foreach ( var items in client.errores)
                            {
                                errores.Add(items.message.ToString());
                            }
                            resultado.mensaje = string.Join(",", errores); 
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the call with its message in mensaje, and rows already
                    // parsed stay in resultado.
                    resultado.mensaje = ex.Message;
                }
                return resultado;
            }
        }

        public class __Regex
        {
            /// <summary>
            /// IgnoreCase lets &lt;TR&gt; and &lt;tr&gt; match alike, and Singleline lets .*? in
            /// GetTag cross line breaks.
            /// </summary>
            private const RegexOptions ExpressionOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline;
            /// <summary>
            /// Removes every "&lt;...&gt;" tag. A "&lt;" with no closing "&gt;" is removed up to
            /// the end of the string.
            /// </summary>
            public string Trim(string This)
            {
                return Regex.Replace(This, "<[^>]*(>|$)", string.Empty);
            }

            /// <summary>
            /// Concatenates every Tag element, and the opening tag may carry attributes. The lazy
            /// match ends at the first closing tag, so a nested element of the same name is cut at
            /// its inner close.
            /// </summary>
            public string GetTag(string This, string Tag)
            {
                string _ExpressionTag = string.Concat("<\\s*", Tag, //<\s*td[^>]*>(.*?)<\s*/\s*td>
                                                           "[^>]*>(.*?)<\\s*/\\s*", Tag, ">"); // <\s*td[^>]*>(.*?)<\s*/\s*td>

                var _RegexTag = new Regex(_ExpressionTag, ExpressionOptions);
                StringBuilder _Matches = new StringBuilder();
                foreach (Match _Match in _RegexTag.Matches(This))
                {
                    _Matches.Append(_Match.Value);
                }
                return _Matches.ToString();
            }

            /// <summary>
            /// Works in two passes: GetTag gathers the elements, then this pattern splits them one
            /// per list item. This pattern matches only an opening tag written exactly as
            /// &lt;tr&gt; or &lt;td&gt;, with no attributes or spaces, so elements written any
            /// other way are not returned.
            /// </summary>
            public List<string> GetTags(string This, string Tag)
            {                
                string tbodys = GetTag(This, Tag);
                var _List = new List<string>();
                string _ExpressionTag = string.Concat("<"+Tag+">",
                                                           "(?<data>[\\s\\S]*?)<\\/"+Tag+">");

                var _RegexTag = new Regex(_ExpressionTag, ExpressionOptions);
                MatchCollection clean = _RegexTag.Matches(tbodys);
                foreach (Match _Match in clean)
                {
                    _List.Add(_Match.Value);
                }
                return _List;
            }
           
            /// <summary>
            /// The first tr is skipped as the header row, so at least two rows are needed before
            /// success is set. Each data row must have four td cells, read as date, currency
            /// description, purchase price and sale price.
            /// </summary>
            public ResultadoEN Create(string HTML)
            {
                var ui = new UI();
                var html = ui.ValueTrim(HTML);
                var resultado = new ResultadoEN();
                try
                {
                    var tbody = GetTags(html, "tr");
                    if (tbody != null && tbody.Count > 1)
                    {
                        for (int i = 1; i <= tbody.Count - 1; i++)
                        {
                            var tr = tbody[i];
                            List<string> subs = GetTags(tr,"td");
                            var item = new TipoCambioEN();
                            // A row with fewer than four cells throws here. The catch stores the
                            // message, success stays false, and rows added before that row remain.
                            item.fecha = ui.ValueTrimFull(subs[0], true);
                            item.moneda_descripcion = ui.ValueTrimFull(subs[1], true);
                            item.precio_compra = ui.ValueTrimFull(subs[2], true);
                            item.precio_venta = ui.ValueTrimFull(subs[3],true);
                            resultado.tipo_cambio.Add(item);
                        }
                        resultado.success = true;
                    }
                    
                }
                catch(Exception ex)
                {
                    resultado.mensaje = ex.Message;                    
                }
                return resultado;
            }

        }
    }
}
