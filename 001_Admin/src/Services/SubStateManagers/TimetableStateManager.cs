/*
 * Timetable manager that starts on the automatic variant and lets clients request a randomized
 * manual timetable.
 */
namespace Admin.Services.SubStateManagers
{
    public class TimetableStateManager : SubStateManager<TimetableState>
    {
        public TimetableStateManager(IVisualizationCommunicator communicator) : base()
        {
            _communicator = communicator;
            _automaticState = new TimetableState(isAutomaticState: true);
            _manualState = new TimetableState(isAutomaticState: false);
            _currentState = _automaticState;
        }
        
        /// <summary>
        /// Returns the Monday.Rooms client shape of whichever variant is current.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject GetClientState()
        {
            return _currentState.GetClientState();
        }

        /// <summary>
        /// Switches to the manual variant first, so the automatic timetable is left as it was. It
        /// then regenerates, notifies clients and returns the new state.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject RandomizeTimetable()
        {
            _currentState = _manualState;
            _currentState.RandomizeTimetable();
            NotifyClients();

            return _currentState.GetState();
        }
    }
}
