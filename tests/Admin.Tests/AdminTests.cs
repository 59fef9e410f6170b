/*
 * Integration tests for the Admin server. The fixture starts ServicesApp, which plays the weather
 * and notification servers, on a free local port and points WEATHER_URL and IOT_PLATFORM_URL at
 * it; only then does it build and start Admin. Tests change state through Admin's HTTP API (PUT
 * api/{category} and PUT api/{category}/mode) and read it back with GET or as broadcasts on the
 * visualization TCP port. All tests share this one fixture and its state, so a test that depends
 * on a mode sets that mode first. Swaps of Console.Error and of environment variables are undone
 * in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Services;
using Xunit;

namespace Admin.Tests
{
    /// <summary>
    /// One stand-in for the outside servers and one Admin for all tests, as the TCP port 2020 is fixed.
    /// </summary>
    public class AdminFixture : IAsyncLifetime
    {
        /// <summary>
        /// Web app standing in for the outside servers; its first URL is the base of both
        /// WEATHER_URL and IOT_PLATFORM_URL.
        /// </summary>
        public WebApplication Services;
        public IWebHost Admin;
        public HttpClient Http;

        public async Task InitializeAsync()
        {
            // Port 0 makes the OS pick a free port. The real address is only known from
            // Services.Urls after StartAsync, which is why the variables are set between the two
            // starts.
            Services = ServicesApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await Services.StartAsync();
            // These must be set before Admin is built, because the second A9 test shows that a
            // state manager reads IOT_PLATFORM_URL when it is constructed.
            Environment.SetEnvironmentVariable("WEATHER_URL", Services.Urls.First() + "/data/2.5/weather?q=Tartu&mode=json&units=metric&APPID=YOUR_API_KEY");
            Environment.SetEnvironmentVariable("IOT_PLATFORM_URL", Services.Urls.First() + "/cep/notifications");
            Admin = Program.CreateWebHostBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();
            await Admin.StartAsync();
            // Admin also listens on port 0, so the base address comes from the server addresses
            // feature; relative paths such as "api/weather" resolve against it.
            Http = new HttpClient { BaseAddress = new Uri(Admin.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First()) };
        }

        public async Task DisposeAsync()
        {
            await Admin.StopAsync();
            // The stop is given one second, so a long-poll connect that Notifications holds open
            // cannot keep the shutdown waiting.
            await Services.StopAsync(new CancellationTokenSource(1000).Token);
        }
    }

    /// <summary>
    /// Every class marked [Collection("Admin")] gets the same AdminFixture instance, created once
    /// before the first test and disposed after the last. xUnit runs the tests of one collection
    /// one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("Admin")]
    public class AdminCollection : ICollectionFixture<AdminFixture>
    {
    }

    [Collection("Admin")]
    public class AdminTests
    {
        /// <summary>
        /// The order matters: A10 expects the full-state message to list the categories in exactly
        /// this order, with timetable at index 4.
        /// </summary>
        private static readonly string[] Categories = { "weather", "building", "camera", "time", "timetable" };
        private readonly AdminFixture _f;

        public AdminTests(AdminFixture fixture)
        {
            _f = fixture;
        }

        private Task<HttpResponseMessage> Put(string url, string body = "") =>
            _f.Http.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));

        /// <summary>
        /// Asserts 200 OK and parses the reply; A7 shows the reply is the category's whole state
        /// object, the same as a following GET returns.
        /// </summary>
        private async Task<JObject> PutOk(string url, string body = "")
        {
            var response = await Put(url, body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private async Task<JObject> Get(string category) => JObject.Parse(await _f.Http.GetStringAsync("api/" + category));

        [Fact]
        public async Task A1_EachGetAnswersItsStateAsJson()
        {
            foreach (var category in Categories)
            {
                var response = await _f.Http.GetAsync("api/" + category);
                Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
                var state = JObject.Parse(await response.Content.ReadAsStringAsync());
                // Comparing the name sequence checks that exactly these three properties exist, in
                // this order.
                Assert.Equal(new[] { "type", "manual", "state" }, state.Properties().Select(p => p.Name));
                Assert.Equal(category, (string)state["type"]);
            }
        }

        [Fact]
        public async Task A2_ModeSwitchesAndRejectsMissingOrOtherValues()
        {
            Assert.True((bool)(await PutOk("api/weather/mode?state=manual"))["manual"]);
            Assert.False((bool)(await PutOk("api/weather/mode?state=automatic"))["manual"]);
            Assert.False((bool)(await Get("weather"))["manual"]);

            // A missing state and a wrongly cased value get different 400 messages. The comparison
            // is case-sensitive, so "Manual" is refused.
            var missing = await Put("api/weather/mode");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Equal("State was not provided, try 'manual' or 'automatic'", await missing.Content.ReadAsStringAsync());
            var other = await Put("api/weather/mode?state=Manual");
            Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
            Assert.Equal("Currently only 'manual' and 'automatic' are supported", await other.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task A3_WeatherSetByHand()
        {
            // Values go in as strings under the request's names and come back under other ones:
            // temperature as temp, weatherID as id, weatherImg as icon. The PUT alone switches
            // weather to manual.
            await PutOk("api/weather", "{\"temperature\":\"21.5\",\"weatherID\":\"800\",\"weatherImg\":\"01d\",\"clouds\":\"5\"}");
            var weather = await Get("weather");
            Assert.True((bool)weather["manual"]);
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"temp\":\"21.5\",\"id\":\"800\",\"icon\":\"01d\",\"clouds\":\"5\"}"), weather["state"]));
        }

        [Fact]
        public async Task A4_RoomOccupancySetByHandFromAutomatic()
        {
            var rooms = "{\"firstFloor\":[{\"name\":\"1004\",\"humanCount\":7,\"size\":35}],\"secondFloor\":[{\"name\":\"2003\",\"humanCount\":3,\"size\":25}]}";
            // Starting from automatic shows that the PUT itself switches building to manual; the
            // state keeps the two floors exactly as sent.
            await PutOk("api/building/mode?state=automatic");
            await PutOk("api/building", rooms);
            var building = await Get("building");
            Assert.True((bool)building["manual"]);
            Assert.True(JToken.DeepEquals(JObject.Parse(rooms), building["state"]));
        }

        [Fact]
        public async Task A5_CameraChosenFromAutomatic()
        {
            await PutOk("api/camera/mode?state=automatic");
            // The camera is chosen by query parameters, not a body, and id and position come back
            // as numbers.
            await PutOk("api/camera?id=3&position=0.5");
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"type\":\"camera\",\"manual\":true,\"state\":{\"id\":3,\"position\":0.5}}"), await Get("camera")));
        }

        [Fact]
        public async Task A6_SimulatedTimeSet()
        {
            // timeString is stored and returned unchanged under "time".
            await PutOk("api/time", "{\"timeScale\":5,\"timeString\":\"10*20*30\"}");
            var time = await Get("time");
            Assert.Equal(5, (int)time["state"]["timeScale"]);
            Assert.Equal("10*20*30", (string)time["state"]["time"]);
        }

        [Fact]
        public async Task A7_TimetableSetAndRandomized()
        {
            var data = "[{\"Id\":\"1004\",\"Subject\":[{\"Start\":\"08:15 UTC+2\",\"Name\":\"Andmebaasid\",\"Name_Eng\":\"Databases\"}]}]";
            // The table is sent wrapped in a "data" property, and the state holds only the inner
            // array.
            await PutOk("api/timetable", "{\"data\":" + data + "}");
            Assert.True(JToken.DeepEquals(JArray.Parse(data), (await Get("timetable"))["state"]));

            // The random table has 33 entries. Its reply equals a later GET, so randomizing
            // replaces the stored state.
            var random = await PutOk("api/timetable/random");
            Assert.Equal(33, ((JArray)random["state"]).Count);
            Assert.True(JToken.DeepEquals(random, await Get("timetable")));
        }

        [Fact]
        public async Task A8_PolledWeatherReachesTheAutomaticState()
        {
            var served = JObject.Parse(await new HttpClient().GetStringAsync(_f.Services.Urls.First() + "/data/2.5/weather?q=Tartu"));
            await PutOk("api/weather/mode?state=automatic");
            var weather = await Get("weather");
            // Admin polls the weather on its own schedule, so this retries up to 24 times, 500 ms
            // apart (about 12 seconds), and stops early once temp matches.
            for (var i = 0; i < 24 && (string)weather["state"]["temp"] != (string)served["main"]["temp"]; i++)
            {
                await Task.Delay(500);
                weather = await Get("weather");
            }
            Assert.Equal((string)served["main"]["temp"], (string)weather["state"]["temp"]);
            Assert.Equal((string)served["weather"][0]["icon"], (string)weather["state"]["icon"]);
        }

        [Fact]
        public async Task A9_ConnectLoopReceivesEachPublishedEvent()
        {
            // The Admin writes each connect reply to the error output; only a handshaken, subscribed
            // client that keeps connecting gets the events.
            var written = new StringWriter();
            // Admin writes from other threads. The synchronized wrapper locks itself in each call,
            // so locking it below keeps a read from overlapping a write.
            var errors = TextWriter.Synchronized(written);
            var original = Console.Error;
            // Console.Error is process-wide, so it is restored in finally for the other tests.
            Console.SetError(errors);
            try
            {
                // Two markers are sent one after the other; the second can only arrive if Admin
                // connects again after the connect that delivered the first.
                foreach (var marker in new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() })
                {
                    // With no clientId and a channel outside /meta/, Notifications treats this as
                    // a publish and queues it for every client whose subscription matches
                    // /Liikumine/1004.
                    await new HttpClient().PostAsync(_f.Services.Urls.First() + "/cep/notifications",
                        new StringContent("{\"channel\":\"/Liikumine/1004\",\"data\":{\"marker\":\"" + marker + "\"}}", Encoding.UTF8, "application/json"));
                    string text = "";
                    // Up to 40 checks, 250 ms apart (about 10 seconds), for each marker.
                    for (var i = 0; i < 40 && !text.Contains(marker); i++)
                    {
                        await Task.Delay(250);
                        lock (errors) text = written.ToString();
                    }
                    Assert.Contains(marker, text);
                }
            }
            finally
            {
                Console.SetError(original);
            }
        }

        [Fact]
        public async Task A9_ConnectLoopGoesOnAfterAFailedReply()
        {
            var connects = 0;
            // A separate platform on a free port replaces Notifications. Any POST that is not a
            // connect gets a successful reply with clientId 1, so handshake and subscribe succeed.
            await using var platform = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            platform.MapPost("/", async (HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                if (!body.Contains("/meta/connect"))
                    return "[{\"clientId\":\"1\",\"successful\":true}]";
                // The first connect gets a gateway's error page; the next one is held open.
                if (Interlocked.Increment(ref connects) > 1)
                    await Task.Delay(Timeout.Infinite, platform.Lifetime.ApplicationStopping).ContinueWith(_ => { });
                // The first connect reaches this at once. Later connects reach it only after the
                // app starts stopping, because ContinueWith turns the cancelled delay into a
                // normal completion. Interlocked keeps the count right when requests run at the
                // same time.
                return "<html>502 Bad Gateway</html>";
            });
            await platform.StartAsync();
            var url = Environment.GetEnvironmentVariable("IOT_PLATFORM_URL");
            Environment.SetEnvironmentVariable("IOT_PLATFORM_URL", platform.Urls.First());
            try
            {
                // The manager is not kept; the test relies on its connect loop going on in the
                // background after construction returns.
                new Services.SubStateManagers.BuildingStateManager(null, null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("IOT_PLATFORM_URL", url);
            }
            // The second connect is held open, so the count cannot rise past 2 while waiting;
            // reaching 2 proves the loop went on after the HTML reply.
            for (var i = 0; i < 40 && connects < 2; i++)
                await Task.Delay(250);
            Assert.Equal(2, connects);
        }

        [Fact]
        public async Task A10_ClientGetsTheFullStateThenEachChangeWithItsType()
        {
            // Connects straight to the visualization port, where messages arrive as JSON text,
            // each ended by <EOF>.
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", 2020);
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            var received = new StringBuilder();
            // One 15-second budget covers every read of this test, not each read separately.
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token;
            // Reads until the buffer holds an <EOF>, parses the text before the first one, then
            // removes that text with its marker. Any following characters are kept, since one read
            // can hold parts of several messages.
            async Task<JObject> Next()
            {
                var chunk = new char[4096];
                while (received.ToString().IndexOf("<EOF>") < 0)
                {
                    received.Append(chunk, 0, await reader.ReadAsync(chunk.AsMemory(), timeout));
                }
                var end = received.ToString().IndexOf("<EOF>");
                var message = JObject.Parse(received.ToString(0, end));
                received.Remove(0, end + "<EOF>".Length);
                return message;
            }

            // The first message is the full state: all five categories in Categories order, with
            // the timetable holding a Monday.Rooms entry.
            var state = await Next();
            Assert.Equal("state", (string)state["type"]);
            Assert.Equal(Categories, state["state"].Select(s => (string)s["type"]));
            Assert.NotNull(state["state"][4]["state"]["Monday"]["Rooms"]);

            await PutOk("api/building", "{\"firstFloor\":[{\"name\":\"1005\",\"humanCount\":9,\"size\":35}],\"secondFloor\":[]}");
            JObject change;
            // Changes of other categories may arrive first and are skipped, but each must still be
            // a known category.
            while ((string)(change = await Next())["type"] != "building")
            {
                Assert.Contains((string)change["type"], Categories);
            }
            // The broadcast state is one flat room array, without the firstFloor and secondFloor
            // split used in the PUT.
            Assert.True(JToken.DeepEquals(JArray.Parse("[{\"name\":\"1005\",\"size\":35,\"humanCount\":9}]"), change["state"]));
        }

        [Fact]
        public async Task A10_ClosedClientIsDropped()
        {
            using (var client = new TcpClient())
            {
                await client.ConnectAsync("127.0.0.1", 2020);
                // Waiting for the first bytes of the full state makes sure Admin has taken the
                // client on before it is closed.
                await client.GetStream().ReadAsync(new byte[16]);
            }

            // A send to a closed client fails; the next broadcast releases its socket and drops it.
            var list = (System.Collections.ICollection)typeof(Services.VisualizationCommunicator)
                .GetField("_clients", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(_f.Admin.Services.GetService(typeof(Services.IVisualizationCommunicator)));
            // Each camera PUT causes a broadcast; up to 20 tries, 100 ms apart.
            for (var i = 0; i < 20 && list.Count > 0; i++)
            {
                await PutOk("api/camera?id=1&position=0.5");
                await Task.Delay(100);
            }
            Assert.Empty(list);
        }
    }
}
