/*
 * An Entity Framework Core context on PostgreSQL through Npgsql, using the connection string
 * stored by the constructor. OnModelCreating sets the schema and column defaults, then renames
 * every mapped table and column to snake case.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace EdlModel
{
    /// <summary>The EDL database (schema EDL_APU); tables and columns are the snake_case names of the entities and their members.</summary>
    public class EdlEntities : DbContext
    {
        private readonly string connectionString;

        public EdlEntities(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbSet<LimitVersion> LimitVersions { get; set; }
        public DbSet<LimitVersionChangeState> LimitVersionChangeStates { get; set; }
        public DbSet<DispatchingQueue> DispatchingQueues { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("edl_apu");
            // Inserts take VersionId from the database sequence.
            modelBuilder.Entity<LimitVersion>().Property(l => l.VersionId).HasDefaultValueSql("nextval('edl_apu.limit_version_version_id_seq')");
            // Registering DrawdownVersion here puts it in the model even though it has no DbSet.
            modelBuilder.Entity<DrawdownVersion>().Property(d => d.DrawdownVersionStateId).HasDefaultValue(1);

            // Runs after the entity configuration above, so every entity type in the model is
            // renamed, including DrawdownVersion.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                entity.SetTableName(SnakeCase(entity.ClrType.Name));
                foreach (var property in entity.GetProperties())
                    property.SetColumnName(SnakeCase(property.Name));
            }
        }

        private static string SnakeCase(string name)
        {
            // Adds an underscore before a capital that follows a lowercase letter or digit, e.g.
            // "LimitVersionChangeState" becomes "limit_version_change_state" and "IdQueue" becomes
            // "id_queue".
            return Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
        }
    }
}
