/*
 * Adapts values crossing the Npgsql boundary in both directions. Outgoing parameter values have
 * unsigned integers converted to the signed type of the same width, Guids sent as uuid, Vectors
 * passed through, and DateTimes relabelled as Local. Incoming reader values get the same DateTime
 * relabelling through FixValue, which both GetFixedValue overloads and ToDictionary use.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using QuaraNo.Common;
using QuaraNo.Orm;
using NpgsqlTypes;
using Pgvector;
using Npgsql;

namespace QuaraNo.Orm.Npgsql;

public static class PostgresDataReaderExtensions
{
    public static void AddParameterWithFixedValue(this NpgsqlParameterCollection parameters, string key, object value)
    {
        // Null and DBNull skip every conversion and reach AddWithValue unchanged.
        if (value != null && value != DBNull.Value)
        {
            var type = value.GetType().NormalizeFieldType();
            var typeCode = Type.GetTypeCode(type);

            switch (typeCode)
            {
                case TypeCode.UInt16:
                    value = ConvertValue.To<short>(value);
                    break;
                case TypeCode.UInt32:
                    value = ConvertValue.To<int>(value);
                    break;
                case TypeCode.UInt64:
                    value = ConvertValue.To<long>(value);
                    break;

                // Only Guid and Vector get special handling here; any other object type breaks out
                // to the plain AddWithValue below.
                case TypeCode.Object:
                    if (type == typeof(Guid))
                    {
                        parameters.AddWithValue(key, NpgsqlDbType.Uuid, value);
                        return;
                    }
                    if (type == typeof(Vector)) {
                        parameters.AddWithValue(key, value);
                        return;
                    }

                    break;

                // Postgres is serious about DateTimeKind, so make sure it's set!
                case TypeCode.DateTime:
                    value = DateTime.SpecifyKind((DateTime)value, DateTimeKind.Local);
                    break;

            }
        }

        // Add the parameter to the collection!
        parameters.AddWithValue(key, value);
    }

    public static Dictionary<iMetaDataField, object> ToDictionary(this NpgsqlDataReader reader, Dictionary<string, iMetaDataField> fieldMapping)
    {
        var result = new Dictionary<iMetaDataField, object>();

        foreach (var kvp in fieldMapping)
        {
            // When several column names map to the same field, only the first one enumerated is
            // read and later columns are ignored.
            if (!result.ContainsKey(kvp.Value))
            {
                result.Add(kvp.Value, reader.GetFixedValue(kvp.Key));
            }
        }
        return result;
    }

    public static object GetFixedValue(this NpgsqlDataReader reader, string key)
    {
        return FixValue(reader[key]);
    }

    public static object GetFixedValue(this NpgsqlDataReader reader, int index)
    {
        return FixValue(reader[index]);
    }

    public static object FixValue(object value)
    {
        // SpecifyKind only changes the Kind flag, so a reader value of 10:00 stays 10:00, now
        // marked Local.
        if (value != null && Type.GetTypeCode(value.GetType().NormalizeFieldType()) == TypeCode.DateTime)
        {
            value = DateTime.SpecifyKind((DateTime)value, DateTimeKind.Local);
        }
        return value;
    }
}
