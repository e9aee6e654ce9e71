/*
 * Turns a Query into a PostgreSQL DELETE on the query's table, with a WHERE clause built from its
 * conditions by the shared base-class parser, which adds any parameters to the same command.
 */
using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm.Npgsql
{
    public class PostgresDeleteCommand : PostgresSqlCommandBase
    {
        public PostgresDeleteCommand()
        {
        }

        public PostgresDeleteCommand(Query query)
        {
            this.Query = query;
        }

        public override global::Npgsql.NpgsqlCommand BuildCommand()
        {
            var cm = new global::Npgsql.NpgsqlCommand();

            var sql = new System.Text.StringBuilder();

            // Joins are refused before any SQL is written, because the statement names only the
            // one table.
            if (!this.Query.Joins.IsEmpty())
            {
                throw new DeleteDoesNotSupportJoinExpression();
            }
            sql.Append("DELETE FROM ")
                .Append(this.Quote(this.Query.Table));

            string whereclause = ParseConditions(cm, this.Query.Conditions);

            // With no conditions the statement has no WHERE and removes every row of the table.
            if (!string.IsNullOrEmpty(whereclause))
            {
                sql.Append(" WHERE ")
                    .Append(whereclause);
            }
            cm.CommandText = sql.ToString();
            return cm;
        }
    }
}
