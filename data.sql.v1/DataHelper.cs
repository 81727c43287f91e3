using data.sql.v1.Core;
using data.sql.v1.DB;
using System.Collections.Generic;

namespace data.sql.v1
{
    /// <summary>
    /// Inserts its requests in order in one transaction; a failure rolls all of them back.
    /// </summary>
    public class DataHelper
    {
        public List<DBRequest> dBRequests { get; set; } = new List<DBRequest>();
        public List<string> Errors { get; } = new List<string>();

        public List<DBResponse> Execute(DataConfig.Server server)
        {
            var sql = new DataSQL(server);
            var responses = sql.InsertAll(dBRequests);
            Errors.AddRange(sql.Errors);
            foreach (var response in responses) Errors.AddRange(response.Errors);
            return responses;
        }
    }
}
