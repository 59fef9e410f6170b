// Stands in for the study information system: the academic year of data/academic_year.json, and the
// timetables of data/timetables.json filtered by the request and paged by start (from 1) and take.
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public static class StudyInfo
    {
        public static void Map(WebApplication app)
        {
            // The academic year, with its autumn and spring dates, as data/academic_year.json holds it.
            app.MapGet("/api/academic/year", () =>
                Results.Text(File.ReadAllText(ServicesApp.DataFile("academic_year.json")), "application/json"));

            // Past the last timetable the page is "[]", which the caller takes as the end.
            app.MapPost("/api/timetable", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                var filter = body["filter"];
                var timetables = JsonNode.Parse(File.ReadAllText(ServicesApp.DataFile("timetables.json"))).AsArray();
                var page = timetables
                    .Where(t => Is(t["info"]["year"], filter?["academic_year"]) && Is(t["info"]["semester"], filter?["semester"])
                        && Is(t["info"]["timetable_type"], filter?["timetable_type"]))
                    .Skip((int)body["start"] - 1).Take((int)body["take"]).Select(t => t.DeepClone());
                return Results.Text(new JsonArray(page.ToArray()).ToJsonString(), "application/json");
            });
        }

        // A filter value left out of the request does not filter.
        private static bool Is(JsonNode coded, JsonNode wanted) => wanted == null || (string)coded?["code"] == (string)wanted;
    }
}
