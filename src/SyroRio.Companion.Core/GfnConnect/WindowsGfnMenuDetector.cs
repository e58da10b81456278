using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using Sdcb.PaddleOCR;
using Sdcb.PaddleOCR.Models;
using Sdcb.PaddleOCR.Models.Online;
using Sdcb.PaddleInference;

namespace SyroRio.Companion.Core.GfnConnect;

/// <summary>
/// Windows <see cref="IGfnMenuDetector"/>. Finds the GFN window, grabs its pixels, OCRs them and reports the menu the
/// moment it is legibly there.
/// </summary>
/// <remarks>
/// <para><b>Capture uses <c>PrintWindow</c>, not a screen grab.</b> <c>PrintWindow(PW_RENDERFULLCONTENT)</c> renders the
/// window's own content into our bitmap, whether or not other windows cover it.</para>
///
/// <para><b>Language.</b> English first, then German, Polish, Dutch and Portuguese. Whichever fires is the menu; the
/// language is only logged.</para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsGfnMenuDetector : IGfnMenuDetector
{
    private readonly ILogger<WindowsGfnMenuDetector> _logger;
    private readonly object _lock = new();
    private Thread? _thread;
    private CancellationTokenSource? _cts;

    public WindowsGfnMenuDetector(ILogger<WindowsGfnMenuDetector> logger) => _logger = logger;

    public bool IsSupported => true;

    public event Action? MenuDetected;

    public void Start()
    {
        CancellationToken token;
        lock (_lock)
        {
            // A live thread means detection is already running. A thread that has finished (menu
            // seen, gave up, or model failed) allows a fresh start with new streaks.
            if (_thread is { IsAlive: true }) return;
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            // The token is captured here, not read from _cts inside the loop, because Stop sets
            // _cts to null.
            _thread = new Thread(() => RunLoop(token)) { IsBackground = true, Name = "gfn-menu-detector" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Cancelling wakes the WaitOne in RunLoop at once rather than after a full poll
            // interval. Stop does not join the thread, so the loop may finish its current frame
            // after Stop returns.
            _cts?.Cancel();
            _cts = null;
            _thread = null;
        }
    }

    public void Dispose() => Stop();

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    // After this long without seeing the menu, detection stops instead of polling forever.
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(5);

    // The main menu's button words per language; English first.
    private static readonly LanguageKeywords[] Languages =
    [
        new("EN", ["INVENTORY", "LOADOUT", "PLAY", "STORE", "NEWS"]),
        new("DE", ["INVENTAR", "AUSRUSTUNG", "SPIELEN", "SHOP", "NEUIGKEITEN"]),
        new("PL", ["EKWIPUNEK", "WYPOSAZENIE", "GRAJ", "SKLEP", "AKTUALNOSCI"]),
        new("NL", ["INVENTARIS", "UITRUSTING", "SPELEN", "WINKEL", "NIEUWS"]),
        new("PT", ["INVENTARIO", "EQUIPAMENTO", "JOGAR", "LOJA", "NOTICIAS"]),
    ];

    private static readonly char[] WordTrimChars = ['.', ',', '!', '?', ':', ';', '"', '\'', '·', '|'];

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    // ReSharper disable once InconsistentNaming
    private const uint PW_RENDERFULLCONTENT = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint flags);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>How many keywords of one language's set must be on screen at once.</summary>
    private const int MinKeywordMatches = 4;

    /// <summary>Consecutive qualifying polls it takes before the menu is reported.</summary>
    private const int MenuReadyStreak = 2;

    private void RunLoop(CancellationToken cancellationToken)
    {
        _logger.LogInformation("GFN menu detector: loading OCR model.");

        FullOcrModel model;
        try
        {
            // Blocking on the download is acceptable because this runs on the detector's own
            // background thread, never the caller's.
            model = OnlineFullModels.EnglishV3.DownloadAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "GFN menu detector: failed to load OCR model; auto-detection unavailable this session.");
            // Returning here means MenuDetected never fires for this Start; the thread ends, so a
            // later Start may try again.
            return;
        }

        // CLS off: text there is horizontal, and the classifier exists only to flip rotated crops.
        var engine = new PaddleOcrAll(model, PaddleDevice.Mkldnn())
        {
            AllowRotateDetection = false,
            Enable180Classification = false
        };

        try
        {
            _logger.LogInformation("GFN menu detector: watching for CS2's main menu.");

            // Consecutive qualifying frames per language, indexed like Languages.
            var streaks = new int[Languages.Length];

            // The deadline is measured from when the model is ready, so download time does not use up
            // the 5 minutes.
            var giveUpAt = DateTime.UtcNow + GiveUpAfter;

            while (!cancellationToken.IsCancellationRequested)
            {
                if (DateTime.UtcNow >= giveUpAt)
                {
                    _logger.LogInformation("GFN menu detector: gave up after {Timeout} without detecting the menu.",
                        GiveUpAfter);
                    break;
                }

                try
                {
                    var detected = RunOneFrame(engine, streaks);
                    if (detected is not null)
                    {
                        _logger.LogInformation("GFN menu detected ({Language}).", detected);
                        // Handlers run on the detector thread; an exception from one lands in the
                        // catch below, and the loop then keeps polling.
                        MenuDetected?.Invoke();
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A frame failing (window closed mid-capture, GDI hiccup) is routine; the next one is fine.
                    _logger.LogDebug(ex, "GFN menu detector: frame failed.");
                    // A failed frame breaks consecutiveness, so no streak survives across it.
                    Array.Clear(streaks);
                }

                // WaitOne returns early on cancellation; the while condition then ends the loop.
                cancellationToken.WaitHandle.WaitOne(PollInterval);
            }
        }
        finally
        {
            // The engine owns the model and native memory this loop alone uses; on every exit path (menu seen, gave up,
            // cancelled) it goes, rather than idling on a parked thread until the process ends.
            engine.Dispose();
        }
    }

    /// <returns>The language whose menu was just seen, or <c>null</c> if this frame shows none.</returns>
    private static string? RunOneFrame(PaddleOcrAll engine, int[] streaks)
    {
        var (hwnd, title) = GfnWindowLocator.Find();
        if (hwnd == nint.Zero)
        {
            // Nothing to read. Reset rather than carrying a streak across a GFN window that went and came back.
            Array.Clear(streaks);
            return null;
        }

        // Only frames from a streaming window can qualify.
        var isStream = GfnWindowLocator.IsStreamTitle(title);

        using var bitmap = CapturePrintWindow(hwnd);
        if (bitmap is null)
        {
            Array.Clear(streaks);
            return null;
        }

        // The engine reads an OpenCV Mat; the bitmap is converted once here.
        using var frameMat = BitmapToMat(bitmap);
        var result = engine.Run(frameMat);
        // Regions are joined with spaces before splitting, so a word split across two OCR regions
        // is read as two words, never as one.
        var words = Tokenize(string.Join(' ', result.Regions.Select(r => r.Text)));

        for (var index = 0; index < Languages.Length; index++)
        {
            // Counting is case-insensitive because the set is built with OrdinalIgnoreCase;
            // uppercase keywords still match the lowercased tokens.
            var matched = Languages[index].Keywords.Count(words.Contains);

            // A non-stream title zeroes every streak even when all keywords are visible, so a menu
            // in a non-streaming GFN window never counts.
            var qualifies = isStream && matched >= MinKeywordMatches;

            // Any frame that does not qualify resets this language to zero. With MenuReadyStreak 2
            // and a 2-second poll, the menu must hold for two polls in a row, about 2 seconds
            // apart.
            streaks[index] = qualifies ? streaks[index] + 1 : 0;

            // Languages are checked in array order, so when two qualify on the same frame the
            // earlier one, English first, is reported.
            if (streaks[index] >= MenuReadyStreak)
                return Languages[index].Name;
        }

        return null;
    }

    /// <summary>
    /// Capture the window exactly as it stands, regardless of what is on top of it. <c>null</c> if it can't be
    /// (the window went away between the locate and the paint).
    /// </summary>
    private static Bitmap? CapturePrintWindow(nint hwnd)
    {
        // A false return usually means the handle went stale after Find.
        if (!GetWindowRect(hwnd, out var rect)) return null;

        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        // A zero or negative size, such as a minimized or collapsed window, cannot back a Bitmap.
        if (width <= 0 || height <= 0) return null;

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            var dc = graphics.GetHdc();
            try
            {
                // The return value is ignored, so a failed paint yields a blank bitmap. That
                // bitmap carries no keywords and so only resets streaks.
                PrintWindow(hwnd, dc, PW_RENDERFULLCONTENT);
            }
            finally
            {
                // The HDC must be released before the Graphics is disposed and before the bitmap
                // is read.
                graphics.ReleaseHdc(dc);
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Hand the captured bitmap to the OCR engine: encode it as PNG and decode that as a colour Mat.
    /// </summary>
    private static Mat BitmapToMat(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);

        // ImreadModes.Color drops alpha and gives 3-channel BGR.
        return Cv2.ImDecode(stream.ToArray(), ImreadModes.Color);
    }

    /// <summary>Lowercase word tokens, punctuation shaved off. Whole-word comparison rather than <c>Contains</c> on
    /// the raw text: a UI anchor inside a longer word isn't that anchor.</summary>
    private static HashSet<string> Tokenize(string text)
    {
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim(WordTrimChars))
            .Where(w => w.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The menu keywords of one language.</summary>
    private sealed record LanguageKeywords(string Name, string[] Keywords);
}
