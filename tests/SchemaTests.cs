/*
 * Covers the provider's schema side against a live database: settings taken from the environment,
 * connection checks, table creation for every mapped CLR type, reading layouts back, column and
 * index changes, table modification time, and the helpers that normalize and compare types.
 * AllTypes supplies one column per mapped type. Reading it back through GetSchema shows how each
 * type is stored. Read reloads a table's layout after each change so later assertions see the
 * database's state.
 */
using Pgvector;
using QuaraNo.Orm.Exceptions;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm.Npgsql.Tests;

public class SchemaTests
{
    readonly PostgresProvider provider = Db.Provider();

    /// <summary>
    /// An enum column type; the tests expect it to be stored and read back as int.
    /// </summary>
    enum Kind { Small, Large }

    /// <summary>
    /// Every field starts with Length 1, so letter reads back with length 1; name gets 40 and NOT
    /// NULL, which GetSchema must report back.
    /// </summary>
    MetaDataTable AllTypes()
    {
        var table = new MetaDataTable(null, "schema_types");
        foreach (var (name, type) in new[] { ("id", typeof(int)), ("name", typeof(string)), ("body", typeof(string)), ("letter", typeof(char)),
            ("flag", typeof(bool)), ("at", typeof(DateTime)), ("tiny", typeof(byte)), ("small", typeof(short)), ("price", typeof(decimal)),
            ("ratio", typeof(double)), ("big", typeof(long)), ("uid", typeof(Guid)), ("kind", typeof(Kind)) })
            table.Add(new MetaDataField(name, type) { Length = 1 });
        ((MetaDataField)table["id"]).PrimaryKey = ((MetaDataField)table["id"]).Automatically = true;
        ((MetaDataField)table["name"]).Length = 40;
        ((MetaDataField)table["name"]).NotNull = true;
        ((MetaDataField)table["body"]).Length = 401;
        return table;
    }

    [Fact]
    public void SettingsComeFromTheEnvironmentAndTheConnectionAnswers()
    {
        // The value "kept" shows whether UpdateSettingsFromEnvironment rewrote the connection
        // string.
        var settings = new Entities.EntityProviderHandlerSettings { ConnectionString = "kept" };
        var host = Environment.GetEnvironmentVariable(PostgresProvider.EnvironmentSettingHost);
        // With the host variable cleared, the call returns false and leaves the string alone; the
        // saved host is restored right after for the rest of the test.
        Environment.SetEnvironmentVariable(PostgresProvider.EnvironmentSettingHost, null);
        Assert.False(provider.UpdateSettingsFromEnvironment(settings));
        Environment.SetEnvironmentVariable(PostgresProvider.EnvironmentSettingHost, host);
        Assert.Equal("kept", settings.ConnectionString);
        // A port variable next to the restored host makes it rebuild the string with Server= and
        // Port=; the variable is cleared straight after.
        Environment.SetEnvironmentVariable("POSTGRES_PORT", "5433");
        Assert.True(provider.UpdateSettingsFromEnvironment(settings));
        Environment.SetEnvironmentVariable("POSTGRES_PORT", null);
        Assert.Contains("Server=" + host, settings.ConnectionString);
        Assert.Contains("Port=5433", settings.ConnectionString);

        Assert.Equal(Environment.GetEnvironmentVariable("POSTGRES_DB"), provider.DatabaseName);
        Assert.True(provider.TestConnection().OK);
        Assert.Equal(15, provider.GetServerVersion().Major);
        // GetServerVersion and ServerVersion return the same instance, so the version object is
        // kept rather than rebuilt on each call.
        Assert.Same(provider.GetServerVersion(), provider.ServerVersion);
        var wrong = new PostgresProvider();
        // A wrong password appended to the working string must make TestConnection report failure
        // as a result, not throw.
        wrong.Settings.ConnectionString = provider.ConnectionString + ";Password=wrong";
        var failed = wrong.TestConnection();
        Assert.False(failed.OK);
        Assert.NotNull(failed.Error);
        // UseVectorExtension follows AdditionalSettings; no connection is needed to read it.
        wrong.Settings.AdditionalSettings[PostgresProvider.SettingUseVectorExtension] = true;
        Assert.True(wrong.UseVectorExtension);
    }

