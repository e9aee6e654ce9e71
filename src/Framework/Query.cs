using System.Collections;

namespace QuaraNo.Orm
{
    /// <summary>
    /// A SELECT, UPDATE or DELETE over one table: fields, joins, conditions, grouping, order and
    /// limit. Empty Fields selects every column of the table.
    /// </summary>
    public class Query
    {
        public iMetaDataTable Table { get; set; }
        public MetaDataFieldCollection Fields { get; set; } = new MetaDataFieldCollection();
        public JoinCollection Joins { get; set; } = new JoinCollection();
        public ConditionCollection Conditions { get; set; } = new ConditionCollection();
        public GroupBy GroupBy { get; set; }
        public OrderByCollection OrderBy { get; set; } = new OrderByCollection();
        public Limit Limit { get; set; }
        public QueryOptions QueryOptions { get; set; }
        public bool SqlDebug { get; set; }

        /// <summary>A new set of parameters holding this query's parts.</summary>
        public QueryParameters Parameters => new QueryParameters
        {
            Table = Table,
            Fields = Fields,
            Joins = Joins,
            Conditions = Conditions,
            GroupBy = GroupBy,
            OrderBy = OrderBy,
            Limit = Limit,
            QueryOptions = QueryOptions
        };

        public static Query Create(QueryParameters parameters)
        {
            return new Query
            {
                Table = parameters.Table,
                Fields = parameters.Fields ?? new MetaDataFieldCollection(),
                Joins = parameters.Joins ?? new JoinCollection(),
                Conditions = parameters.Conditions ?? new ConditionCollection(),
                GroupBy = parameters.GroupBy,
                OrderBy = parameters.OrderBy ?? new OrderByCollection(),
                Limit = parameters.Limit,
                QueryOptions = parameters.QueryOptions
            };
        }

        public Query SetTable(iMetaDataTable table)
        {
            Table = table;
            return this;
        }

        public Query AddCondition(ICondition condition)
        {
            Conditions.Add(condition);
            return this;
        }

        /// <summary>Orders ascending by the field.</summary>
        public Query AddOrder(iMetaDataField field)
        {
            OrderBy.Add(new OrderByCollection.StoreOrderBy { field = field, direction = OrderByDirection.Ascending });
            return this;
        }
    }

    public class QueryParameters
    {
        public iMetaDataTable Table { get; set; }
        public MetaDataFieldCollection Fields { get; set; }
        public JoinCollection Joins { get; set; }
        public ConditionCollection Conditions { get; set; }
        public GroupBy GroupBy { get; set; }
        public OrderByCollection OrderBy { get; set; }
        public Limit Limit { get; set; }
        public QueryOptions QueryOptions { get; set; }
    }

    public class QueryOptions
    {
        /// <summary>Each column is selected under its own name instead of _fldN.</summary>
        public bool SQLDontUseUniqueAlias { get; set; }
    }

    public class Limit
    {
        /// <summary>The OFFSET.</summary>
        public int StartRow { get; set; }
        /// <summary>The LIMIT; 0 means none.</summary>
        public int MaxRows { get; set; }
    }

    public class GroupBy : List<GroupBy.Grouping>
    {
        public bool UseStrongFieldNames { get; set; } = true;

        /// <summary>Groups by the field, or by the COALESCE of the clauses when there are any.</summary>
        public class Grouping
        {
            public List<object> clauses = new List<object>();
            public iMetaDataField field;
        }
    }

    public enum OrderByDirection
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// Holds StoreOrderBy, LiteralExpression and vector-distance items, rendered in this order.
    /// </summary>
    public class OrderByCollection : IEnumerable
    {
        public List<object> Collection { get; } = new List<object>();
        public int Count => Collection.Count;
        public bool UseStrongFieldNames { get; set; } = true;

        public void Add(object item) => Collection.Add(item);

        public IEnumerator GetEnumerator() => Collection.GetEnumerator();

        /// <summary>Orders by the field, or by the COALESCE of the clauses when there are any.</summary>
        public class StoreOrderBy
        {
            public List<object> clauses = new List<object>();
            public iMetaDataField field;
            public OrderByDirection direction;
        }
    }

    /// <summary>Raw SQL, written as it is.</summary>
    public class LiteralExpression
    {
        public LiteralExpression(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public override string ToString() => Value;
    }

    public enum JoinType
    {
        Inner,
        Outer,
        Right
    }

    public enum eJoinCondition
    {
        Equal,
        NotEqual,
        Like,
        NotLike
    }

    public abstract class JoinBase
    {
        public JoinType Type { get; set; }
    }

    public class JoinCollection : List<JoinBase>
    {
        public bool IsEmpty() => Count == 0;
    }

    /// <summary>Joins the table of one column to the table of the other.</summary>
    public class Join : JoinBase
    {
        public iMetaDataField Column1 { get; set; }
        public iMetaDataField Column2 { get; set; }
        public eJoinCondition JoinCondition { get; set; }
        /// <summary>Further conditions of the ON clause; may be null.</summary>
        public ConditionCollection ConditionCollection { get; set; }
    }

    /// <summary>Joins a subquery, matching its JoinField to SubQueryField of the outer query.</summary>
    public class QueryJoin : JoinBase
    {
        public Query Query { get; set; }
        public string TableAlias { get; set; }
        public iMetaDataField JoinField { get; set; }
        public iMetaDataField SubQueryField { get; set; }
    }

    public interface IQueryConditionJoin
    {
        iMetaDataTable Table { get; }
        ICondition Condition { get; }
    }

    /// <summary>Joins a table, or a MetaDataAliasTable, on a condition.</summary>
    public class QueryConditionJoin : JoinBase, IQueryConditionJoin
    {
        public iMetaDataTable Table { get; set; }
        public ICondition Condition { get; set; }
    }

    public class DeleteDoesNotSupportJoinExpression : Exceptions.OrmException
    {
        public DeleteDoesNotSupportJoinExpression() : base("DELETE does not support joins")
        {
        }
    }
}
