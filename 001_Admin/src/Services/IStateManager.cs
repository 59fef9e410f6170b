/*
 * Hands out one sub-state manager per topic. Each controller constructor takes its own manager
 * from here, and GetState returns a JObject.
 */
using Admin.Services.SubStateManagers;
using Newtonsoft.Json.Linq;

namespace Admin.Services
{
    public interface IStateManager
    {
        JObject GetState();
        BuildingStateManager BuildingState();
        CameraStateManager CameraState();
        WeatherStateManager WeatherState();
        TimeStateManager TimeState();

        TimetableStateManager TimetableState();
    }
}
