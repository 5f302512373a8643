/*
 * Builds the context for dotnet-ef at design time (migrations), without starting the web host.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace XmlAktar.Yerel.Veri;

public sealed class TasarimFabrikasi : IDesignTimeDbContextFactory<YerelDbContext>
{
    public YerelDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<YerelDbContext>().UseSqlite("Data Source=yerel.db").Options);
}
