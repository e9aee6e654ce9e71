/*
 * Two settable provider flags, both off by default, governing primary key updates.
 */
namespace QuaraNo.Orm.Npgsql;

public class NpgsqlProviderFeatures : IProviderFeatures
{
    public virtual bool PrimaryKeyUpdateAllowed { get; set; } = false;
    public virtual bool PrimaryKeySchemaUpdateAllowed { get; set; } = false;
}
