/*
 * Checks pgvector support: with the extension switched on through the environment, a Vector column
 * is created, filled and sorted by distance to a query embedding, and a cloned embedding sort must
 * own a separate buffer.
 */
using Pgvector;
using QuaraNo.Orm.MetaData;
using QuaraNo.Orm.Npgsql.Extensions;

namespace QuaraNo.Orm.Npgsql.Tests;

public class VectorTests
{
    [Fact]
    public void OrdersByDistanceToAnEmbeddingAndReadsVectorsBack()
    {
        // The flag is read when the provider is built, so it is set only around Db.Provider() and
        // then cleared.
        Environment.SetEnvironmentVariable(PostgresProvider.EnvironmentSettingUseVector, "true");
        var provider = Db.Provider();
        Environment.SetEnvironmentVariable(PostgresProvider.EnvironmentSettingUseVector, null);
        var log = new ListLogger();
        provider.Logger = log;
        Assert.True(provider.UseVectorExtension);
        var table = new MetaDataTable(null, "vec_items").Add("id", typeof(int)).Add("embedding", typeof(Vector));
        ((MetaDataField)table["id"]).PrimaryKey = ((MetaDataField)table["id"]).Automatically = true;
        ((MetaDataField)table["embedding"]).Length = 3;
        using var connection = provider.Connection;
        // Dropping the extension first means CreateVectorExtension must really install it on each
        // run; CASCADE also drops objects that depend on it.
        Assert.True(provider.ExecuteQuery(connection, "DROP EXTENSION IF EXISTS vector CASCADE").OK);

        Assert.True(provider.CreateVectorExtension(connection));
        Assert.True(provider.CreateTableFromMetaData(connection, table, true).OK);
        var written = new[] { new[] { 5f, 5f, 5f }, new[] { 1f, 0f, 0f }, new[] { 2f, 2f, 2f } };
        foreach (var v in written)
        {
            var values = new FieldValueCollection(table);
            values[table["embedding"]].Value = new Vector(v);
            Assert.True(provider.Save(connection, QueryCommandTimeout.Default, table, values).OK);
        }
        var query = new Query().SetTable(table);
        // For the query point (0.5, 1, 0), straight-line distances to (1,0,0), (2,2,2) and (5,5,5)
        // are about 1.12, 2.69 and 7.83, which gives the expected order.
        OrderByExtensions.AddOrder(query, table["embedding"], new Vector(new[] { 0.5f, 1f, 0f }));
        // Debug logging is switched on just before the fetch, so the logged SQL shows the
        // embedding in bracket text form.
        provider.Settings.DebugSql = true;
        var rows = provider.FetchData(connection, query);

        Assert.Equal(new[] { written[1], written[2], written[0] }, rows.Select(r => ((Vector)r[table["embedding"]]).ToArray()));
        Assert.Contains(log.Messages, m => m.Contains("[0.5,1,0]"));
    }

    [Fact]
    public void CloneCopiesTheEmbeddingIntoItsOwnBuffer()
    {
        var original = new EmbeddingStoreOrderBy { Embedding = new Vector(new[] { 1f, 2f }) };
        var clone = (EmbeddingStoreOrderBy)original.Clone();
        Assert.Equal(original.Embedding.ToArray(), clone.Embedding.ToArray());
        // Comparing the Memory values shows that the clone holds its own copy of the vector's data
        // rather than sharing the original buffer.
        Assert.False(original.Embedding.Memory.Equals(clone.Embedding.Memory));
    }
}
