/*
 * Takes a time scale and an optional time string by PUT and repackages them under the key names
 * TimeState.SetState reads. It then stores them in the time sub-state manager and returns that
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
    public class TimeController : GenericController<TimeState>
    {
        public TimeController(ILogger<TimeController> logger,
            IStateManager stateManager)
        {
            _logger = logger;
            _stateManager = stateManager.TimeState();
            _logger.LogInformation("TimeController initiated");
        }

        [HttpPut]
        public IActionResult SetState([FromBody] TimeStateDTO state)
        {
            System.Console.Error.WriteLine(JsonConvert.SerializeObject(state));
            var wrappedState = JObject.FromObject(new
                {state = new { }});
            // timeScale is an int in the DTO, so it is always written, as 0 when the request
            // leaves it out. TimeState.SetState casts this key to int and needs it to be present.
            wrappedState["state"]["timeScale"] = state.timeScale;
            if (state.timeString != null)
            {
                // The string goes under the key time, not timeString, to match what
                // TimeState.SetState reads.
                wrappedState["state"]["time"] = state.timeString;
            }
            System.Console.Error.WriteLine(wrappedState.ToString());
            _stateManager.SetState(wrappedState);
            return Json(_stateManager.GetState());
        }
    }
}
