// Stands in for the outside servers that the Admin and the visualization call: the weather service
// and its icon host, the IoT platform's notification endpoint and the study information system.
using System;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Builder;

namespace Services
{
    public static class ServicesApp
    {
        /// <summary>
        /// Builds the web program; BAYEUX_TIMEOUT_SECONDS (setting or env var, default 25) is how long a
        /// /meta/connect is held open without events.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var timeout = double.Parse(app.Configuration["BAYEUX_TIMEOUT_SECONDS"] ?? "25", CultureInfo.InvariantCulture);
            Weather.Map(app);
            new Notifications(TimeSpan.FromSeconds(timeout)).Map(app);
            StudyInfo.Map(app);
            return app;
        }

        /// <summary>Data files are copied next to the program, so they are found from any directory.</summary>
        public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
    }
}
