using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace Admin
{
    /// <summary>
    /// Starts the web host, which builds Startup with its loggers.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateWebHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// Only this builder hands Startup's constructor the ILogger arguments it takes.
        /// </summary>
        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args).UseStartup<Startup>();
    }
}
