/*
 * Checks the launcher's language switch, how the client locale config is rewritten, the framed
 * exchange over the `discord-ipc-0` pipe, and the main window the launcher builds. Test
 * parallelization is turned off below. This matters because `SetLanguage` changes a static
 * language setting that other tests read. It also keeps the single-instance pipe server from
 * competing with a `MainForm` built in another test.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RalroLio.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalroLio.Tests;

public class LauncherTests
{
    [Fact]
    public void Language_switches_text_and_rewrites_only_the_first_line_of_an_existing_client_config()
    {
        // A fresh GUID-named temp folder means no earlier `WTF/Config.wtf` can exist there, and
        // the `finally` block deletes it.
        var installPath = Path.Combine(Path.GetTempPath(), "ralrolio-" + Guid.NewGuid().ToString("N"));
        try
        {
            LocalizationService.SetLanguage("de");
            Assert.Equal("Bereit.", LocalizationService.Get("Ready"));
            // An unknown language code is expected to fall back to English text, and an unknown
            // key is expected to come back unchanged as its own text.
            LocalizationService.SetLanguage("xx");
            Assert.Equal("Ready.", LocalizationService.Get("Ready"));
            Assert.Equal("NoSuchKey", LocalizationService.Get("NoSuchKey"));

            // The install folder does not exist yet, so `SetLocale` must leave the disk untouched;
            // the next assertion checks that nothing was created.
            ClientConfigService.SetLocale(installPath, LocalizationService.WowLocaleCodes["fr"]);
            Assert.False(Directory.Exists(installPath));

            Directory.CreateDirectory(Path.Combine(installPath, "WTF"));
            var configPath = Path.Combine(installPath, "WTF", "Config.wtf");
            // The config has two lines so the test can prove that only the locale line changes and
            // the resolution line is kept as written.
            File.WriteAllLines(configPath, ["SET locale \"enUS\"", "SET gxResolution \"1920x1080\""]);
            ClientConfigService.SetLocale(installPath, LocalizationService.WowLocaleCodes["fr"]);
            Assert.Equal(["SET locale \"frFR\"", "SET gxResolution \"1920x1080\""], File.ReadAllLines(configPath));
        }
        finally
        {
            // Puts the static language back to English so later tests that compare against
            // `Get("Ready")` see the default text.
            LocalizationService.SetLanguage("en");
            if (Directory.Exists(installPath))
            {
                Directory.Delete(installPath, recursive: true);
            }
        }
    }

    [Fact]
    public async Task Discord_presence_handshakes_then_sets_the_activity()
    {
        // A MainForm built just before tries discord-ipc-0 for its first 100 ms: let that attempt pass.
        await Task.Delay(300);
        // The server is created before `Connect` so the service's attempt finds the pipe;
        // `maxNumberOfServerInstances` is 1, so a second server by that name could not start.
        using var server = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var presence = new DiscordPresenceService();
        presence.Connect("1234", "HTTPS://galvator.example/", "https://discord.gg/example-invite");
        // Bounds every wait at 10 seconds, so a client that never connects or never writes fails
        // the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await server.WaitForConnectionAsync(timeout.Token);

        // The first frame must be the handshake, opcode 0, carrying the client id passed to
        // `Connect`.
        var (opcode, handshake) = await ReadFrameAsync(server, timeout.Token);
        Assert.Equal(0, opcode);
        Assert.Equal("1234", handshake.GetProperty("client_id").GetString());

        // Answers with a READY dispatch as opcode 1, framed like the reads below: a 4-byte
        // little-endian opcode, then a 4-byte little-endian body length, then the JSON.
        var ready = Encoding.UTF8.GetBytes("{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), ready.Length);
        await server.WriteAsync(header.Concat(ready).ToArray(), 0, header.Length + ready.Length, timeout.Token);

        // The activity is expected only after READY arrives, as a second frame with opcode 1.
        var (frameOpcode, frame) = await ReadFrameAsync(server, timeout.Token);
        Assert.Equal(1, frameOpcode);
        Assert.Equal("SET_ACTIVITY", frame.GetProperty("cmd").GetString());
        var activity = frame.GetProperty("args").GetProperty("activity");
        Assert.Equal("galvator.example", activity.GetProperty("details").GetString());
        Assert.Equal("discord.gg/example-invite", activity.GetProperty("state").GetString());
    }

    /// <summary>
    /// Reads one frame: the 8-byte header first, then exactly as many body bytes as its second int
    /// gives, and returns the opcode with the parsed JSON body.
    /// </summary>
    private static async Task<(int Opcode, JsonElement Body)> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = await ReadBytesAsync(stream, 8, ct);
        var body = await ReadBytesAsync(stream, BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)), ct);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonDocument.Parse(body).RootElement);
    }

    private static async Task<byte[]> ReadBytesAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        // `ReadAsync` may return fewer bytes than asked for, so the loop keeps reading until
        // `count` is filled. A read of 0 means the pipe closed, and it fails the assertion instead
        // of looping forever.
        for (var offset = 0; offset < count;)
        {
            var read = await stream.ReadAsync(buffer, offset, count - offset, ct);
            Assert.True(read > 0, "pipe closed");
            offset += read;
        }

        return buffer;
    }

    [Fact]
    public void Start_builds_the_main_window_with_its_art_and_ready_status()
    {
        using var form = new MainForm();

        // The window's client area is expected to be exactly 1120 by 680.
        Assert.Equal(new Size(1120, 680), form.ClientSize);
        Assert.NotNull(form.Icon);
        // Searches every nested control for the localized ready text, wherever the status label
        // sits in the tree.
        Assert.Contains(AllControls(form), control => control.Text == LocalizationService.Get("Ready"));
    }

    [Fact]
    public void A_press_on_a_news_card_leaves_its_click_to_open_the_news()
    {
        using var form = new MainForm();
        // A news card is taken to be the first hand-cursor panel that holds a label.
        var card = AllControls(form).OfType<Panel>().First(panel => panel.Cursor == Cursors.Hand && panel.Controls.OfType<Label>().Any());
        // `OnMouseDown` is protected, so reflection calls it directly to simulate a left press at
        // (20, 100) without real input.
        var onMouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!;

        // Here mono lacks user32's ReleaseCapture, so a press that starts the window drag throws.
        Assert.Null(Record.Exception(() => onMouseDown.Invoke(card, [new MouseEventArgs(MouseButtons.Left, 1, 20, 100, 0)])));
    }

    /// <summary>
    /// Walks the tree depth first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => AllControls(child).Prepend(child));
}
