/*
 * Runs AgentClient against a loopback control plane built on HttpListener and checks the whole
 * connection path: token request, bearer-authenticated WebSocket, command dispatch, outgoing sends
 * and reconnection. Each test builds a Peer and wires the client through the Client helper, which
 * combines a real AgentTokenClient, a ClientWebSocket connector and a CommandDispatcher over test
 * handlers. The test then starts RunAsync and cancels it at the end. The peer puts each
 * server-side socket it accepts into a channel, so a test reads from that channel to learn that
 * the client connected and then drives that socket directly. Recorder loggers keep log entries so
 * tests can assert on warnings and errors afterwards.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Upper bound for the awaits in these tests, so a hang fails the test instead of blocking the
    /// run.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Commands_reach_their_handler_sends_arrive_and_a_lost_peer_is_reconnected()
    {
        using var peer = new Peer();
        var ping = new Handler("ping");
        var log = new Recorder<CommandDispatcher>();
        var client = Client(peer, Peer.Key, log, NullLogger<AgentTokenClient>.Instance, ping, new Handler("boom", fail: true));
        // RunContinuationsAsynchronously makes TrySetResult schedule the test's continuation
        // instead of running it inline inside the client's StatusChanged call.
        var down = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes on the first status that reports not connected, which the test awaits after
        // closing the socket from the peer side.
        client.StatusChanged += status => { if (!status.Connected) down.TrySetResult(); };
        using var cts = new CancellationTokenSource();
        Task run = client.RunAsync(cts.Token);

        // Reading a socket from the channel proves the token request succeeded and that the client
        // presented the newest token, since the peer accepts no other.
        WebSocket first = await peer.Sockets.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        // The options give the MAC with dashes, but the test expects it colon-separated in the
        // token request body, next to the configured PC name.
        Assert.Contains("\"pcName\":\"pc-1\",\"macAddress\":\"00:11:22:33:44:55\"", peer.LastRequest);
        // Neither an unknown type nor a failing handler ends the connection; a command split over
        // two frames still arrives whole.
        await Send(first, """{"type":"nobody"}""", true);
        await Send(first, """{"type":"boom"}""", true);
        // This frame has EndOfMessage false, so it and the next send form one text message that
        // the client must join before parsing.
        await Send(first, "{\"type\":\"ping\",", false);
        await Send(first, "\"payload\":{\"n\":1}}", true);
        // Only the joined message reaches the ping handler; n equal to 1 shows that the payload
        // from the second frame was kept.
        Assert.Equal(1, (await ping.Received.Task.WaitAsync(Wait)).Payload.GetProperty("n").GetInt32());
        // The unknown type is logged as a warning and the thrown handler exception as an error,
        // and the connection survives both.
        Assert.Contains(log.Entries, e => e.Level == LogLevel.Warning && e.Text.Contains("nobody"));
        Assert.Contains(log.Entries, e => e.Level == LogLevel.Error && e.Text.Contains("boom"));

        Assert.True(client.Connected);
        // The message is parsed without a payload, yet the next assertion reads it back from the
        // wire with an empty payload object.
        Assert.True(await client.SendAsync(AgentMessage.TryParse("""{"type":"hello"}""")!));
        Assert.Equal("""{"type":"hello","payload":{}}""", await Receive(first));

        // Closing from the peer ends this connection; after that the client must report itself
        // disconnected and refuse sends.
        await first.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default).WaitAsync(Wait);
        await down.Task.WaitAsync(Wait);
        Assert.False(client.Connected);
        // While no connection is up, SendAsync reports false instead of throwing.
        Assert.False(await client.SendAsync(AgentMessage.TryParse("""{"type":"hello"}""")!));

        // The peer admits only the newest token, so a second socket means a fresh token was fetched.
        await peer.Sockets.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        // Two issued tokens means the reconnect fetched a new token and did not reuse the old one.
        Assert.Equal(2, peer.Tokens);
        cts.Cancel();
        // Cancelling the token must let RunAsync finish within Wait.
        await run.WaitAsync(Wait);
    }

    [Fact]
    public async Task A_refused_key_never_connects_and_is_retried_until_cancelled()
    {
        using var peer = new Peer();
        var log = new Recorder<AgentTokenClient>();
        // The wrong key makes every token request get 401, so no token is ever issued.
        var client = Client(peer, "wrong", NullLogger<CommandDispatcher>.Instance, log);
        using var cts = new CancellationTokenSource();
        Task run = client.RunAsync(cts.Token);

        // A second refusal can only come from a retry, so this shows the client keeps asking after
        // being refused.
        await peer.RefusedTwice.Task.WaitAsync(Wait);
        // RunAsync is still running, which shows that a refused key does not end it.
        Assert.False(run.IsCompleted);
        Assert.False(client.Connected);
        // No WebSocket was ever accepted, because the peer holds no token to match.
        Assert.Equal(0, peer.Sockets.Reader.Count);
        Assert.Contains(log.Entries, e => e.Level == LogLevel.Error && e.Text.Contains("refused"));
        cts.Cancel();
        await run.WaitAsync(Wait);
    }

    /// <summary>
    /// Both the token client and MachineIdentity are built from one AgentOptions; dispatchLog and
    /// tokenLog let each test record the logger it checks and silence the other.
    /// </summary>
    private static AgentClient Client(Peer peer, string key, ILogger<CommandDispatcher> dispatchLog,
        ILogger<AgentTokenClient> tokenLog, params ICommandHandler[] handlers)
    {
        var options = new AgentOptions { ServerUrl = peer.Url, AgentKey = key, PcName = "pc-1", MacAddress = "00-11-22-33-44-55" };
        return new AgentClient(options, new AgentTokenClient(new HttpClient(), options, new MachineIdentity(options), tokenLog),
            Connect, new CommandDispatcher(handlers, dispatchLog), NullLogger<AgentClient>.Instance);
    }

    // As the service's connector: the token travels in the Authorization header.
    private static async Task<WebSocket> Connect(Uri uri, string token, CancellationToken ct)
    {
        // A new ClientWebSocket is made on each call, because a ClientWebSocket can be connected
        // only once.
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        await socket.ConnectAsync(uri, ct);
        return socket;
    }

    /// <summary>
    /// Sends a single frame; with end set to false the text message stays open for the next call.
    /// </summary>
    private static Task Send(WebSocket ws, string text, bool end) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, end, default).WaitAsync(Wait);

    private static async Task<string> Receive(WebSocket ws)
    {
        var buffer = new byte[4096];
        // Returns the text of one frame only, read into a 4096-byte buffer.
        var frame = await ws.ReceiveAsync(buffer, default).WaitAsync(Wait);
        return Encoding.UTF8.GetString(buffer, 0, frame.Count);
    }

    /// <summary>A loopback control plane: token endpoint for <see cref="Key"/>, WebSocket for the newest token.</summary>
    private sealed class Peer : IDisposable
    {
        public const string Key = "key";
        private readonly HttpListener listener = new();
        /// <summary>
        /// Holds the newest token; the WebSocket branch compares against it, so an earlier token
        /// stops working as soon as a new one is issued.
        /// </summary>
        private string? token;
        /// <summary>
        /// Counts refused token requests; the second refusal completes RefusedTwice.
        /// </summary>
        private int refusals;
        /// <summary>
        /// The channel is unbounded, so TryWrite in AnswerAsync succeeds and accepted sockets queue
        /// until a test reads them.
        /// </summary>
        public readonly Channel<WebSocket> Sockets = Channel.CreateUnbounded<WebSocket>();
        public readonly TaskCompletionSource RefusedTwice = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Url { get; }
        public string? LastRequest { get; private set; }
        /// <summary>
        /// Counts issued tokens, which lets a test tell that a reconnect fetched a fresh one.
        /// </summary>
        public int Tokens { get; private set; }

        public Peer()
        {
            Url = UpdateTests.FreeUrl();
            // Url is both the listener prefix and the ServerUrl the client is given.
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request is answered on its own task, so one slow request does not hold up
                // the next.
                _ = AnswerAsync(context);
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            string path = context.Request.Url!.AbsolutePath;
            if (path == "/api/agent/token")
            {
                LastRequest = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Reads the agentKey property of the body; on a mismatch the reply is 401 and no
                // token is issued.
                if (JsonDocument.Parse(LastRequest).RootElement.GetProperty("agentKey").GetString() != Key)
                {
                    context.Response.StatusCode = 401;
                    if (++refusals == 2) RefusedTwice.TrySetResult();
                }
                else
                {
                    // A new GUID replaces the previous token.
                    token = Guid.NewGuid().ToString();
                    Tokens++;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($$"""{"token":"{{token}}"}"""));
                }
            }
            else if (path == "/api/agent/ws" && context.Request.Headers["Authorization"] == "Bearer " + token)
            {
                // Returns without closing the response, which leaves the accepted WebSocket open;
                // the socket goes to the channel for the test.
                Sockets.Writer.TryWrite((await context.AcceptWebSocketAsync(null)).WebSocket);
                return;
            }
            else context.Response.StatusCode = 404;
            // Token replies, refusals and 404s are sent by closing the response here.
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// A handler for one command type. It either keeps the command it receives or throws
    /// InvalidOperationException carrying its type as the message.
    /// </summary>
    private sealed class Handler(string type, bool fail = false) : ICommandHandler
    {
        /// <summary>
        /// TrySetResult keeps the first command, and later commands leave it unchanged.
        /// </summary>
        public readonly TaskCompletionSource<AgentMessage> Received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IReadOnlyCollection<string> Types { get; } = [type];
        public Task HandleAsync(AgentMessage command, CancellationToken ct) =>
            fail ? throw new InvalidOperationException(type) : Task.FromResult(Received.TrySetResult(command));
    }

    private sealed class Recorder<T> : ILogger<T>
    {
        /// <summary>
        /// A ConcurrentQueue, because the client logs from its own tasks while the test reads the
        /// entries.
        /// </summary>
        public readonly ConcurrentQueue<(LogLevel Level, string Text)> Entries = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? e, Func<TState, Exception?, string> format) =>
            Entries.Enqueue((level, format(state, e)));
    }
}
