namespace data.sql.v1.Core
{
    /// <summary>
    /// Names the connection string (read from the program's .config) and the script store that
    /// named scripts are read from.
    /// </summary>
    public static class DataConfig
    {
        public class Server
        {
            public Server() : this("")
            {
            }

            /// <summary>
            /// An empty name keeps the default connection string SRVSQL.
            /// </summary>
            public Server(string name)
            {
                if (!string.IsNullOrEmpty(name)) name_connectionStrings = name;
            }

            public string name_connectionStrings { get; set; } = "SRVSQL";
            public string _transactRules { get; set; } = "TRANSACT_RULES";
            public string _transactField { get; set; } = "SCRIPT";
        }
    }
}
