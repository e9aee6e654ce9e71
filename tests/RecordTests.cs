/*
 * Runs the Postgres provider's write paths against a live database: inserts through Save, updates
 * of fetched records and by conditions or queries, deletes, transactions, raw statements and SQL
 * debug logging. Each test builds its own table under a distinct name, so no test reads another's
 * rows. Results are read back through All, which sorts by id so positional assertions line up with
 * insertion order.
 */
using System.Data;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm.Npgsql.Tests;

public class RecordTests
{
    /// <summary>
    /// xUnit creates a new class instance for every test method, so each test gets its own provider
    /// and can change its settings without touching the others.
    /// </summary>
    readonly PostgresProvider provider = Db.Provider();

    /// <summary>
    /// Reads every row as a field-to-value map, sorted by id so callers can compare rows in
    /// insertion order; it opens its own connection and disposes it on return.
    /// </summary>
    List<Dictionary<iMetaDataField, object>> All(iMetaDataTable table)
    {
        using var connection = provider.Connection;
        return provider.FetchData(connection, new Query().SetTable(table).AddOrder(table["id"]));
    }

    [Fact]
    public void InsertReadsBackTheIdentityAndAppliesClientDefaults()
    {
        var table = Db.People(provider, "rec_insert");
        ((MetaDataField)table["amount"]).GetDefault = () => 7;
        using var connection = provider.Connection;
        var ids = new List<int>();
        foreach (var name in new[] { "Ada", "Bob" })
        {
            var values = new FieldValueCollection(table);
            values[table["name"]].Value = name;

            // No id is set, so Save inserts; the test expects it to clear the dirty flags and
            // write the generated id back into the collection.
            var result = provider.Save(connection, QueryCommandTimeout.Default, table, values);

            Assert.True(result.OK);
            Assert.False(values.IsDirty);
            ids.Add((int)values[table["id"]].Value);
        }
        var rows = All(table);
        // The ids collected from each Save must equal the ids read back in row order, so each
        // identity was returned for its own insert.
        Assert.Equal(ids, rows.Select(r => (int)r[table["id"]]));
        Assert.Equal(new object[] { "Ada", "Bob" }, rows.Select(r => r[table["name"]]));
        Assert.All(rows, r => Assert.Equal(7, r[table["amount"]]));

        // Values made before the key field joined the table have no entry for it.
        var keyless = new MetaDataTable(null, "rec_insert").Add("name", typeof(string));
        var late = new FieldValueCollection(keyless);
        late[keyless["name"]].Value = "Cy";
        // The key joins the table only after the collection exists, so the collection holds no id
        // entry, and Save must still insert without one.
        keyless.Add(new MetaDataField("id", typeof(int)) { PrimaryKey = true, Automatically = true });
        Assert.True(provider.Save(connection, QueryCommandTimeout.Default, keyless, late).OK);
        // The keyless table uses the rec_insert name, so its row appears as the third row of the
        // original table.
        Assert.Equal("Cy", All(table)[2][table["name"]]);
    }

    [Fact]
    public void SavingAFetchedRecordUpdatesOnlyItsChangedValuesByKey()
    {
        // Record.Table is static state, so it is assigned before FetchEntity<Record> is called.
        Record.Table = Db.People(provider, "rec_update");
        Db.Insert(provider, Record.Table, ("Ada", 1), ("Bob", 2));
        using var connection = provider.Connection;
        var record = provider.FetchEntity<Record>(connection, QueryCommandTimeout.Default,
            new Query().SetTable(Record.Table).AddCondition(new Condition(Record.Table["name"], ConditionType.Equal, "Bob")));
        record.Values[Record.Table["name"]].Value = "Bobby";
        // Marking the key dirty checks that, while key updates are not allowed, the id stays out
        // of SET and serves only in WHERE.
        record.Values[Record.Table["id"]].IsDirty = true;

        var result = provider.Save(connection, QueryCommandTimeout.Default, Record.Table, record.Values);

        Assert.True(result.OK);
        Assert.Equal(1, result.AffectedRows);
        // Only name changed, so amount must not be written, and the text before WHERE must not
        // assign id.
        Assert.DoesNotContain("amount", result.Sql);
        Assert.DoesNotContain("id=", result.Sql.Split("WHERE")[0]);
        Assert.Equal(new object[] { "Ada", "Bobby" }, All(Record.Table).Select(r => r[Record.Table["name"]]));
        ((NpgsqlProviderFeatures)provider.Features).PrimaryKeyUpdateAllowed = true;
        var query = new Query().SetTable(Record.Table);
        Assert.Contains("SET id=", new PostgresUpdateCommand(provider, query, record.Values).BuildCommand().CommandText);
    }

