using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models.Setting;

namespace PharmaCommon.Data
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbSet<Broker> Brokers { get; set; }
        public DbSet<DeviceParameter> DeviceParameters { get; set; }
    }
}
