using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;

namespace PharmaMqtt.Services
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();
            using (var scope = host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
            }
            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureServices((hostContext, services) =>
                {
                    var configuration = hostContext.Configuration;
                    services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(configuration.GetConnectionString("DefaultConnection")));
                    services.AddSingleton<IMongoDatabase>(sp => new MongoClient(configuration["MongoDb:ConnectionString"]).GetDatabase(configuration["MongoDb:DatabaseName"]));
                    services.AddSingleton(sp => sp.GetRequiredService<IMongoDatabase>().GetCollection<MqttReceive>("MqttReceive"));
                    services.AddSingleton(sp => sp.GetRequiredService<IMongoDatabase>().GetCollection<MqttPublish>("MqttPublish"));
                    services.AddScoped<MqttAlertService>();
                    services.AddScoped<MqttYearlyService>();
                    services.AddScoped<MqttMonthlyService>();
                    services.AddScoped<MqttDailyService>();
                    services.AddScoped<MqttHourlyService>();
                    services.AddScoped<MqttCurrentValueService>();
                    services.AddSingleton<MqttSendService>();
                    services.AddSingleton<MqttService>();
                    services.AddHostedService(sp => sp.GetRequiredService<MqttService>());
                });
    }
}
