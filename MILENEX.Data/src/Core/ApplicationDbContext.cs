/*
 * Entity Framework Core context exposing Annotation records. The caller supplies its options
 * through the constructor, and OnModelCreating adds no mapping of its own.
 */
using Microsoft.EntityFrameworkCore;

namespace MILENEX.Data.Core
{
    public class ApplicationDbContext : DbContext
    {
        public DbSet<Annotation> Annotation { get; set; }

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        { }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
        }

    }
}
