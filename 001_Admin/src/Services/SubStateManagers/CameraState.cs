/*
 * Holds one automatic or manual camera state: the active camera id, starting at -1, and a
 * position, starting at 0. SetState reads both values from the same shape GetState writes,
 * {"state":{"id","position"}}, and throws if either is missing.
 */
using Newtonsoft.Json.Linq;

namespace Admin.Services.SubStateManagers
{
    public class CameraState : ISubState
    {
        public bool IsAutomatic { get; }
        private int _activeCamera = -1;
        private float _position;

        public CameraState(bool isAutomaticState)
        {
            this.IsAutomatic = isAutomaticState;
        }

        public JObject GetState()
        {
            return JObject.FromObject(new
            {
                type = "camera",
                manual = !IsAutomatic,
                state = new
                {
                    id = this._activeCamera,
                    position = this._position,
                }
            });
        }

        public JObject GetClientState()
        {
            return GetState();
        }
        public void SetState(JObject state)
        {
            _activeCamera = (int) state["state"]["id"];
            _position = (float)state["state"]["position"];
        }
    }
}
