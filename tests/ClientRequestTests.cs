/*
 * Checks that ClientRequest.Execute runs each petition in its list, where each petition names a
 * script and its parameters as name/value items. A petition that fails is kept in errores with its
 * message, while the others still take effect.
 */
using domain.client.Helper;
using System.Collections.Generic;
using Xunit;

namespace tests
{
    public class ClientRequestTests
    {
        /// <summary>
        /// Builds an exchange-rate petition for a day given as dd/MM/yyyy, with fixed sale and
        /// purchase prices.
        /// </summary>
        private static ClientRequest.Petition Rate(string fecha)
        {
            return new ClientRequest.Petition() { items = new List<ClientRequest.Petition.ItemPetition>() {
                new ClientRequest.Petition.ItemPetition() { name = "script", value = "gbl_guardar_tipo_cambio" },
                new ClientRequest.Petition.ItemPetition() { name = "C_FECHA", value = fecha },
                new ClientRequest.Petition.ItemPetition() { name = "PRECIO_VENTA", value = "3.500" },
                new ClientRequest.Petition.ItemPetition() { name = "PRECIO_COMPRA", value = "3.490" } } };
        }

        [Fact]
        public void EachPetitionRunsAndAFailureKeepsItsMessage()
        {
            Db.Run("DELETE FROM TIPO_CAMBIO WHERE C_FECHA = '2020-02-03'");
            // The second petition carries a day its month does not have, so only the first can
            // store its rate.
            var client = new ClientRequest() { petitions = new List<ClientRequest.Petition>() { Rate("03/02/2020"), Rate("31/02/2020") } };

            client.Execute();

            Assert.Equal(3.5m, Db.Value("SELECT PRECIO_VENTA FROM TIPO_CAMBIO WHERE C_FECHA = '2020-02-03'"));
            // Exactly one error is expected, and it carries the database's out-of-range message
            // for the impossible day.
            Assert.Contains("out of range", Assert.Single(client.errores).message);
        }
    }
}
