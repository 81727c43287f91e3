using data.sql.v1.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class DataSqlTests
    {
        [Fact]
        public void UnknownConnectionNameLandsInErrors()
        {
            var sql = new DataSQL(new DataConfig.Server("NO_EXISTE"));
            Assert.Single(sql.Errors);
            Assert.NotEmpty(sql.RunQuery("select 1").Errors);
        }
    }
}
