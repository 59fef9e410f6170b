/*
 * One variant, automatic or manual, of a state topic, read and written as JObjects, with a
 * separate client view.
 */
using Newtonsoft.Json.Linq;

namespace Admin.Services.SubStateManagers
{
    public interface ISubState
    {
        bool IsAutomatic { get; }
        
        JObject GetState();
        
        void SetState(JObject state);
        
        JObject GetClientState();
    }
}
