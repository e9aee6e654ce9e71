// Saves, queries, updates and deletes a few records through the PostgreSQL provider.
using QuaraNo.Orm;
using QuaraNo.Orm.MetaData;
using QuaraNo.Orm.Npgsql;

var provider = new PostgresProvider();
// Without the connection settings from the environment nothing below can connect, so the example
// stops here with exit code 1.
if (!provider.UpdateSettingsFromEnvironment(provider.Settings))
{
    Console.Error.WriteLine("Set POSTGRES_HOST, POSTGRES_DB, POSTGRES_USER and POSTGRES_PASSWORD first.");
    return 1;
}
Console.WriteLine($"PostgreSQL {provider.GetServerVersion()}");

var table = new MetaDataTable(null, "example_fruit").Add("id", typeof(int)).Add("name", typeof(string)).Add("amount", typeof(int));
var id = (MetaDataField)table["id"];
// The key is generated by the database, so the inserts below leave it unset. Each Save then marks
// it as read back, which is what later turns a second Save into an update.
id.PrimaryKey = id.Automatically = true;
((MetaDataField)table["name"]).Length = 40;

using var connection = provider.Connection;
var ok = true;
// Records every failure in ok but lets the run continue, so later steps still print and the exit
// code is 1 if any step failed.
ProviderResult Check(ProviderResult result)
{
    ok &= result.OK;
    if (!result.OK)
        Console.Error.WriteLine($"Failed: {result.Error}");
    return result;
}

void Print(string title, Query query)
{
    Console.WriteLine(title);
    foreach (var row in provider.FetchData(connection, query))
        Console.WriteLine($"  {row[table["id"]]} {row[table["name"]]} {row[table["amount"]]}");
}

Check(provider.CreateTableFromMetaData(connection, table, true));

var records = new List<FieldValueCollection>();
foreach (var (name, amount) in new[] { ("apple", 3), ("pear", 5), ("plum", 8) })
{
    var values = new FieldValueCollection(table);
    values[table["name"]].Value = name;
    values[table["amount"]].Value = amount;
    Check(provider.Save(connection, QueryCommandTimeout.Default, table, values));
    records.Add(values);
}
Print("Amount above 4, by name:", new Query().SetTable(table)
    .AddCondition(new Condition(table["amount"], ConditionType.Greater, 4)).AddOrder(table["name"]));

// A saved record keeps its key, so saving it again updates that row.
records[0][table["amount"]].Value = 13;
Console.WriteLine($"Updated {Check(provider.Save(connection, QueryCommandTimeout.Default, table, records[0])).AffectedRows} row(s)");
var deleted = provider.Delete(connection, QueryCommandTimeout.Default, table,
    new ConditionCollection(new Condition(table["name"], ConditionType.Equal, "pear")));
Console.WriteLine($"Deleted {Check(deleted).AffectedRows} row(s)");

Print("Now:", new Query().SetTable(table).AddOrder(table["id"]));
return ok ? 0 : 1;
