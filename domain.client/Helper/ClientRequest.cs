using data.sql.v1.Core;
using data.sql.v1.DB;
using System.Collections.Generic;
using System.Linq;

namespace domain.client.Helper
{
    /// <summary>
    /// Runs petitions on the default connection: each petition's item "script" names the script,
    /// its other items are the parameters. Each failure is kept in errores with its message.
    /// </summary>
    public class ClientRequest
    {
        public class Petition
        {
            public class ItemPetition
            {
                public string name { get; set; }
                public object value { get; set; }
            }

            public List<ItemPetition> items { get; set; } = new List<ItemPetition>();
        }

        public class Error
        {
            public string message { get; set; }
        }

        public List<Petition> petitions { get; set; } = new List<Petition>();
        public List<Error> errores { get; } = new List<Error>();

        public List<DBResponse> Execute()
        {
            var sql = new DataSQL(new DataConfig.Server());
            var responses = new List<DBResponse>();
            foreach (var petition in petitions)
            {
                var response = sql.RunQuery(new DBRequest() { items = petition.items.Select(x => new DBRequest.ItemDBRequest() { name = x.name, value = x.value }).ToList() });
                responses.Add(response);
                errores.AddRange(response.Errors.Select(x => new Error() { message = x }));
            }
            return responses;
        }
    }
}
