using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

namespace Admin.Services.SubStateManagers
{
    /// <summary>
    /// Time state with no automatic source. The automatic state keeps its defaults until
    /// it is set manually.
    /// </summary>
    public class TimeStateManager : SubStateManager<TimeState>
    {
        public TimeStateManager(IVisualizationCommunicator communicator)
        {
            _communicator = communicator;

            _automaticState = new TimeState(true);
            _manualState = new TimeState(false);
            _currentState = _automaticState;
        }
    }
}
