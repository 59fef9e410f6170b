// Stands in for the weather service (current weather by city) and its weather-icon host.
// Conditions come from data/weather.json, read on each request, so edits take effect at once.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public static class Weather
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/data/2.5/weather", (string q) =>
            {
                var cities = JsonNode.Parse(File.ReadAllText(ServicesApp.DataFile("weather.json"))).AsObject();
                var city = cities.FirstOrDefault(c => string.Equals(c.Key, q?.Split(',')[0].Trim(), StringComparison.OrdinalIgnoreCase));
                if (city.Value == null)
                    return Results.Json(new { cod = "404", message = "city not found" }, statusCode: 404);
                var w = city.Value;
                return Results.Json(new JsonObject
                {
                    ["weather"] = new JsonArray(new JsonObject
                    {
                        ["id"] = w["id"]?.DeepClone(), ["main"] = w["main"]?.DeepClone(),
                        ["description"] = w["description"]?.DeepClone(), ["icon"] = w["icon"]?.DeepClone(),
                    }),
                    ["main"] = new JsonObject { ["temp"] = w["temp"]?.DeepClone() },
                    ["clouds"] = new JsonObject { ["all"] = w["clouds"]?.DeepClone() },
                    ["name"] = city.Key,
                    ["cod"] = 200,
                });
            });

            // Every icon name gets the same blank placeholder image.
            app.MapGet("/img/w/{icon}.png", (string icon) => Results.File(ServicesApp.DataFile("blank.png"), "image/png"));
        }
    }
}
