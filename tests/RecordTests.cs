namespace QuaraNo.Orm.Npgsql.Tests;

public class RecordTests
{
    [Fact]
    public void InsertReadsBackTheIdentityAndFetchDataReturnsTheRow()
    {
        var provider = Db.Provider();
        var table = Db.People(provider, "rec_insert");
        using var connection = provider.Connection;
        var values = new FieldValueCollection(table);
        values[table["name"]].Value = "Ada";

        var result = provider.Save(connection, QueryCommandTimeout.Default, table, values);

        Assert.True(result.OK);
        Assert.False(values.IsDirty);
        var id = (int)values[table["id"]].Value;
        var rows = provider.FetchData(connection, new Query().SetTable(table).AddCondition(new Condition(table["id"], ConditionType.Equal, id)));
        Assert.Equal("Ada", Assert.Single(rows)[table["name"]]);
    }
}
