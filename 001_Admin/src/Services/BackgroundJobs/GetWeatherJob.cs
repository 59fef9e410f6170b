/*
 * Quartz job that requests the weather endpoint with the static HttpClient from HttpJob. It hands
 * the response body to the WeatherStateManager stored in its job data.
 */
using System;
using System.Threading.Tasks;
using Quartz;

namespace Admin.Services.BackgroundJobs
{
    public class GetWeatherJob : HttpJob
    {
        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var jobData = context.JobDetail.JobDataMap;
                // WeatherStateManager.Initialize puts the manager into the JobDataMap under
                // weatherState. The endpoint comes from WEATHER_URL when that variable is set.
                var stateManager = (SubStateManagers.WeatherStateManager)jobData["weatherState"];
                var requestString = Environment.GetEnvironmentVariable("WEATHER_URL") ?? "http://api.openweathermap.org/data/2.5/weather?q=Tartu&mode=json&units=metric&APPID=YOUR_API_KEY";
                var response = await Client.GetAsync(requestString);
                // Non-success responses are dropped without notice, while exceptions are printed
                // and rethrown to Quartz.
                if (response.IsSuccessStatusCode)
                {
                    stateManager.ProcessResult(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
    }
}
