/*
 * Result envelope for an exchange-rate query: a success flag, a message and the parsed rows,
 * serializable to JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace usecase.sbs.v1
{
    public class ResultadoEN
    {
        public bool success { get; set; } = false;
        public string mensaje { get; set; }
        public List<TipoCambioEN> tipo_cambio { get; set; } = new List<TipoCambioEN>();
        /// <summary>
        /// If serialization fails, the exception message is returned in place of the JSON text.
        /// </summary>
        public string AsJson()
        {
            try
            {
                return JsonConvert.SerializeObject(this);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

}
