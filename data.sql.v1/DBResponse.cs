using System.Collections.Generic;

namespace data.sql.v1.DB
{
    public class DBResponse
    {
        public List<string> Errors { get; } = new List<string>();
        public DBResult result { get; } = new DBResult();

        public class DBResult
        {
            /// <summary>
            /// One dictionary a row, its keys compared without regard to case, nulls as DBNull.
            /// </summary>
            public List<Dictionary<string, object>> rows { get; } = new List<Dictionary<string, object>>();
            public int rowsCount { get { return rows.Count; } }
        }
    }
}
