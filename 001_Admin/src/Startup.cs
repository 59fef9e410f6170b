/*
 * Configures the web host. The constructor logs where the Kestrel certificates are configured and
 * whether their files and passwords are present. ConfigureServices registers MVC, the Angular
 * build output and the two display services, and Configure builds the request pipeline. The
 * communicator and the state manager are created eagerly inside ConfigureServices, so the
 * scheduler, the building handshake and the TCP listener all start while services are being
 * registered, before the web host runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Admin.Services;
using System.Net.Http;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Admin
{
    public class Startup
    {
        readonly ILogger<VisualizationCommunicator> _visualizationLogger;
        readonly ILogger<StateManager> _stateLogger;

        public Startup(IConfiguration configuration, ILogger<Startup> logger, ILogger<VisualizationCommunicator> visualizationLogger, ILogger<StateManager> stateLogger)
        {
            Configuration = configuration;
            _visualizationLogger = visualizationLogger;
            _stateLogger = stateLogger;

            // An unset path is logged as empty and skips the file check.
            var defaultCertPath = configuration.GetSection("Kestrel:Certificates:Default:Path").Value;
            logger.LogInformation("Kestrel Default cert path: " + defaultCertPath);
            if (!string.IsNullOrEmpty(defaultCertPath))
            {
                if (File.Exists(defaultCertPath))
                {
                    logger.LogInformation("Default Cert file exists");
                }
                else
                {
                    logger.LogInformation("Default Cert file does NOT exist!");
                }
            }

            // Logs only whether a password is set, never its value.
            logger.LogInformation("Kestrel Default cert pass set: " + !string.IsNullOrEmpty(configuration.GetSection("Kestrel:Certificates:Default:Password").Value));

            var developmentCertPath = configuration.GetSection("Kestrel:Certificates:Development:Path").Value;
            logger.LogInformation("Kestrel Development cert path: " + developmentCertPath);
            if (!string.IsNullOrEmpty(developmentCertPath))
            {
                if (File.Exists(developmentCertPath))
                {
                    logger.LogInformation("Development Cert file exists");
                }
                else
                {
                    logger.LogInformation("Development Cert file does NOT exist!");
                }
            }
            logger.LogInformation("Kestrel Development cert pass set: " + !string.IsNullOrEmpty(configuration.GetSection("Kestrel:Certificates:Development:Password").Value));
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Endpoint routing is turned off so that the UseMvc route table in Configure can be
            // used; AddNewtonsoftJson makes controllers use Json.NET, the same library as the
            // state code.
            services.AddMvc(options => options.EnableEndpointRouting = false).AddNewtonsoftJson().SetCompatibilityVersion(Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_2_1);

            // In production, the Angular files will be served from this directory
            services.AddSpaStaticFiles(configuration =>
            {
                configuration.RootPath = "ClientApp/dist";
            });

            // Built by hand rather than by the container so that the state manager gets this same
            // communicator instance, which it registers itself with; both are then added as
            // ready-made singletons.
            VisualizationCommunicator tcpCommunicator = new VisualizationCommunicator(_visualizationLogger);
            StateManager stateManager = new StateManager(_stateLogger, tcpCommunicator);
            services.AddSingleton<IVisualizationCommunicator>(tcpCommunicator);
            services.AddSingleton<IStateManager>(stateManager);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside development, unhandled exceptions are re-executed at /Error and HSTS
                // headers are sent.
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseStaticFiles();
            app.UseSpaStaticFiles();

            app.UseMvc(routes =>
            {
                // For example, "api" alone goes to the Weather controller's Index action, and
                // "api/Weather/Index/3" passes 3 as id.
                routes.MapRoute(
                    name: "default",
                    template: "api/{controller=Weather}/{action=Index}/{id?}");
            });
            // Registered last, so requests that no earlier middleware handled fall through to the
            // single-page app.
            app.UseSpa(spa =>
            {
                // To learn more about options for serving an Angular SPA from ASP.NET Core,
                // see https://go.microsoft.com/fwlink/?linkid=864501

                spa.Options.SourcePath = "ClientApp";

                if (env.IsDevelopment())
                {
                    // In development, the app's files come from a separately running development
                    // server instead of the built output.
                    spa.UseProxyToSpaDevelopmentServer("http://localhost:8080");
                }
            });
        }
    }
}
