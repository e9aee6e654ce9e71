/*
 * Describes one ordering term for a vector query. It holds a metadata field, a direction, a
 * pgvector embedding to compare against and the kind of distance or geometric comparison to rank
 * by. Clone copies the embedding's values into a new Vector but shares the same field reference.
 */
using System;
using System.Data;
using System.Linq;
using QuaraNo.Common.Collections;
using Npgsql;
using NpgsqlTypes;
using Pgvector;
using QuaraNo.Orm.Entities;
using QuaraNo.Common.Convert;

namespace QuaraNo.Orm.Npgsql
{
    public class EmbeddingStoreOrderBy : ICloneable
    {
        public enum OperatorType
        {
            SquaredDistance,
            SpatialDistance,
            GeometricOverlapOrIntersect,
            GeometricContained,
            SpecificDistance
        }

        public virtual iMetaDataField Field { get; set; }
        public virtual OrderByDirection Direction { get; set; }
        public virtual Vector Embedding { get; set; }
        public virtual OperatorType Operator { get; set; }

        public object Clone()
        {
            // A null embedding stays null in the copy; Direction and Operator are enum values, so
            // they are copied.
            return new EmbeddingStoreOrderBy()
            {
                Field = this.Field,
                Direction = this.Direction,
                Embedding = this.Embedding != null ? new Vector(Embedding.ToArray()) : null,
                Operator = this.Operator
            };
        }
    }
}
