using System.Collections.Generic;

namespace data.sql.v1.DB
{
    /// <summary>
    /// One statement: a named script (item "script") with its parameters, or the items of an
    /// INSERT or UPDATE on table, filtered by condition.
    /// </summary>
    public class DBRequest
    {
        public enum BehaviorDataMode
        {
            Insert = 1,
            Update = 2,
            DirectCMD = 4
        }

        public class ItemDBAction
        {
            public string name { get; set; }
            public List<ItemDBRequest> args { get; set; } = new List<ItemDBRequest>();
        }

        public class ItemDBRequest
        {
            public string name { get; set; }
            public object value { get; set; }
            public ItemDBAction action { get; set; }
        }

        public int type { get; set; }
        public string table { get; set; } = "";
        public string condition { get; set; } = "";
        /// <summary>
        /// Names this request so that a later request of the same DataHelper can read its values
        /// through GetParentId.
        /// </summary>
        public string token { get; set; } = "";
        public List<ItemDBRequest> items { get; set; } = new List<ItemDBRequest>();

        /// <summary>
        /// nameItem names the item's member that takes the value; "value" is the only one.
        /// </summary>
        public void add_item(string name, object value, string nameItem = "value")
        {
            items.Add(new ItemDBRequest() { name = name, value = value });
        }
    }
}
