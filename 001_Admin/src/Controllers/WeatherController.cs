/*
 * Accepts manual weather values by PUT and maps the DTO's property names onto the keys
 * WeatherState uses. It stores the result in the weather sub-state manager and returns that
 * manager's state.
 */
using Admin.Models;
using Admin.Services;
using Admin.Services.SubStateManagers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Admin.Controllers
{
    [Route("api/[controller]")]
    public class WeatherController : GenericController<WeatherState>
    {
        public WeatherController(ILogger<WeatherController> logger,
            IStateManager stateManager)
        {
            _logger = logger;
            _stateManager = stateManager.WeatherState();
            _logger.LogInformation("WeatherController initiated");
        }
        
        [HttpPut]
        public IActionResult SetState([FromBody] WeatherStateDTO state)
        {
            System.Console.Error.WriteLine(JsonConvert.SerializeObject(state));
            // Keys are renamed on the way: temperature becomes temp, weatherID becomes id,
            // weatherImg becomes icon, and clouds keeps its name.
            var wrappedState = JObject.FromObject(new
                {state = new { }});

            // Null properties are skipped here, but WeatherState.SetState reads all four keys, so
            // a value left out of the request ends up stored as null rather than kept.
            if (state.temperature != null)
            {
                wrappedState["state"]["temp"] = state.temperature;
            }

            if (state.weatherID != null)
            {
                wrappedState["state"]["id"] = state.weatherID;
            }

            if (state.weatherImg != null)
            {
                wrappedState["state"]["icon"] = state.weatherImg;
            }

            if (state.clouds != null)
            {
                wrappedState["state"]["clouds"] = state.clouds;
            }
            
            System.Console.Error.WriteLine(wrappedState.ToString());
            _stateManager.SetState(wrappedState);
            return Json(_stateManager.GetState());
        }
    }
}
