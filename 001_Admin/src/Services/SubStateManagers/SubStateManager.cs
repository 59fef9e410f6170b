/*
 * Base class for each part of the display that keeps an automatic and a manual state, with
 * _currentState pointing at one of them. Any manual change first copies the current state into the
 * manual one, so values carry over, and every change is then broadcast to all clients. Switching
 * back to automatic copies nothing, and the automatic state resumes with its own values.
 */
using Newtonsoft.Json.Linq;

namespace Admin.Services.SubStateManagers
{
    public abstract class SubStateManager<TState> where TState : ISubState
    {
        protected IVisualizationCommunicator _communicator;
        protected TState _automaticState;
        protected TState _manualState;
        protected TState _currentState;

        public JObject GetState()
        {
            return _currentState.GetState();
        }

        public void SetState(JObject state)
        {
            // If automatic - switch to manual.
            if (this._currentState.IsAutomatic)
                SwitchToManual();

            this._currentState.SetState(state);
            NotifyClients();
        }

        public void SetActiveState(string state)
        {
            if (state.Equals("manual"))
                SwitchToManual();
            else if (state.Equals("automatic"))
                this._currentState = this._automaticState;

            NotifyClients();
        }

        protected void SwitchToManual()
        {
            _manualState.SetState(_currentState.GetState());
            this._currentState = _manualState;
        }

        protected void NotifyClients()
        {
            _communicator.SendMessageToAll(_currentState.GetClientState().ToString());
        }

    }
}
