using System.Collections;

namespace QuaraNo.Orm
{
    public enum WhereCondition
    {
        And,
        Or
    }

    /// <summary>
    /// The names in the second group are the same operators under the names the provider uses.
    /// IsNull and IsNotNull stay apart from Null and NotNull.
    /// </summary>
    public enum ConditionType
    {
        Like,
        EQ,
        NE,
        GreaterThan,
        GreaterThanOrEqual,
        LowerThan,
        LowerThanOrEqual,
        NotInCollection,
        InCollection,
        EmptyNull,
        Null,
        NotEmptyNull,
        NotNull,
        Match,
        NotMatch,
        IsNull,
        IsNotNull,

        Equal = EQ,
        NotEqual = NE,
        Greater = GreaterThan,
        GreaterOrEqual = GreaterThanOrEqual,
        Lower = LowerThan,
        LowerOrEqual = LowerThanOrEqual,
        NotIn = NotInCollection,
        In = InCollection,
        Regex = Match,
        RegexNot = NotMatch
    }

    public interface ICondition
    {
        /// <summary>How the condition joins the one before it.</summary>
        WhereCondition Where { get; }
        iMetaDataField MetaDataField { get; }
        ConditionType ConditionType { get; }
        object Value { get; }
        bool ConditionNeedsAdditionalValue(ConditionType conditionType);
    }

    public abstract class ConditionBase : ICondition
    {
        public WhereCondition Where { get; set; }
        public iMetaDataField MetaDataField { get; protected set; }
        public ConditionType ConditionType { get; protected set; }
        public object Value { get; protected set; }

        /// <summary>False for the null tests, which take no right-hand value.</summary>
        public bool ConditionNeedsAdditionalValue(ConditionType conditionType)
        {
            switch (conditionType)
            {
                case ConditionType.Null:
                case ConditionType.NotNull:
                case ConditionType.IsNull:
                case ConditionType.IsNotNull:
                case ConditionType.EmptyNull:
                case ConditionType.NotEmptyNull:
                    return false;
                default:
                    return true;
            }
        }
    }

    public class Condition : ConditionBase
    {
        public Condition(iMetaDataField field, ConditionType conditionType, object value)
        {
            MetaDataField = field;
            ConditionType = conditionType;
            Value = value;
        }

        /// <summary>A format whose {0} is "table.field", such as "LOWER({0})"; null when unused.</summary>
        public string FieldFormat { get; set; }
        /// <summary>A format whose {0} is the parameter, such as "LOWER({0})"; null when unused.</summary>
        public string ValueFormat { get; set; }
    }

    /// <summary>Conditions rendered together in parentheses, each joined by its own Where.</summary>
    public class ConditionCollection : ConditionBase, IEnumerable<ICondition>
    {
        private readonly List<ICondition> _conditions = new List<ICondition>();

        public ConditionCollection()
        {
        }

        public ConditionCollection(ICondition condition)
        {
            Add(condition);
        }

        public int Count => _conditions.Count;

        public ConditionCollection Add(ICondition condition)
        {
            _conditions.Add(condition);
            return this;
        }

        public IEnumerator<ICondition> GetEnumerator() => _conditions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A condition whose left-hand side is raw SQL.</summary>
    public class ConditionExpression : ConditionBase
    {
        public ConditionExpression(string field, ConditionType conditionType, object value)
        {
            Field = field;
            ConditionType = conditionType;
            Value = value;
        }

        public string Field { get; }
    }

    /// <summary>Compares two columns.</summary>
    public class ConditionFieldEqual : ConditionBase
    {
        public ConditionFieldEqual(iMetaDataField field, ConditionType conditionType, iMetaDataField fieldEqual)
        {
            MetaDataField = field;
            ConditionType = conditionType;
            MetaDataFieldEqual = fieldEqual;
        }

        public iMetaDataField MetaDataFieldEqual { get; }
    }

    /// <summary>A full-text match condition; the PostgreSQL commands do not render it.</summary>
    public class ConditionMatch : ConditionBase
    {
    }

    /// <summary>A condition value that is another column.</summary>
    public class ConditionValueFieldReference
    {
        public ConditionValueFieldReference(iMetaDataField field)
        {
            Field = field;
        }

        public iMetaDataField Field { get; }
    }

    /// <summary>A condition value that is raw SQL.</summary>
    public class ConditionValueExpression
    {
        public ConditionValueExpression(string valueExpression)
        {
            ValueExpression = valueExpression;
        }

        public string ValueExpression { get; }
    }
}
