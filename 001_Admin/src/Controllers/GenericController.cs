/*
 * Shared base for the state controllers. Each subclass constructor fills _logger and
 * _stateManager, and these actions then read that manager's state or switch it between its manual
 * and automatic variants.
 */
using Admin.Services.SubStateManagers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Admin.Controllers
{
    public abstract class GenericController<TState> : Controller where TState : ISubState
    {
        protected ILogger _logger;
        protected SubStateManager<TState> _stateManager;
        
        public IActionResult Index()
        {
            var state = _stateManager.GetState();
            _logger.LogInformation("Index called " + typeof(TState));
            return Content(state.ToString(), "application/json");
        }
        /// <summary>
        /// With the subclass route this answers e.g. PUT api/time/mode?state=manual. The null check
        /// runs first so Equals is never called on null, and the comparison is case-sensitive, so
        /// "Manual" gets the second BadRequest.
        /// </summary>
        [HttpPut("mode")]
        public IActionResult SwitchState(string state)
        {
            if (state == null)
            {
                return BadRequest("State was not provided, try 'manual' or 'automatic'");
            }
            
            if (state.Equals("manual") || state.Equals("automatic"))
            {
                _stateManager.SetActiveState(state);
                return Json(_stateManager.GetState());
            }
            return BadRequest("Currently only 'manual' and 'automatic' are supported");
        }
        
    }
}
