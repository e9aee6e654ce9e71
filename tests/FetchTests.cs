/*
 * Exercises the provider's read paths: rows from a Query or from raw SQL, row counts, entities,
 * projections, single columns, per-row callbacks and a recursive walk over a parent column. Most
 * tests make their own table through Db.People, which makes it anew, and Db.Insert, which saves
 * names a, b and c with amounts 1, 2 and 3. From orders every query by id, so expected lists
 * follow the order the rows were saved in.
 */
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm.Npgsql.Tests;

public class FetchTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own provider.
    /// </summary>
    readonly PostgresProvider provider = Db.Provider();
    const QueryCommandTimeout T = QueryCommandTimeout.Default;

    MetaDataTable Filled(string name)
    {
        var table = Db.People(provider, name);
        Db.Insert(provider, table, ("a", 1), ("b", 2), ("c", 3));
        return table;
    }

    static Query From(iMetaDataTable table) => new Query().SetTable(table).AddOrder(table["id"]);

    [Fact]
    public void FetchDataReturnsRowsForAQueryAndForRawSql()
    {
        var table = Filled("fetch_data");
        using var connection = provider.Connection;
        var query = From(table).AddCondition(new Condition(table["amount"], ConditionType.Greater, 1));

        var rows = provider.FetchData(connection, query);
        // The dictionary maps the result column n to the field that keys it in each row.
        var raw = provider.FetchData(connection, "SELECT name AS n FROM fetch_data ORDER BY id", new Dictionary<string, iMetaDataField> { ["n"] = table["name"] });

        Assert.Equal(new object[] { "b", "c" }, rows.Select(r => r[table["name"]]));
        Assert.Equal(new object[] { 2, 3 }, rows.Select(r => r[table["amount"]]));
        Assert.Equal(new object[] { "a", "b", "c" }, raw.Select(r => r[table["name"]]));
        // With Fields empty, every column is selected, starting with id under the alias _fld1.
        Assert.StartsWith("SELECT fetch_data.id as _fld1", provider.CreateSelectCommand(query).CommandText);
    }

    [Fact]
    public void GetCountCountsTheRowsAndLeavesTheQueryAsItWas()
    {
        var table = Filled("fetch_count");
        using var connection = provider.Connection;
        var query = From(table).AddCondition(new Condition(table["amount"], ConditionType.LowerOrEqual, 2));
        query.Fields.Add(table["name"]);

        // Amounts 1 and 2 pass the condition. The assertions after the count check that the
        // query's order and fields are left as they were, so the same query can still be fetched.
        Assert.Equal(2, provider.GetCount(connection, T, query));
        Assert.Equal(1, query.OrderBy.Count);
        Assert.Same(table["name"], Assert.Single(query.Fields));
        Assert.Equal(2, provider.FetchData(connection, query).Count);
    }

    [Fact]
    public void FetchEntityAndCollectionFillCleanEntities()
    {
        // Record's constructor reads the static Table, so it is set before any entity is fetched.
        Record.Table = Filled("fetch_entity");
        using var connection = provider.Connection;

        var one = provider.FetchEntity<Record>(connection, T, From(Record.Table).AddCondition(new Condition(Record.Table["name"], ConditionType.Equal, "b")));
        var none = provider.FetchEntity<Record>(connection, T, From(Record.Table).AddCondition(new Condition(Record.Table["name"], ConditionType.Equal, "x")));
        var all = provider.FetchCollection<Record>(connection, T, From(Record.Table));

        Assert.Equal(2, one.Values[Record.Table["amount"]].Value);
        // The Value setter marks a FieldValue dirty, so this checks that fetching leaves entities
        // clean.
        Assert.False(one.Values.IsDirty);
        // FetchEntity gives null when no row matches.
        Assert.Null(none);
        Assert.Equal(new object[] { "a", "b", "c" }, all.Select(r => r.Values[Record.Table["name"]].Value));
        Assert.All(all, r => Assert.False(r.Values.IsDirty));
    }

    class Item
    {
        public string Name;
        public int Amount;
    }

    [Fact]
    public void FetchProjectionMapsRowsAndFetchListSingleFieldReadsOneColumn()
    {
        var table = Filled("fetch_projection");
        using var connection = provider.Connection;
        // Each Map pairs a field with a setter that receives that column's value for a new Item.
        var mapping = new EntityProjectorMapping<Item>()
            .Map(table["name"], (item, value) => item.Name = (string)value)
            .Map(table["amount"], (item, value) => item.Amount = (int)value);

        var items = provider.FetchProjection(connection, T, mapping, From(table));
        var names = provider.FetchListSingleField<string>(connection, T, table["name"], From(table));
        // The field is passed through an EntityField wrapper, and the int amounts are expected
        // back as long.
        var amounts = provider.FetchListSingleField<long>(connection, T, new EntityField { Field = table["amount"] }, From(table));

        Assert.Equal(new[] { ("a", 1), ("b", 2), ("c", 3) }, items.Select(i => (i.Name, i.Amount)));
        Assert.Equal(new[] { "a", "b", "c" }, names);
        Assert.Equal(new long[] { 1, 2, 3 }, amounts);
    }

    [Fact]
    public void FetchWithCallbackPassesEachRowWithItsNumber()
    {
        // The field's type is changed only after the table is made and filled, and values are
        // still expected back as long, so the field metadata decides the returned type.
        var table = Filled("fetch_callback");
        ((MetaDataField)table["amount"]).FieldType = typeof(long);
        using var connection = provider.Connection;
        var seen = new List<(int, string, object)>();

        provider.FetchWithCallback(connection, T, From(table), (number, values) =>
            seen.Add((number, (string)values[table["name"]], values[table["amount"]])));

        // Row numbers start at 0 and follow the query's id order.
        Assert.Equal(new[] { (0, "a", (object)1L), (1, "b", 2L), (2, "c", 3L) }, seen);
    }

    [Fact]
    public void RecursiveListWalksTheTreeBelowAKey()
    {
        var table = new MetaDataTable(null, "fetch_tree").Add("id", typeof(int)).Add("parent", typeof(int)).Add("name", typeof(string));
        ((MetaDataField)table["id"]).PrimaryKey = true;
        ((MetaDataField)table["name"]).Length = 10;
        using var connection = provider.Connection;
        provider.CreateTableFromMetaData(connection, table, true);
        // Rows 2 and 3 sit under 1, 4 under 2, and 5 under 4; 6 is a separate root.
        Assert.True(provider.ExecuteQuery(connection, "INSERT INTO fetch_tree OVERRIDING SYSTEM VALUE VALUES (1, NULL, 'root'), (2, 1, 'x'), (3, 1, 'y'), (4, 2, 'x'), (5, 4, 'z'), (6, NULL, 'other')").OK);
        var notY = new Condition(table["name"], ConditionType.NotEqual, "y");

        var below = provider.RecursiveList<int>(connection, table["id"], table["parent"], 2);
        var filtered = provider.RecursiveList<int>(connection, table["id"], table["parent"], 1, notY);
        var names = provider.RecursiveList<string>(connection, table["name"], table["id"], table["id"], table["parent"], 2);
        var namesFiltered = provider.RecursiveList<string>(connection, table["name"], table["id"], table["id"], table["parent"], 1, new ConditionCollection(notY));

        // Walking from key 2 includes the key itself, then 4 and 5. The order is not fixed, so
        // results are sorted before comparing.
        Assert.Equal(new[] { 2, 4, 5 }, below.OrderBy(i => i));
        // From key 1 with name <> 'y', row 3 is left out and 1, 2, 4 and 5 remain.
        Assert.Equal(new[] { 1, 2, 4, 5 }, filtered.OrderBy(i => i));
        // This overload returns the name field while walking id and parent, so key 2 gives x, x
        // and z.
        Assert.Equal(new[] { "x", "x", "z" }, names.OrderBy(n => n));
        Assert.Equal(new[] { "root", "x", "x", "z" }, namesFiltered.OrderBy(n => n));
    }
}
