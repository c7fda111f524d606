// Stand-in for the Quavimex servers: realtime transcription over a WebSocket, a plain stand-in with no
// speech recogniser. It follows the protocol the app speaks: session.update ->
// session.updated; audio appends are decoded in the declared format (audio/pcm at its rate: 16-bit
// little-endian mono; audio/pcmu and audio/pcma: G.711 at 8 kHz); each commit gets deltas and exactly one
// completed item whose transcript says what was heard, e.g. "Heard 2.4 seconds of sound, average level
// 31 percent." (20 ms frames louder than -40 dBFS RMS count as sound; the level is the app's own meter
// scale, (dBFS + 60) / 60, averaged over those frames). Silence, or under 0.1 s of sound, completes with
// an empty transcript. transcription_session.close is answered with a Close frame (1000).
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quavimex.StandInServer;

/// <summary>
/// Each WebSocket connection keeps its own sample buffer and pending odd byte as locals in
/// RunAsync. The shared SessionRecord list, which keeps the newest 200 under Gate, holds only the
/// format, the rate, how the session ended and a summary of each commit for the snapshot. A
/// session.update sets the decoding format and empties the buffer. Appends decode into the buffer.
/// A commit measures the buffer frame by frame, sends the word deltas and then the completed event,
/// and empties it. A message that is not a JSON object gets an error event and the loop goes on,
/// while unknown message types are ignored.
/// </summary>
public static class Transcription
{
    private const double SilenceRms = 0.01;
    private const double FrameSeconds = 0.02;
    private const double MinimumSoundSeconds = 0.1;
    private const int MaxBufferedSeconds = 600;
    private static readonly object Gate = new();
    private static readonly List<SessionRecord> Sessions = [];

    private sealed class SessionRecord
    {
        public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
        public string Format { get; set; } = "audio/pcm";
        public int Rate { get; set; } = 24000;
        public string End { get; set; } = "open";
        public List<Dictionary<string, object?>> Commits { get; } = [];
    }

