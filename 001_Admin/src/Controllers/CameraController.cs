/*
 * Sets the active camera from a PUT carrying an id and a position. It wraps them as {state: {id,
 * position}} for the camera sub-state manager and echoes back the state that manager reports.
 */
using Admin.Services;
using Admin.Services.SubStateManagers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Admin.Controllers
{
    [Route("api/[controller]")]
    public class CameraController : GenericController<CameraState>
    {
        
        public CameraController(ILogger<CameraController> logger,
            IStateManager stateManager)
        {
            _logger = logger;
            _stateManager = stateManager.CameraState();
        }

        [HttpPut]
        public IActionResult SetActiveCamera(string id, float position)
        {
            _logger.LogInformation("Received this: " + id + " " + position);
            var wrappedState = JObject.FromObject(new
                {state = new { id, position }});

            _logger.LogInformation(wrappedState.ToString());
            _stateManager.SetState(wrappedState);

            return Json(_stateManager.GetState());
        }
    }
}
