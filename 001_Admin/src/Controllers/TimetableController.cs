/*
 * Replaces the timetable, or asks for a randomized one, through PUT requests to the timetable
 * sub-state manager. Either way it returns the resulting state.
 */
using Admin.Models;
using Admin.Services;
using Admin.Services.BackgroundJobs;
using Admin.Services.SubStateManagers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Admin.Controllers
{
    [Route("api/[controller]")]
    public class TimetableController : GenericController<TimetableState>
    {
        public TimetableController(ILogger<TimetableController> logger,
            IStateManager stateManager)
        {
            _logger = logger;
            _stateManager = stateManager.TimetableState();
            _logger.LogInformation("TimeController initiated");
        }

        [HttpPut]
        public IActionResult SetState([FromBody] TimetableStateDTO state)
        {
            // Only the data array is kept, giving {state: [{Id, Subject: [{Start, Name,
            // Name_Eng}]}]}, the shape TimetableState.SetState walks as a JArray.
            _stateManager.SetState(JObject.FromObject(new
                {state = JObject.Parse(JsonConvert.SerializeObject(state))["data"]}));
            
           
            return Content(_stateManager.GetState().ToString(), "application/json");
        }

        [HttpPut("random")]
        public IActionResult RandomizeTimetable()
        {
            // The cast holds because the constructor took _stateManager from
            // stateManager.TimetableState(), which returns a TimetableStateManager.
            var manager = (TimetableStateManager) _stateManager;
            return Json(manager.RandomizeTimetable());
        }
    }
}
