/*
 * EF Core context over the MySQL database that Program.CreateHost configures. Each DbSet maps one
 * domain type to a table named after the property, so EnsureCreated makes a table such as Water,
 * the name the tests alter in raw SQL.
 */
using Domain.Models.FileUploads;
using Domain.Models.UnitEquipments;
using Domain.Models.Units;
using Domain.Models.Waters;
using Microsoft.EntityFrameworkCore;

namespace EntityFramework
{
    public class FireStationDbContext : DbContext
    {
        public FireStationDbContext(DbContextOptions<FireStationDbContext> options) : base(options)
        {
        }

        public DbSet<UploadedFile> UploadedFiles { get; set; }
        public DbSet<FileUnit> FileUnits { get; set; }
        public DbSet<Water> Water { get; set; }
        public DbSet<Domain.Models.FireMen.FireMen> FireMen { get; set; }
        public DbSet<UnitEquipment> UnitEquipments { get; set; }
        public DbSet<Unit> Units { get; set; }
        public DbSet<UnitCategory> UnitCategories { get; set; }
    }
}
