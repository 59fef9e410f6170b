// Stands in for the IoT platform's notification endpoint (Bayeux long-polling): handshake, subscribe,
// connect held open until an event arrives or the timeout passes, and publishing as a sensor does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public class Notifications
    {
        private class Client
        {
            public readonly List<string> Subscriptions = new List<string>();
            public readonly List<JsonNode> Queue = new List<JsonNode>();
            public readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
        }

        private readonly ConcurrentDictionary<string, Client> _clients = new ConcurrentDictionary<string, Client>();
        private readonly TimeSpan _timeout;
        private int _lastEventId;

        public Notifications(TimeSpan timeout) => _timeout = timeout;

        public void Map(WebApplication app)
        {
            // Accepts one message or an array of them; always answers an array.
            app.MapPost("/cep/notifications", async (HttpRequest request, CancellationToken ct) =>
            {
                var body = await JsonNode.ParseAsync(request.Body, cancellationToken: ct);
                var replies = new JsonArray();
                foreach (var message in body is JsonArray array ? array.ToList() : new List<JsonNode> { body })
                    foreach (var reply in await Answer(message.AsObject(), ct))
                        replies.Add(reply);
                return Results.Text(replies.ToJsonString(), "application/json");
            });
        }

        private async Task<List<JsonNode>> Answer(JsonObject message, CancellationToken ct)
        {
            var channel = (string)message["channel"];
            var clientId = (string)message["clientId"];
            var reply = new JsonObject { ["channel"] = channel, ["successful"] = true };
            if (message["id"] != null) reply["id"] = message["id"].DeepClone();
            _clients.TryGetValue(clientId ?? "", out var client);
            switch (channel)
            {
                case "/meta/handshake":
                    clientId = Guid.NewGuid().ToString("N");
                    _clients[clientId] = new Client();
                    reply["clientId"] = clientId;
                    reply["version"] = "1.0";
                    reply["supportedConnectionTypes"] = new JsonArray("long-polling");
                    return new List<JsonNode> { reply };
                case "/meta/subscribe" when client != null:
                    lock (client) client.Subscriptions.Add((string)message["subscription"]);
                    reply["clientId"] = clientId;
                    reply["subscription"] = (string)message["subscription"];
                    return new List<JsonNode> { reply };
                case "/meta/connect" when client != null:
                    // Events that arrived between connects were queued and are answered at once.
                    await client.Signal.WaitAsync(_timeout, ct);
                    reply["clientId"] = clientId;
                    lock (client)
                    {
                        var answer = new List<JsonNode> { reply };
                        answer.AddRange(client.Queue);
                        client.Queue.Clear();
                        while (client.Signal.CurrentCount > 0) client.Signal.Wait(0);
                        return answer;
                    }
                case "/meta/subscribe":
                case "/meta/connect":
                    reply["successful"] = false;
                    reply["error"] = "402::Unknown client";
                    reply["advice"] = new JsonObject { ["reconnect"] = "handshake" };
                    return new List<JsonNode> { reply };
            }
            // Bayeux also defines /meta/unsubscribe and /meta/disconnect, but this stub has no
            // case for them. They fall through to this 400 "Unknown channel" reply, and a client's
            // entry and subscriptions are never removed.
            if (channel == null || channel.StartsWith("/meta/"))
            {
                reply["successful"] = false;
                reply["error"] = "400::Unknown channel";
                return new List<JsonNode> { reply };
            }
            // A message on any other channel is a publish: it goes to every client subscribed to it.
            var id = Interlocked.Increment(ref _lastEventId).ToString();
            foreach (var subscriber in _clients.Values)
                lock (subscriber)
                    if (subscriber.Subscriptions.Any(s => Matches(s, channel)))
                    {
                        subscriber.Queue.Add(new JsonObject { ["channel"] = channel, ["data"] = message["data"]?.DeepClone(), ["id"] = id });
                        if (subscriber.Signal.CurrentCount == 0) subscriber.Signal.Release();
                    }
            return new List<JsonNode> { reply };
        }

        // Bayeux wildcards: "/a/*" matches one more segment, "/a/**" any number of them.
        private static bool Matches(string pattern, string channel) =>
            pattern == channel
            || pattern.EndsWith("/**") && channel.StartsWith(pattern[..^2])
            || pattern.EndsWith("/*") && channel.StartsWith(pattern[..^1]) && channel.IndexOf('/', pattern.Length - 1) < 0;
    }
}
