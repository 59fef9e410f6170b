using Quartz;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Admin.Services.SubStateManagers
{
    /// <summary>
    /// Camera state with no automatic source. The automatic state keeps its defaults
    /// until the display is set manually.
    /// </summary>
    public class CameraStateManager : SubStateManager<CameraState>
    {
        public CameraStateManager(IVisualizationCommunicator communicator)
        {
            _communicator = communicator;

            _automaticState = new CameraState(true);
            _manualState = new CameraState(false);
            _currentState = _automaticState;
        }
    }
}