    public static void Map(WebApplication app)
    {
        app.Map("/api/v2/realtime/transcription", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await Http.Error(400, "This endpoint speaks WebSocket only.").ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var record = new SessionRecord();
            lock (Gate)
            {
                Sessions.Add(record);
                if (Sessions.Count > 200)
                {
                    Sessions.RemoveAt(0);
                }
            }
            await RunAsync(socket, record, context.RequestAborted);
        });
    }

    public static object Snapshot()
    {
        lock (Gate)
        {
            return Sessions.Select(session => new Dictionary<string, object?>
            {
                ["started_at"] = Http.Iso(session.StartedAt),
                ["format"] = session.Format,
                ["rate"] = session.Rate,
                ["end"] = session.End,
                ["commits"] = session.Commits.ToList(),
            }).ToList();
        }
    }

    private static async Task RunAsync(WebSocket socket, SessionRecord record, CancellationToken cancellation)
    {
        var samples = new List<float>();
        byte? oddByte = null;
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var message = await ReceiveTextAsync(socket, cancellation);
                if (message is null)
                {
                    SetEnd(record, "client closed the socket");
                    return;
                }
                if (message.Length == 0)
                {
                    continue; // a binary frame: not part of the protocol
                }
                JsonObject? json;
                try
                {
                    json = JsonNode.Parse(message) as JsonObject;
                }
                catch (JsonException)
                {
                    json = null;
                }
                if (json is null)
                {
                    await SendErrorAsync(socket, "Each message must be one JSON object.", cancellation);
                    continue;
                }

                switch (Http.Str(json, "type"))
                {
                    case "session.update":
                        var session = Http.Obj(json, "session");
                        var format = Http.Obj(Http.Obj(Http.Obj(session, "audio"), "input"), "format");
                        var type = Http.Str(format, "type") ?? LegacyFormat(Http.Str(session, "input_audio_format")) ?? "audio/pcm";
                        if (type is not ("audio/pcm" or "audio/pcmu" or "audio/pcma"))
                        {
                            await SendErrorAsync(socket, $"Unsupported audio format '{type}'. Use audio/pcm, audio/pcmu or audio/pcma.", cancellation);
                            break;
                        }
                        var rate = type == "audio/pcm" ? (int)(Http.Num(format, "rate") ?? 24000) : 8000;
                        if (rate < 8000 || rate > 192000)
                        {
                            await SendErrorAsync(socket, $"Unsupported sample rate {rate}.", cancellation);
                            break;
                        }
                        lock (Gate)
                        {
                            (record.Format, record.Rate) = (type, rate);
                        }
                        samples.Clear();
                        oddByte = null;
                        var echo = session?.DeepClone() as JsonObject ?? new JsonObject();
                        await SendAsync(socket, new Dictionary<string, object?> { ["type"] = "session.updated", ["session"] = echo }, cancellation);
                        break;

                    case "input_audio_buffer.append":
                        byte[] bytes;
                        try
                        {
                            bytes = Convert.FromBase64String(Http.Str(json, "audio") ?? "");
                        }
                        catch (FormatException)
                        {
                            await SendErrorAsync(socket, "input_audio_buffer.append needs base64 audio.", cancellation);
                            break;
                        }
                        oddByte = Decode(bytes, record.Format, oddByte, samples);
                        if (samples.Count > record.Rate * MaxBufferedSeconds)
                        {
                            await SendErrorAsync(socket, $"More than {MaxBufferedSeconds} seconds of audio without a commit.", cancellation);
                            samples.Clear();
                        }
                        break;

                    case "input_audio_buffer.clear":
                        samples.Clear();
                        oddByte = null;
                        await SendAsync(socket, new Dictionary<string, object?> { ["type"] = "input_audio_buffer.cleared" }, cancellation);
                        break;

                    case "input_audio_buffer.commit":
                        await CommitAsync(socket, record, samples, cancellation);
                        samples.Clear();
                        oddByte = null;
                        break;

                    case "transcription_session.close":
                        SetEnd(record, "closed on transcription_session.close");
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Transcription session closed", cancellation);
                        return;
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException)
        {
            // The app ends every session with Abort(), so a dropped connection is the normal end.
            SetEnd(record, "connection dropped");
        }
    }

    private static async Task CommitAsync(WebSocket socket, SessionRecord record, List<float> samples, CancellationToken cancellation)
    {
        var rate = record.Rate;
        var frameLength = Math.Max(1, (int)(rate * FrameSeconds));
        long soundSamples = 0;
        double levelSum = 0;
        for (var start = 0; start < samples.Count; start += frameLength)
        {
            var length = Math.Min(frameLength, samples.Count - start);
            double squares = 0;
            for (var i = start; i < start + length; i++)
            {
                squares += samples[i] * (double)samples[i];
            }
            var rms = Math.Sqrt(squares / length);
            if (rms >= SilenceRms)
            {
                soundSamples += length;
                levelSum += Math.Clamp((20 * Math.Log10(Math.Max(rms, 1e-6)) + 60) / 60, 0, 1) * length;
            }
        }

        var soundSeconds = soundSamples / (double)rate;
        var level = soundSamples == 0 ? 0 : (int)Math.Round(100 * levelSum / soundSamples);
        var transcript = soundSeconds < MinimumSoundSeconds
            ? ""
            : string.Create(CultureInfo.InvariantCulture, $"Heard {soundSeconds:0.0} seconds of sound, average level {level} percent.");
        var itemId = Http.RandomId("item_", 6);

        var words = transcript.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            await SendAsync(socket, new Dictionary<string, object?>
            {
                ["type"] = "conversation.item.input_audio_transcription.delta",
                ["item_id"] = itemId,
                ["content_index"] = 0,
                ["delta"] = i == 0 ? words[i] : " " + words[i],
            }, cancellation);
        }
        await SendAsync(socket, new Dictionary<string, object?>
        {
            ["type"] = "conversation.item.input_audio_transcription.completed",
            ["item_id"] = itemId,
            ["content_index"] = 0,
            ["transcript"] = transcript,
        }, cancellation);

        lock (Gate)
        {
            record.Commits.Add(new Dictionary<string, object?>
            {
                ["item_id"] = itemId,
                ["audio_seconds"] = Math.Round(samples.Count / (double)rate, 3),
                ["sound_seconds"] = Math.Round(soundSeconds, 3),
                ["average_level_percent"] = level,
                ["transcript"] = transcript,
            });
        }
    }

    /// <summary>Appends the decoded samples (-1..1). Returns a trailing odd byte of 16-bit audio, kept for the
    /// next chunk, since chunk boundaries are arbitrary.</summary>
    private static byte? Decode(byte[] bytes, string format, byte? oddByte, List<float> samples)
    {
        switch (format)
        {
            case "audio/pcmu":
                foreach (var value in bytes)
                {
                    samples.Add(MuLaw(value) / 32768f);
                }
                return null;
            case "audio/pcma":
                foreach (var value in bytes)
                {
                    samples.Add(ALaw(value) / 32768f);
                }
                return null;
        }
        var data = bytes;
        if (oddByte is { } first)
        {
            data = new byte[bytes.Length + 1];
            data[0] = first;
            bytes.CopyTo(data, 1);
        }
        for (var i = 0; i + 1 < data.Length; i += 2)
        {
            samples.Add((short)(data[i] | (data[i + 1] << 8)) / 32768f);
        }
        return data.Length % 2 == 1 ? data[^1] : null;
    }

    private static short MuLaw(byte value)
    {
        var u = ~value & 0xFF;
        var magnitude = ((((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4)) - 0x84;
        return (short)((u & 0x80) != 0 ? -magnitude : magnitude);
    }

    private static short ALaw(byte value)
    {
        var a = value ^ 0x55;
        var segment = (a & 0x70) >> 4;
        var magnitude = (a & 0x0F) << 4;
        magnitude = segment == 0 ? magnitude + 8 : (magnitude + 0x108) << (segment - 1);
        return (short)((a & 0x80) != 0 ? magnitude : -magnitude);
    }

    private static string? LegacyFormat(string? name) => name switch
    {
        "pcm16" => "audio/pcm",
        "g711_ulaw" => "audio/pcmu",
        "g711_alaw" => "audio/pcma",
        _ => null,
    };

    private static void SetEnd(SessionRecord record, string end)
    {
        lock (Gate)
        {
            record.End = end;
        }
    }

    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken cancellation)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellation);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Bye", cancellation);
                }
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : "";
            }
        }
    }

    private static Task SendErrorAsync(WebSocket socket, string message, CancellationToken cancellation) =>
        SendAsync(socket, new Dictionary<string, object?>
        {
            ["type"] = "error",
            ["error"] = new Dictionary<string, object?> { ["type"] = "invalid_request_error", ["message"] = message },
        }, cancellation);

    private static Task SendAsync(WebSocket socket, object message, CancellationToken cancellation) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Http.Options), WebSocketMessageType.Text, true, cancellation);
}