    [Fact]
    public void UpdateByConditionsAndByQueryWritesEachKindOfValue()
    {
        var table = Db.People(provider, "rec_set");
        Db.Insert(provider, table, ("a", 1), ("b", null), ("c", 3));
        using var connection = provider.Connection;
        // Builds a collection with a single field set, so each update writes only that column.
        FieldValueCollection Set(string field, object value)
        {
            var values = new FieldValueCollection(table);
            values[table[field]].Value = value;
            return values;
        }
        ConditionCollection Where(string name) => new ConditionCollection(new Condition(table["name"], ConditionType.Equal, name));
        var t = QueryCommandTimeout.Default;

        // A FieldValueExpression is written as raw SQL: row 'a' holds amount 1, so amount * 10
        // leaves 10.
        Assert.Equal(1, provider.Update(connection, t, table, Where("a"), Set("amount", new FieldValueExpression("amount * 10"))).AffectedRows);
        // Row 'b' holds a null amount, so IfNull turns it into 0 and adding 5 leaves the 5 that
        // the later check expects.
        Assert.True(provider.Update(connection, t, table, Where("b"), Set("amount", new SqlExpression().IfNull(table["amount"], 0).AddValue(5))).OK);
        // A plain null is written as SQL NULL, so row 'c' reads back as DBNull.
        Assert.True(provider.Update(connection, t, table, Where("c"), Set("amount", null)).OK);
        // This is the Query overload; Concat with a column and a literal turns 'c' into 'c!'.
        Assert.True(provider.Update(connection, t, new Query { Table = table, Conditions = Where("c") }, Set("name", new SqlExpression().Concat(table["name"], "!"))).OK);
        // Concat also accepts the column wrapped in an EntityField, turning 'b' into 'b?'.
        Assert.True(provider.Update(connection, t, table, Where("b"), Set("name", new SqlExpression().Concat(new EntityField { Field = table["name"] }, "?"))).OK);
        Assert.Equal(new object[] { 10, 5, DBNull.Value }, All(table).Select(r => r[table["amount"]]));

        // id > 0 matches all three rows while still being a real condition.
        var all = new ConditionCollection(new Condition(table["id"], ConditionType.Greater, 0));
        // Passing a field itself as the value copies that column, so every row ends with amount
        // equal to its id.
        Assert.Equal(3, provider.Update(connection, t, table, all, Set("amount", table["id"])).AffectedRows);
        Assert.All(All(table), r => Assert.Equal(r[table["id"]], r[table["amount"]]));
        // ConditionValueFieldReference is another way to name the column; the rows already match,
        // so only OK is checked.
        Assert.True(provider.Update(connection, t, table, all, Set("amount", new ConditionValueFieldReference(table["id"]))).OK);
        Assert.True(provider.Update(connection, t, table, Where("a"), Set("name", new SqlExpression().Now())).OK);
        // Each name is cut to at most two characters, so only the leading "20" of the timestamp
        // written into row 'a' is compared; 'b?' and 'c!' fit whole.
        Assert.Equal(new[] { "20", "b?", "c!" }, All(table).Select(r => ((string)r[table["name"]])[..Math.Min(2, ((string)r[table["name"]]).Length)]));
        // Updates are expected to stamp LastUpdateTime on the in-memory table.
        Assert.True(table.LastUpdateTime > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void UpdateWithAJoinOrAnOrderAndLimitChangesOnlyTheChosenRows()
    {
        var table = Db.People(provider, "rec_upjoin");
        Db.Insert(provider, table, ("a", 0), ("b", 1), ("c", 2));
        var tags = new MetaDataTable(null, "rec_uptag").Add("tid", typeof(int)).Add("tag", typeof(string));
        ((MetaDataField)tags["tag"]).Length = 5;
        using var connection = provider.Connection;
        Assert.True(provider.CreateTableFromMetaData(connection, tags, true).OK);
        var tag = new FieldValueCollection(tags);
        // tid 2 points at the second inserted row, so the join update should change only that row,
        // which gives the 100 in the middle of the expected amounts.
        tag[tags["tid"]].Value = 2;
        tag[tags["tag"]].Value = "a";
        Assert.True(provider.Save(connection, QueryCommandTimeout.Default, tags, tag).OK);
        FieldValueCollection Set(int n)
        {
            var values = new FieldValueCollection(table);
            values[table["amount"]].Value = n;
            return values;
        }

        var joined = new Query { Table = table, Joins = { new Join { Column1 = table["id"], Column2 = tags["tid"] } },
            Conditions = new ConditionCollection(new Condition(tags["tag"], ConditionType.Equal, "a")) };
        var byJoin = provider.Update(connection, QueryCommandTimeout.Default, joined, Set(100));
        // The highest id with a limit of 1 selects only the last row. Postgres UPDATE has no LIMIT
        // or ORDER BY clause, yet exactly one row must change.
        var last = new Query { Table = table, Limit = new Limit { MaxRows = 1 },
            OrderBy = { new OrderByCollection.StoreOrderBy { field = table["id"], direction = OrderByDirection.Descending } } };
        var byOrder = provider.Update(connection, QueryCommandTimeout.Default, last, Set(200));

        // The provider's error text is passed as the assertion message, so a failure shows the SQL
        // error.
        Assert.True(byJoin.OK, byJoin.Error);
        Assert.Equal(1, byJoin.AffectedRows);
        Assert.True(byOrder.OK, byOrder.Error);
        Assert.Equal(1, byOrder.AffectedRows);
        Assert.Equal(new object[] { 0, 100, 200 }, All(table).Select(r => r[table["amount"]]));
    }

    [Fact]
    public void DeleteRemovesMatchingRowsAndRefusesWithoutConditions()
    {
        var table = Db.People(provider, "rec_delete");
        Db.Insert(provider, table, ("a", 1), ("b", 2), ("c", 3));
        using var connection = provider.Connection;

        // amount >= 3 matches only 'c'.
        var byQuery = provider.Delete(connection, QueryCommandTimeout.Default,
            new Query().SetTable(table).AddCondition(new Condition(table["amount"], ConditionType.GreaterOrEqual, 3)));
        var byConditions = provider.Delete(connection, QueryCommandTimeout.Default, table,
            new ConditionCollection(new Condition(table["name"], ConditionType.Equal, "a")));
        // An empty condition set would match every row, so the provider must refuse and return an
        // error result instead of running the delete.
        var unconditioned = provider.Delete(connection, QueryCommandTimeout.Default, table, new ConditionCollection());

        Assert.Equal((true, 1), (byQuery.OK, byQuery.AffectedRows));
        Assert.Equal((true, 1), (byConditions.OK, byConditions.AffectedRows));
        Assert.False(unconditioned.OK);
        Assert.NotNull(unconditioned.Error);
        Assert.Equal("b", Assert.Single(All(table))[table["name"]]);
    }

    [Fact]
    public void RolledBackInsertsAreGoneAndCommittedOnesStay()
    {
        var table = Db.People(provider, "rec_tx");
        using var connection = provider.Connection;
        void Insert(string name)
        {
            var values = new FieldValueCollection(table);
            values[table["name"]].Value = name;
            Assert.True(provider.Save(connection, QueryCommandTimeout.Default, table, values).OK);
        }

        // TransactionStart is expected to return the very connection it was given.
        Assert.Same(connection, provider.TransactionStart(connection));
        Insert("gone");
        Assert.True(provider.TransactionRollback(connection).OK);
        provider.TransactionStart(connection);
        Insert("kept");
        Insert("kept too");
        Assert.True(provider.TransactionCommit(connection).OK);

        Assert.Equal(new object[] { "kept", "kept too" }, All(table).Select(r => r[table["name"]]));
        connection.Close();
        // After Close, commit and rollback throw rather than return a failed result. Assert.Throws
        // needs the exact type, so they must throw a plain Exception.
        Assert.Throws<Exception>(() => provider.TransactionCommit(connection));
        Assert.Throws<Exception>(() => provider.TransactionRollback(connection));
    }

    [Fact]
    public void ExecuteQueryRunsStatementsWithAndWithoutParametersAndReportsFailures()
    {
        var table = Db.People(provider, "rec_exec");
        using var connection = provider.Connection;

        Assert.True(provider.ExecuteQuery(connection, "INSERT INTO rec_exec (name) VALUES ('plain')").OK);
        // The dictionary keys have no @ prefix, while the SQL names the parameters @n and @a.
        Assert.True(provider.ExecuteQuery(connection, "INSERT INTO rec_exec (name, amount) VALUES (@n, @a)",
            new Dictionary<string, object> { ["n"] = "bound", ["a"] = 4 }).OK);
        // A failing statement comes back as a result that carries the error text and the SQL
        // unchanged, not as an exception.
        var failed = provider.ExecuteQuery(connection, "INSERT INTO no_such_table VALUES (1)");

        Assert.Equal(new object[] { "plain", "bound" }, All(table).Select(r => r[table["name"]]));
        Assert.False(failed.OK);
        Assert.Contains("no_such_table", failed.Error);
        Assert.Equal("INSERT INTO no_such_table VALUES (1)", failed.Sql);
    }

    [Fact]
    public void DebugSqlLogsEachCommandWithItsParameters()
    {
        // The debug flag is read from the environment when the provider is built, so it is set
        // only around Db.Provider() and cleared right away, which keeps it out of other tests.
        Environment.SetEnvironmentVariable(PostgresProvider.EnvironmentSettingSqlDebug, "true");
        var debugging = Db.Provider();
        Environment.SetEnvironmentVariable(PostgresProvider.EnvironmentSettingSqlDebug, null);
        var log = new ListLogger();
        debugging.Logger = log;
        // The table is created after the logger is attached, so its CREATE TABLE statement shows
        // up in the log.
        var table = Db.People(debugging, "rec_debug");
        Assert.True(debugging.Settings.DebugSql);

        Db.Insert(debugging, table, ("Ada", 3));
        debugging.SchemaLogger("schema note");

        Assert.Contains(log.Messages, m => m.Contains("CREATE TABLE rec_debug"));
        // Parameters are logged by position as @parN=value.
        Assert.Contains(log.Messages, m => m.Contains("INSERT INTO rec_debug") && m.Contains("@par0=Ada") && m.Contains("@par1=3"));
        Assert.Contains("schema note", log.Messages);
    }
}
