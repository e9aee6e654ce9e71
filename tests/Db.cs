using Microsoft.Extensions.Logging;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.MetaData;

// Tests share the database and Record.Table, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraNo.Orm.Npgsql.Tests;

/// <summary>Reaches the database as a caller does: settings from the POSTGRES_* variables.</summary>
static class Db
{
    public static PostgresProvider Provider()
    {
        var provider = new PostgresProvider();
        Assert.True(provider.UpdateSettingsFromEnvironment(provider.Settings), "POSTGRES_HOST is not set");
        return provider;
    }

    /// <summary>A table "name" with an identity key id, a text name and a number amount, made anew.</summary>
    public static MetaDataTable People(PostgresProvider provider, string name)
    {
        var table = new MetaDataTable(null, name)
            .Add("id", typeof(int))
            .Add("name", typeof(string))
            .Add("amount", typeof(int));
        var id = (MetaDataField)table["id"];
        id.PrimaryKey = true;
        id.Automatically = true;
        ((MetaDataField)table["name"]).Length = 40;
        using var connection = provider.Connection;
        Assert.True(provider.CreateTableFromMetaData(connection, table, true).OK);
        return table;
    }

    /// <summary>Saves one record per (name, amount) through the provider's save path.</summary>
    public static void Insert(PostgresProvider provider, iMetaDataTable table, params (string Name, int? Amount)[] rows)
    {
        using var connection = provider.Connection;
        foreach (var row in rows)
        {
            var values = new FieldValueCollection(table);
            values[table["name"]].Value = row.Name;
            values[table["amount"]].Value = row.Amount;
            Assert.True(provider.Save(connection, QueryCommandTimeout.Default, table, values).OK);
        }
    }
}

/// <summary>A caller's entity over a table.</summary>
class Record : iEntity
{
    public static iMetaDataTable Table;

    public Record()
    {
        Values = new FieldValueCollection(Table);
    }

    public iMetaDataTable MetaDataTable => Table;
    public FieldValueCollection Values { get; }
    public void ResetDirty() => Values.ResetDirty();
}

/// <summary>A caller's handle on a field.</summary>
class EntityField : iEntityField
{
    public iMetaDataField Field { get; init; }
}

/// <summary>A logger that keeps each message.</summary>
class ListLogger : ILogger
{
    public List<string> Messages { get; } = new();
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        => Messages.Add(formatter(state, exception));
}
