namespace data.sql.v1.Core
{
    /// <summary>
    /// Request types the callers write into DBRequest.type; DataSQL picks its statement by the
    /// method called, not by this value.
    /// </summary>
    public enum DataConnectionEnum
    {
        TypeInsert = 1,
        TypeProcedure = 4
    }
}