    [Fact]
    public void CreateTableMapsEveryFieldTypeAndChecksItsInput()
    {
        using var connection = provider.Connection;
        var table = AllTypes();

        Assert.True(provider.CreateTableFromMetaData(connection, table, true).OK);
        // Creating the same table a second time with the same flag must also succeed.
        Assert.True(provider.CreateTableFromMetaData(connection, table, true).OK);

        // The column name 'when' is expected to be refused with a plain Exception.
        var reserved = new MetaDataTable(null, "schema_reserved").Add("when", typeof(int));
        Assert.Throws<Exception>(() => provider.CreateTableFromMetaData(connection, reserved, true));
        // A table with no fields gives a failed result with an error instead of throwing.
        var empty = provider.CreateTableFromMetaData(connection, new MetaDataTable(null, "schema_empty"), false);
        Assert.False(empty.OK);
        Assert.NotNull(empty.Error);
        // A table flagged SystemTable can't be dropped and raises its own exception type.
        Assert.Throws<DroppingSystemTablesNotAllowedOrmException>(() => provider.DropTable(connection, new MetaDataTable(null, "pg_class") { SystemTable = true }));
        // From here on DisableSchemaUpdates makes both create and drop throw; the setting lives
        // only on this test's provider.
        provider.DisableSchemaUpdates = true;
        Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.CreateTableFromMetaData(connection, table, true));
        Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.DropTable(connection, table));
    }

    [Fact]
    public void GetSchemaReadsBackTheLayoutAndIndexes()
    {
        using var connection = provider.Connection;
        provider.CreateTableFromMetaData(connection, AllTypes(), true);

        // Only a name is passed in; the layout comes entirely from the database.
        var read = provider.GetSchema(connection, new MetaDataTable(null, "schema_types"));

        Assert.Equal(new[] { "id", "name", "body", "letter", "flag", "at", "tiny", "small", "price", "ratio", "big", "uid", "kind" }, read.Select(f => f.Name));
        // The read-back types show the stored mapping: char becomes string, byte, short and the
        // enum become int, and DateTime comes back nullable.
        Assert.Equal(new[] { typeof(int), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(DateTime?), typeof(int), typeof(int),
            typeof(decimal), typeof(double), typeof(long), typeof(Guid), typeof(int) }, read.Select(f => f.FieldType));
        Assert.Equal(40ul, read["name"].Length);
        Assert.Equal(1ul, read["letter"].Length);
        Assert.True(read["name"].NotNull);
        Assert.False(read["letter"].NotNull);
        // The auto-increment key is reported as the table's PrimaryKey, and its index is listed
        // under "pkey".
        Assert.Same(read["id"], read.PrimaryKey);
        Assert.True(read["id"].Automatically);
        Assert.Equal(eMetaDataIndexType.Primary, read.Indexes["pkey"].Type);
        // A missing table gives null, not an empty table.
        Assert.Null(provider.GetSchema(connection, new MetaDataTable(null, "schema_missing")));
        Assert.Contains("schema_types", provider.GetTableNames(connection));
    }

    /// <summary>
    /// Reloads a table's current layout from the database; used after each change so the next step
    /// works on fresh metadata.
    /// </summary>
    MetaDataTable Read(System.Data.IDbConnection connection, string name) => (MetaDataTable)provider.GetSchema(connection, new MetaDataTable(null, name));

    [Fact]
    public void ColumnsAreAddedAlteredRenamedAndDropped()
    {
        Db.People(provider, "schema_columns");
        using var connection = provider.Connection;
        var table = Read(connection, "schema_columns");

        Assert.True(provider.MetaDataAddField(connection, table, new MetaDataField("note", typeof(string)) { Length = 20 }).OK);
        // Adding a field whose name already exists is expected to succeed and widen name to 60
        // rather than fail.
        Assert.True(provider.MetaDataAddField(connection, table, new MetaDataField("name", typeof(string)) { Length = 60 }).OK);
        // The alter works on a fresh read and turns amount into a NOT NULL long.
        Assert.True(provider.MetaDataAlterField(connection, Read(connection, "schema_columns"), new MetaDataField("amount", typeof(long)) { NotNull = true }).OK);
        // The rename uses the older table object, which already holds 'note' from the add.
        Assert.True(provider.MetaDataFieldRename(connection, table, table["note"], "remark").OK);
        table = Read(connection, "schema_columns");
        Assert.Equal((60ul, 20ul), (table["name"].Length, table["remark"].Length));
        Assert.Equal((typeof(long), true), (table["amount"].FieldType, table["amount"].NotNull));
        // A name containing a space is refused by exception.
        Assert.Throws<OrmFieldNameNotAllowedException>(() => provider.MetaDataFieldRename(connection, table, table["name"], "bad name"));

        Assert.True(provider.MetaDataDropField(connection, table, table["remark"]).OK);
        // Several fields can be dropped in one call, leaving only id.
        Assert.True(provider.MetaDataDropField(connection, table, new MetaDataFieldCollection().Add(table["name"]).Add(table["amount"])).OK);
        Assert.Equal(new[] { "id" }, Read(connection, "schema_columns").Select(f => f.Name));
        // Dropping a field the table lacks throws a plain Exception rather than returning a failed
        // result.
        Assert.Throws<Exception>(() => provider.MetaDataDropField(connection, table, new MetaDataFieldCollection().Add(new MetaDataField("x", typeof(int)))));
    }

    [Fact]
    public void IndexesAreAddedListedAndDroppedButNeverThePrimaryOne()
    {
        var table = Db.People(provider, "schema_idx");
        using var connection = provider.Connection;
        // Builds a one-column index definition on this table.
        MetaDataIndex Index(string name, eMetaDataIndexType type, string column) => new() { Name = name, Type = type, List = { table[column] } };

        // Both Add overloads, with and without a connection, are checked.
        Assert.True(provider.Indexes.Add(table, Index("ix_name", eMetaDataIndexType.Normal, "name")).OK);
        Assert.True(provider.Indexes.Add(connection, table, Index("ux_amount", eMetaDataIndexType.Unique, "amount")).OK);
        // A primary index can't be added through Indexes.Add.
        Assert.False(provider.Indexes.Add(table, Index("pkey", eMetaDataIndexType.Primary, "id")).OK);
        var indexes = provider.Indexes.GetIndexes(table);

        // Three indexes: the two just added plus the primary key index "pkey".
        Assert.Equal(3, indexes.Count);
        Assert.Equal(eMetaDataIndexType.Normal, indexes["ix_name"].Type);
        Assert.Equal(eMetaDataIndexType.Unique, indexes["ux_amount"].Type);
        // Index columns resolve to the same field objects as the table's own fields.
        Assert.Same(table["amount"], indexes["ux_amount"].List.Single());
        // The primary index can't be dropped either.
        Assert.False(provider.Indexes.Drop(table, indexes["pkey"]).OK);
        Assert.True(provider.Indexes.Drop(table, indexes["ix_name"]).OK);
        // Looking up a dropped name gives null rather than throwing.
        Assert.True(provider.IndexProvider.GetIndexes(connection, table)["ix_name"] == null);
        Assert.True(provider.Indexes.Drop(connection, table, indexes["ux_amount"]).OK);
        Assert.Equal(1, provider.Indexes.GetIndexes(connection, table).Count);
    }

    [Fact]
    public void TableModifiedDateTimeReadsTheNewestValueOfTheLastmodIndex()
    {
        var table = new MetaDataTable(null, "schema_mod").Add("id", typeof(int)).Add("changed", typeof(DateTime));
        ((MetaDataField)table["id"]).PrimaryKey = ((MetaDataField)table["id"]).Automatically = true;
        using var connection = provider.Connection;
        provider.CreateTableFromMetaData(connection, table, true);
        // The index on 'changed' is named with lastmod; the test expects TableModifiedDateTime to
        // find the column through it.
        provider.Indexes.Add(table, new MetaDataIndex { Name = "schema_mod_ix_lastmod", Type = eMetaDataIndexType.Normal, List = { table["changed"] } });
        var newest = new DateTime(2026, 5, 6, 7, 8, 9);
        // The newest value is inserted in the middle, so the result must be the maximum and not
        // the last row written.
        foreach (var changed in new[] { newest.AddDays(-3), newest, newest.AddDays(-1) })
        {
            var values = new FieldValueCollection(table);
            values[table["changed"]].Value = changed;
            Assert.True(provider.Save(connection, QueryCommandTimeout.Default, table, values).OK);
        }
        // Given the in-memory table the method returns DateTime.MinValue; given the schema read
        // back from the database, with its indexes, it returns the newest value.
        Assert.Equal(DateTime.MinValue, provider.TableModifiedDateTime(connection, table));

        Assert.Equal(newest, provider.TableModifiedDateTime(connection, provider.GetSchema(connection, table)));
    }

    [Fact]
    public void FieldTypesAreNormalizedAndCompared()
    {
        // Builds a field with an optional length for the pure type checks below.
        MetaDataField F(string name, Type type, ulong length = 0) => new(name, type) { Length = length };

        // NormalizeFieldType maps the enum and nullable uint to int, float to double, char to
        // string, sbyte to byte, strips Nullable from DateTime, keeps Guid and Vector, and returns
        // null for object.
        Assert.Equal(new[] { typeof(int), typeof(int), typeof(double), typeof(string), typeof(byte), typeof(DateTime), typeof(Guid), typeof(Vector), null },
            new[] { typeof(Kind), typeof(uint?), typeof(float), typeof(char), typeof(sbyte), typeof(DateTime?), typeof(Guid), typeof(Vector), typeof(object) }.Select(provider.NormalizeFieldType));
        Assert.True(provider.AcceptTypeForField(F("a", typeof(int)), typeof(long)));
        Assert.False(provider.AcceptTypeForField(F("a", typeof(int)), typeof(Uri)));
        // NormalizeTypeFieldType uses a different mapping: byte goes to short and ulong to long.
        Assert.Equal(new[] { typeof(short), typeof(int), typeof(string), typeof(long) },
            new[] { F("a", typeof(byte)), F("a", typeof(Kind)), F("a", typeof(char)), F("a", typeof(ulong)) }.Select(provider.NormalizeTypeFieldType));
        Assert.Throws<NotImplementedException>(() => provider.NormalizeTypeFieldType(F("a", typeof(Uri))));
        // CompareFields ignores name case and signedness, but a different length, name or NOT
        // NULL, or an enum against an int, counts as a mismatch.
        Assert.True(provider.CompareFields(F("a", typeof(int)), F("A", typeof(uint))));
        Assert.False(provider.CompareFields(F("a", typeof(string), 10), F("a", typeof(string), 20)));
        Assert.False(provider.CompareFields(F("a", typeof(int)), F("b", typeof(int))));
        Assert.False(provider.CompareFields(F("a", typeof(int)), new MetaDataField("a", typeof(int)) { NotNull = true }));
        Assert.False(provider.CompareFields(F("a", typeof(int)), F("a", typeof(Kind))));
        // Join conditions use the case-insensitive regex operator for Like without the leading
        // space that ConditionTypeToString adds.
        Assert.Equal(new[] { "=", "!=", "~* ", "!~* " }, new[] { eJoinCondition.Equal, eJoinCondition.NotEqual, eJoinCondition.Like, eJoinCondition.NotLike }.Select(PostgresProvider.JoinConditionToString));
        Assert.Equal(new[] { "=", "<>", " IS NULL ", " IS NOT NULL ", " ~* ", " IN " },
            new[] { ConditionType.Equal, ConditionType.NotEqual, ConditionType.IsNull, ConditionType.NotNull, ConditionType.Regex, ConditionType.In }.Select(provider.ConditionTypeToString));
        // EmptyNull has no mapping and throws.
        Assert.Throws<Exception>(() => provider.ConditionTypeToString(ConditionType.EmptyNull));
    }
}
