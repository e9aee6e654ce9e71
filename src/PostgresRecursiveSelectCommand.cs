/*
 * Builds a PostgreSQL WITH RECURSIVE query that walks a table whose rows point at other rows of
 * the same table. The anchor rows are those whose key field equals one parameter. Each recursive
 * step joins the table to the rows found so far, matching the earlier level's parentField value
 * against childField. Each result row carries sl_fld (the selected field), ky_fld (parentField)
 * and pk_fld (childField). An optional extra condition is rewritten onto each table alias and
 * added to both halves: with AND in the anchor and as WHERE in the recursive part.
 */
using System;
using System.Text;
using QuaraNo.Common.Convert;
using QuaraNo.Orm.Entities;
using QuaraNo.Common.Collections;
using System.Data.Common;

namespace QuaraNo.Orm.Npgsql
{
    public class PostgresRecursiveSelectCommand:PostgresSqlCommandBase
    {
        public PostgresRecursiveSelectCommand(PostgresProvider provider)
        {
            this._provider = provider;
        }

        /// <summary>
        /// keyField serves as selected, key and parent field, and pkField as the child field.
        /// </summary>
        public virtual global::Npgsql.NpgsqlCommand RecursiveListCommand(iMetaDataField keyField,iMetaDataField pkField, object keyValue) {
            return RecursiveListCommand(keyField, keyField, keyField, pkField, keyValue);
        }
        public virtual global::Npgsql.NpgsqlCommand RecursiveListCommand(iMetaDataField selectedField,iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue)
        {
            return RecursiveListCommand(selectedField, keyField, parentField, childField, keyValue, null);
        }
        public virtual global::Npgsql.NpgsqlCommand RecursiveListCommand(iMetaDataField selectedField,iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField,object keyValue, QuaraNo.Orm.ICondition additionalCondition)
        {
            var cm = new global::Npgsql.NpgsqlCommand();

            var sql = new System.Text.StringBuilder();

            // parentField and childField must have the same Parent; otherwise an exception is
            // thrown before any SQL is built.
            if (childField.Parent != parentField.Parent)
            {
                throw new System.Exception("RecursiveList requires 2 fields of the same table");
            }

            // The key value is added once, and its parameter name is used in the anchor WHERE.
            var parameterName = AddParameter(cm, keyValue);

            var parentTableAlias = "parentTbl";
            var childTableAlias = "childTbl";
            var keyFieldAlias = "ky_fld";
            var ancestorAlias = "o";
            // Each alias table lets the extra condition be rewritten to refer to that half's table
            // alias.
            var parentTableMetaDataAliasTable = new MetaDataAliasTable(parentTableAlias, parentField.Parent);
            var childTableMetaDataAliasTable = new MetaDataAliasTable(childTableAlias, childField.Parent);

            // For example, an anchor row with ky_fld 7 makes the next level the rows whose
            // childField is 7; their parentField values then select the level after that.
            sql.AppendLine("WITH RECURSIVE ancestor AS (")
                .AppendLine($"\tSELECT {Quote(parentTableAlias, selectedField)} as sl_fld, {Quote(parentTableAlias, parentField)} as {keyFieldAlias}, {Quote(parentTableAlias, childField)} as pk_fld FROM {Quote(parentField.Parent)} as {parentTableAlias} WHERE {Quote(keyField)} = {parameterName}")
                .AppendLine(ParseConditionsWithAliasToSql(cm, additionalCondition, parentTableMetaDataAliasTable) ?? string.Empty)
                .AppendLine($"\tUNION ALL")
                .AppendLine($"\tSELECT {Quote(childTableAlias, selectedField)} as sl_fld, {Quote(childTableAlias, parentField)} as {keyFieldAlias}, {Quote(childTableAlias, childField)} as pk_fld")
                .AppendLine($"\tFROM {Quote(childField.Parent)} {childTableAlias}")
                .AppendLine($"\tINNER JOIN ancestor {ancestorAlias}")
                .AppendLine($"\t\tON {Quote(ancestorAlias, keyFieldAlias)}={Quote(childTableAlias, childField)}")
                .AppendLine(ParseWhereConditionsWithAliasToSql(cm, additionalCondition, childTableMetaDataAliasTable) ?? string.Empty)
                .AppendLine(")")
                .AppendLine("SELECT * FROM ancestor;");

            cm.CommandText = sql.ToString();
            return cm;
        }

        /// <summary>
        /// Used for the recursive half, which has no WHERE of its own; a null condition gives null,
        /// which the caller's ?? turns into an empty line.
        /// </summary>
        protected virtual string ParseWhereConditionsWithAliasToSql(global::Npgsql.NpgsqlCommand command, ICondition condition, iMetaDataTable alias) 
        {
            if (condition == null) { return null; } 
            ICondition rewrittenCondition = RewriteConditionsToAliasTable(condition, alias);
            string conditionString = ParseConditionToString(command, rewrittenCondition);
            if (conditionString != null && conditionString.Length > 0) { return " WHERE " + conditionString; }
            return "";
        }

        /// <summary>
        /// Used for the anchor half, whose WHERE already exists, so the condition is joined with
        /// AND.
        /// </summary>
        protected virtual string ParseConditionsWithAliasToSql(global::Npgsql.NpgsqlCommand command, ICondition condition, iMetaDataTable alias) 
        {
            if (condition == null) { return null; } 
            ICondition rewrittenCondition = RewriteConditionsToAliasTable(condition, alias);
            string conditionString = ParseConditionToString(command, rewrittenCondition);
            if (conditionString != null && conditionString.Length > 0) { return " AND " + conditionString; }
            return "";
        }
        /// <summary>
        /// A collection is rendered by the collection parser and a single condition on its own;
        /// null gives null.
        /// </summary>
        protected virtual string ParseConditionToString(global::Npgsql.NpgsqlCommand command, ICondition conditions)
        {
            if (conditions is ConditionCollection)
            {
                return ParseConditions(command, (ConditionCollection)conditions);
            }
            else if (conditions != null)
            {
                return ParseCondition(command, conditions);
            }
            return null;
        }

    }
}
