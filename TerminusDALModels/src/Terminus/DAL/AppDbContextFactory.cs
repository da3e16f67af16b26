/*
 * Gives EF Core design-time tools, such as migrations, a context on a SQLite file app_dev.db,
 * resolved against the working directory; args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Terminus.DAL
{
    public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
    {
        public AppDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();

            optionsBuilder.UseSqlite("Data Source=app_dev.db");

            return new AppDbContext(optionsBuilder.Options);
        }
    }
}
