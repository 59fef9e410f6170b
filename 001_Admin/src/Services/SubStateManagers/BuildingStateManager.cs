/*
 * Keeps the building's automatic and manual room states and connects to an IoT notification server
 * over the Bayeux long-polling protocol. The constructor blocks while it sends a handshake to get
 * a client id and subscribes to a channel pattern. It then starts a background loop in which each
 * reply leads to the next connect request. SetRoomState changes one room's count, switching to
 * manual first for manual commands, and broadcasts only that room to the display clients.
 */
using Quartz;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System;

namespace Admin.Services.SubStateManagers
{
    public class BuildingStateManager : SubStateManager<BuildingState>
    {
        private IScheduler _scheduler;
        private HttpClient _httpClient;
        /// <summary>
        /// Client id from the handshake reply; the subscribe request and every connect request
        /// carry it.
        /// </summary>
        private string _cumulocityClientId;
        /// <summary>
        /// Taken from the IOT_PLATFORM_URL environment variable when it is set, otherwise from the
        /// built-in default.
        /// </summary>
        private string _notificationsUrl = Environment.GetEnvironmentVariable("IOT_PLATFORM_URL") ?? "https://iot-platform.example/cep/notifications";

        public BuildingStateManager(IVisualizationCommunicator communicator, IScheduler scheduler)
        {
            _scheduler = scheduler;
            _communicator = communicator;

            _automaticState = new BuildingState(true);
            _manualState = new BuildingState(false);
            _currentState = _automaticState;

            _httpClient = new HttpClient();

            // Blocks until the handshake and the subscription finish; a failed request or an
            // unparsable reply throws out of the constructor.
            Initialize().GetAwaiter().GetResult();
        }

        private async System.Threading.Tasks.Task Initialize()
        {
            // Handshake with cumulocity and get clientId.
            var request = new HttpRequestMessage(HttpMethod.Post, _notificationsUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", "BASIC_AUTH_CREDENTIALS_PLACEHOLDER");
            request.Content = new StringContent(
                JObject.FromObject(new
                {
                    id = 1,
                    channel = "/meta/handshake",
                    supportedConnectionTypes = new JArray("long-polling"),
                    version = "1.0",
                }).ToString(),
                Encoding.UTF8,
                "application/json" //CONTENT-TYPE header
            );

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            Console.Error.WriteLine(content);
            // Replies are JSON arrays of messages, so a reply that is not an array throws here.
            var reply = JArray.Parse(content);
            Console.Error.WriteLine(reply.ToString());

            // The client id is read from the first message of the handshake reply.
            _cumulocityClientId = (string)reply[0]["clientId"];


            // Subscribe to data events.

            request = new HttpRequestMessage(HttpMethod.Post, _notificationsUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", "BASIC_AUTH_CREDENTIALS_PLACEHOLDER");
            request.Content = new StringContent(
                JObject.FromObject(new
                {
                    id = 2,
                    channel = "/meta/subscribe",
                    clientId = _cumulocityClientId,
                    subscription = "/Liikumine/*",
                }).ToString(),
                Encoding.UTF8,
                "application/json" //CONTENT-TYPE header
            );

            response = await _httpClient.SendAsync(request);
            content = await response.Content.ReadAsStringAsync();
            Console.Error.WriteLine(content);
            reply = JArray.Parse(content);
            Console.Error.WriteLine(reply.ToString());

            // Not awaited, so polling runs in the background.
            PollCumulocity();
        }

        /// <summary>
        /// Each call sends one /meta/connect, which the server holds open until events arrive or it
        /// times out. A failed request or reply is written out and polled again 5 s later.
        /// </summary>
        public async System.Threading.Tasks.Task PollCumulocity()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _notificationsUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", "BASIC_AUTH_CREDENTIALS_PLACEHOLDER");
            request.Content = new StringContent(
                JObject.FromObject(new
                {
                    id = 3,
                    channel = "/meta/connect",
                    clientId = _cumulocityClientId,
                    connectionType = "long-polling"
                }).ToString(),
                Encoding.UTF8,
                "application/json" //CONTENT-TYPE header
            );

            try
            {
                var response = await _httpClient.SendAsync(request);
                await AnalyzeCumulocity(await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // The 5-second pause keeps a server that is down from being asked again at once in
                // a tight loop.
                await System.Threading.Tasks.Task.Delay(5000);
                PollCumulocity();
            }
        }

        /// <summary>
        /// Logs the raw reply and then the parsed array, and starts the next poll; the events in
        /// the reply are only written out.
        /// </summary>
        private async System.Threading.Tasks.Task AnalyzeCumulocity(string json)
        {
            Console.Error.WriteLine(json);
            var reply = JArray.Parse(json);
            Console.Error.WriteLine(reply.ToString());

            // Re-polls after every reply without a delay; PollCumulocity handles a failed request or parse.
            PollCumulocity(); // Long poll next measurements
        }


        #region room human count related methods

        /// <summary>
        /// Returns the room-list form of whichever state is current.
        /// </summary>
        public JObject GetRoomsState()
        {
            return _currentState.GetRoomsState();
        }

        /// <summary>
        /// manualCommand defaults to true, so the building switches to manual unless a caller
        /// passes false; with false, the count goes into whichever state is current.
        /// </summary>
        public void SetRoomState(string room, int count, bool manualCommand = true)
        {
            if (manualCommand)
                SwitchToManual();
            // For example, SetRoomState("1004", 12) sends
            // {"type":"building","manual":true,"state":[{"name":"1004","size":35,"humanCount":12}]};
            // an unknown room sends nothing.
            if(_currentState.SetRoomHumanCount(room, count))
                _communicator.SendMessageToAll(JObject.FromObject(new { type = "building", manual = !_currentState.IsAutomatic, state = new JArray(_currentState.GetRoomHumanCount(room))}).ToString());
        }

        #endregion

    }
}
