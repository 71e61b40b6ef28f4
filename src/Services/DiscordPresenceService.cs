/*
 * Publishes a Rich Presence activity over Discord's local IPC pipe using its framed JSON protocol.
 * Connect stores the links and hands pipe discovery to a background task, which opens the first
 * responding pipe, sends a handshake, waits for one reply frame, sends SET_ACTIVITY, then leaves a
 * read loop draining replies. Every frame is an 8-byte header, opcode then body length as
 * little-endian 32-bit integers, followed by UTF-8 JSON. A write failure or a missing handshake
 * reply calls Dispose, which clears _pipe; because Connect only skips when _pipe is set, a later
 * Connect can try again.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RalroLio.Services;

/// <summary>
/// Minimal Discord Rich Presence client built directly on the local Discord IPC named pipe.
/// No NuGet dependency, no extra process: Discord exposes \\.\pipe\discord-ipc-{0..9} for local apps.
/// All failures are swallowed: a missing/closed pipe simply means no presence, never a crash.
/// </summary>
public sealed class DiscordPresenceService : IDisposable
{
    /// <summary>
    /// Captured when the instance is built, not when the pipe connects, so Discord's elapsed timer
    /// counts from service creation; the value is in Unix seconds.
    /// </summary>
    private readonly long _startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private NamedPipeClientStream? _pipe;
    private string _websiteUrl = string.Empty;
    private string _discordUrl = string.Empty;

    public bool IsConnected => _pipe?.IsConnected == true;

    public void Connect(string applicationId, string websiteUrl, string discordUrl)
    {
        // A blank application ID disables presence; an existing pipe means a connection already
        // exists, so repeated calls do nothing.
        if (string.IsNullOrWhiteSpace(applicationId) || _pipe != null)
        {
            return;
        }

        _websiteUrl = websiteUrl;
        _discordUrl = discordUrl;

        // Connecting to the pipe may wait, so it runs off the UI thread.
        _ = Task.Run(() => ConnectCore(applicationId));
    }

    private void ConnectCore(string applicationId)
    {
        // Probes discord-ipc-0 through discord-ipc-9 with a 100 ms timeout each and keeps the
        // first that accepts, so with no Discord running this loop can take about one second
        // before giving up.
        for (var index = 0; index < PipeCount; index++)
        {
            try
            {
                var pipe = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(100);
                _pipe = pipe;
                break;
            }
            catch (Exception)
            {
                continue;
            }
        }

        if (_pipe == null)
        {
            return;
        }

        // Opcode 0 handshake: protocol version 1 plus the application ID that the activity will be
        // shown under.
        Send(OpcodeHandshake, new { v = 1, client_id = applicationId });

        // Discord must answer the handshake with a frame before the pipe is usable.
        if (!TryReadFrame())
        {
            // No reply frame, from a closed pipe or a read error, tears the connection down
            // instead of sending activity into an unusable pipe.
            Dispose();
            return;
        }

        SetActivity();

        // Keep draining incoming frames so Discord's send buffer can never back up.
        _ = DrainAsync();
    }

    private bool TryReadFrame()
    {
        var pipe = _pipe;
        if (pipe == null)
        {
            return false;
        }

        try
        {
            var header = new byte[8];
            pipe.ReadExactly(header);
            // Bytes 0-3 hold the opcode, ignored here; bytes 4-7 hold the body length, and the
            // body is read and discarded so the stream stays aligned on the next header. A zero or
            // negative length skips the body read.
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            if (length > 0)
            {
                pipe.ReadExactly(new byte[length]);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Update the activity shown on Discord.</summary>
    public void SetActivity()
    {
        // Callers may reach this before the background connect finishes; with no pipe yet it does
        // nothing.
        if (_pipe == null)
        {
            return;
        }

        // details and state show the site and Discord links without their scheme, while the
        // buttons carry the full URLs; the nonce is a fresh GUID for each request.
        Send(OpcodeFrame, new
        {
            cmd = "SET_ACTIVITY",
            nonce = Guid.NewGuid().ToString(),
            args = new
            {
                pid = Environment.ProcessId,
                activity = new
                {
                    details = WithoutScheme(_websiteUrl),
                    state = WithoutScheme(_discordUrl),
                    timestamps = new { start = _startedAt },
                    assets = new { large_image = "logo", large_text = "Galvator - Conquest of Azeroth" },
                    buttons = new[]
                    {
                        new { label = "Website", url = _websiteUrl },
                        new { label = "Discord", url = _discordUrl }
                    }
                }
            }
        });
    }

    private static string WithoutScheme(string url)
    {
        return System.Text.RegularExpressions.Regex.Replace(url, "https?://", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .TrimEnd('/');
    }

    private void Send(int opcode, object payload)
    {
        var pipe = _pipe;
        if (pipe == null)
        {
            return;
        }

        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        // Example: a 120-byte JSON body gives a 128-byte frame whose first four bytes hold the
        // opcode and next four hold 120.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);

        try
        {
            pipe.Write(frame);
            pipe.Flush();
        }
        catch (Exception)
        {
            // A failed write drops the connection; later Send and SetActivity calls then return
            // early because _pipe is null.
            Dispose();
        }
    }

    private async Task DrainAsync()
    {
        var buffer = new byte[4096];
        try
        {
            // Reads into a scratch buffer until the pipe reports end of stream, disconnects or is
            // cleared by Dispose; an exception from a disposed pipe is swallowed and ends the
            // loop.
            while (_pipe is { IsConnected: true } pipe && await pipe.ReadAsync(buffer) > 0)
            {
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        var pipe = _pipe;
        // _pipe is cleared before disposal so the other methods stop using it, and disposal errors
        // are ignored.
        _pipe = null;
        try
        {
            pipe?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private const int OpcodeHandshake = 0;
    private const int OpcodeFrame = 1;
    private const int PipeCount = 10;
}
