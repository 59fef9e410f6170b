/*
 * Keeps the whole display state. It starts a Quartz scheduler, builds one sub-manager for each
 * part of the display (weather, building, camera, time and timetable), and then registers itself
 * with the communicator. GetState gathers every sub-manager's current state into one message,
 * which the communicator sends to each client as it connects. The accessors hand out the
 * sub-managers so that callers can change one part. The constructor blocks until the scheduler
 * runs and all five sub-managers exist.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Admin.Services.SubStateManagers;

namespace Admin.Services
{
    public class StateManager : IStateManager
    {
        private ILogger _logger;
        private IScheduler _scheduler;
        private IVisualizationCommunicator _communicator;
        private WeatherStateManager _weatherStateManager;
        private CameraStateManager _cameraStateManager;
        private BuildingStateManager _buildingStateManager;
        private TimeStateManager _timeStateManager;
        private TimetableStateManager _timetableStateManager;

        public StateManager(ILogger<StateManager> logger, IVisualizationCommunicator communicator)
        {
            _logger = logger;
            _communicator = communicator;
            // Blocks on the async setup so the object is complete when the constructor returns; an
            // exception thrown during setup, such as a failed request in the building manager's
            // constructor, propagates out of here.
            Initialize().GetAwaiter().GetResult();
        }

        async Task Initialize()
        {
            _logger.LogInformation("Initializing statemanager");
            
            //Get a scheduler instance
            NameValueCollection props = new NameValueCollection
            {
                { "quartz.serializer.type", "binary" }
            };
            ISchedulerFactory schedulerFactory = new StdSchedulerFactory(props);
            _scheduler = await schedulerFactory.GetScheduler();
            await _scheduler.Start();

            _cameraStateManager = new CameraStateManager(_communicator);
            _weatherStateManager = new WeatherStateManager(_communicator, _scheduler);
            _buildingStateManager = new BuildingStateManager(_communicator, _scheduler);
            _timeStateManager = new TimeStateManager(_communicator);
            _timetableStateManager = new TimetableStateManager(_communicator);

            // This must come last: registering starts the communicator's listener, and every
            // accepted client is sent GetState at once, which reads all five sub-managers.
            _communicator.RegisterStateManager(this);
        }

        /// <summary>
        /// Produces {"type":"state","state":[weather, building, camera, time, timetable]}. The display
        /// depends on this array order, and the building entry uses the room-list form.
        /// </summary>
        public JObject GetState()
        {
            // Each entry is that sub-manager's current state, automatic or manual, so the message
            // shows whichever mode each part is in.
            return JObject.FromObject(new
            {
                type = "state",
                state = new JArray(
                    _weatherStateManager.GetState(), 
                    _buildingStateManager.GetRoomsState(),
                    _cameraStateManager.GetState(),
                    _timeStateManager.GetState(),
                    _timetableStateManager.GetClientState()
                )
            });
        }

        #region getStateManagers

        public BuildingStateManager BuildingState()
        {
            return _buildingStateManager;
        }

        public CameraStateManager CameraState()
        {
            return _cameraStateManager;
        }

        public WeatherStateManager WeatherState()
        {
            return _weatherStateManager;
        }
        
        public TimeStateManager TimeState()
        {
            return _timeStateManager;
        }

        public TimetableStateManager TimetableState()
        {
            return _timetableStateManager;
        }
        #endregion
    }
}
