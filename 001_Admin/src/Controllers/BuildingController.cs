/*
 * Accepts a building layout of rooms for two floors by HTTP PUT and stores it in the building
 * sub-state manager, then answers with the state that manager reports. Reading the state and
 * switching modes come from GenericController.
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
    public class BuildingController : GenericController<BuildingState>
    {
        public BuildingController(ILogger<CameraController> logger,
            IStateManager stateManager)
        {
            _logger = logger;
            _stateManager = stateManager.BuildingState();
            _logger.LogInformation("BuildingController initiated");
        }
        
        [HttpPut]
        public IActionResult SetState([FromBody] BuildingStateDTO state)
        {
            // The DTO is turned into JSON text and parsed back into a JObject, then wrapped as
            // {state: {firstFloor, secondFloor}}, the envelope the sub-state SetState methods
            // read.
            _stateManager.SetState(JObject.FromObject(new
                {state = JObject.Parse(JsonConvert.SerializeObject(state))}));
            return Content(_stateManager.GetState().ToString(), "application/json");
        }
    }
}
