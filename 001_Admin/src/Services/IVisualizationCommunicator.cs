/*
 * Contract for sending a string message to all and for registering an IStateManager.
 */
namespace Admin.Services
{
    public interface IVisualizationCommunicator
    {
        void SendMessageToAll(string message);

        void RegisterStateManager(IStateManager stateManager);

    }

}
