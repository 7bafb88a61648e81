/*
 * Shows a paged PvP record for one character. It has two views: a list of opponents, and a
 * per-skill breakdown against a chosen opponent. The host polls TakeRequest, sends the request,
 * and passes replies back through Apply. Apply ignores replies that no longer match the current
 * opponent and page. Every state change calls Refresh or invalidates the cache so the contents are
 * drawn again. DrawContents rebuilds the clickable button list each time it runs, and
 * OnLeftPointerDown hit-tests against that list.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class PvpLogWindow : GameFloatingWindow, IDisposable
{
    private readonly long _characterId;
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Button bounds are stored relative to the window's top-left, so they stay valid if the window
    /// moves.
    /// </summary>
    private readonly List<(RectangleF Bounds, Action Activate)> _buttons = [];
    private InterfaceLanguage _language;
    private UiTextStyle _title;
    private UiTextStyle _text;
    /// <summary>
    /// Null means the current page is still loading.
    /// </summary>
    private PvpLogPageMessage? _data;
    private string _opponentName = string.Empty;
    /// <summary>
    /// Zero selects the all-opponents list; any other value is the opponent shown in the per-skill
    /// view.
    /// </summary>
    private long _opponent;
    private int _page;
    /// <summary>
    /// A pending clear that rides on the next request only.
    /// </summary>
    private bool _clear;
    private bool _confirmClear;
    /// <summary>
    /// A Stopwatch timestamp before which TakeRequest stays silent.
    /// </summary>
    private long _nextRequest;

    public PvpLogWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        long characterId) : base(
            860,
            600,
            34,
            860,
            600,
            860,
            600,
            null,
            UiWindowAnchor.Center)
    {
        _characterId = characterId;
        _language = language;
        (_title, _text) = Styles(renderer, language);
    }

    /// <summary>
    /// Resetting _nextRequest lets a request go out at once, and an armed clear is cancelled. The
    /// opponent and page are kept, so the window reopens on the last view.
    /// </summary>
    public void Open()
    {
        _nextRequest = 0;
        _confirmClear = false;
        OpenWindow();
        _cache.Invalidate();
    }

    /// <summary>
    /// While open, this returns a request at most once every two seconds, so the shown page keeps
    /// refreshing. The clear flag is sent once and then dropped.
    /// </summary>
    public PvpLogRequestMessage? TakeRequest()
    {
        var now = Stopwatch.GetTimestamp();
        if (!IsOpen || now < _nextRequest)
        {
            return null;
        }

        _nextRequest = now + Stopwatch.Frequency * 2;
        var request = new PvpLogRequestMessage(_opponent, _page, _clear);
        _clear = false;
        return request;
    }

    public void Apply(PvpLogPageMessage page)
    {
        // Drops late replies, such as a page 1 reply arriving after the user has moved to page 2.
        if (page.CharacterId != _characterId || page.OpponentId != _opponent || page.Page != _page)
        {
            return;
        }

        _data = page;
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The old styles are disposed before Styles replaces them.
        _title.Dispose();
        _text.Dispose();
        _language = language;
        (_title, _text) = Styles(renderer, language);
        _cache.Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
        {
            return;
        }

        ArrangeWindow(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Converts the pointer to window-local space to match the stored button bounds. A hit
        // consumes the press; otherwise the base class handles it.
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        foreach (var (bounds, activate) in _buttons)
        {
            if (!bounds.Contains(local))
            {
                continue;
            }

            activate();
            UiButtonFeedback.Play();
            _cache.Invalidate();
            return;
        }

        base.OnLeftPointerDown(point);
    }

    /// <summary>
    /// A negative delta (wheel down) moves to the next page. Returns true only when the wheel event
    /// is used.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || delta == 0)
        {
            return false;
        }

        ChangePage(delta < 0 ? 1 : -1);
        return true;
    }

    private void ChangePage(int delta)
    {
        // There are 16 rows per page, so 33 rows give a last page index of 2. While a page is still
        // loading the maximum is the current page, so the page never jumps back to 0.
        var maximum = _data is { } data ? Math.Max(0, (data.TotalRows - 1) / 16) : _page;
        _page = Math.Clamp(_page + delta, 0, maximum);
        Refresh();
    }

    private void Refresh()
    {
        // Clearing the data shows "Loading…". Zeroing the timer makes the next TakeRequest send at
        // once.
        _data = null;
        _nextRequest = 0;
        _cache.Invalidate();
    }

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Buttons are re-registered on every draw, so hit areas match the last drawn layout.
        _buttons.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.MenuPvpRecord, UiWindowChrome.GetArtworkTitleBounds(Bounds), _title, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _title, palette);
        var area = GetWindowContentBounds(12);
        void Text(string text,
            float x,
            float y,
            float width) => renderer.Text(text, new RectangleF(area.Left + x, area.Top + y, width, 26), _text, palette.Text);
        void Button(string label,
            float x,
            float y,
            float width,
            Action action)
        {
            var bounds = new RectangleF(area.Left + x, area.Top + y, width, 26);
            renderer.FillRounded(bounds, 5, palette.Button);
            renderer.OutlineRounded(bounds, 5, palette.FieldBorder);
            renderer.Text(label, bounds, _text, palette.Text);
            _buttons.Add((new RectangleF(bounds.X - Bounds.X, bounds.Y - Bounds.Y, bounds.Width, bounds.Height), action));
        }

        Text(_opponent == 0 ? "This character • Select an opponent for damage by skill" : "Skills against " + _opponentName, 0, 0, 630);
        // Clear takes two clicks. The first only arms the confirmation; the second returns to page
        // 0 of the opponent list and queues the clear.
        Button(_confirmClear ? "Confirm Clear" : "Clear", 700, 0, 125, () =>
        {
            if (!_confirmClear)
            {
                _confirmClear = true;
                return;
            }

            _confirmClear = false;
            _opponent = 0;
            _page = 0;
            _clear = true;
            Refresh();
        });
        if (_confirmClear)
        {
            Text("Clear all PvP records for this character? Click Confirm Clear to reset.", 0, 28, 830);
        }
        else if (_data is { } clearSummary)
        {
            Text($"Total dealt: {clearSummary.Totals.DamageDealt:N0}    Taken: {clearSummary.Totals.DamageTaken:N0}    Kills: {clearSummary.Totals.Kills:N0}    Deaths: {clearSummary.Totals.Deaths:N0}", 0, 28, 830);
        }

        var headings = new[] { _opponent == 0 ? "Opponent / Profile / Class / Gender" : "Skill / Source", "Damage dealt", "Damage taken", "Kills", "Deaths" };
        var columns = new[] { 0f, 390, 530, 670, 745 };
        var widths = new[] { 380f, 135, 135, 70, 80 };
        for (var i = 0; i < headings.Length; i++)
        {
            Text(headings[i], columns[i], 62, widths[i]);
        }

        if (_data is { } page)
        {
            for (var index = 0; index < page.Rows.Count; index++)
            {
                var row = page.Rows[index];
                // Rows are 25 units apart from y 90, so the sixteenth row sits at 465, above the
                // bottom controls at 502.
                var y = 90 + index * 25;
                if (_opponent == 0)
                {
                    // In the opponent list, each name is a button that opens that opponent's
                    // per-skill view at page 0.
                    Button($"{row.Name} • {row.Profile} / {_language.ClassName(row.Class)} / {row.Gender}", 0, y, 380, () =>
                    {
                        _opponent = row.OpponentId;
                        _opponentName = row.Name;
                        _page = 0;
                        _confirmClear = false;
                        Refresh();
                    });
                }
                else
                {
                    Text(SkillName(row.Magic) + (row.Pet ? " (pet)" : ""), 0, y, 380);
                }

                Text(row.Totals.DamageDealt.ToString("N0"), columns[1], y, widths[1]);
                Text(row.Totals.DamageTaken.ToString("N0"), columns[2], y, widths[2]);
                Text(row.Totals.Kills.ToString("N0"), columns[3], y, widths[3]);
                Text(row.Totals.Deaths.ToString("N0"), columns[4], y, widths[4]);
            }

            if (page.TotalRows == 0)
            {
                Text("No PvP damage recorded yet.", 0, 110, 800);
            }
        }
        else
        {
            Text("Loading…", 0, 110, 800);
        }

        if (_opponent != 0)
        {
            Button("All opponents", 0, 502, 150, () =>
            {
                _opponent = 0;
                _page = 0;
                Refresh();
            });
        }

        if (_page > 0)
        {
            Button(_language.RankingPrevious, 300, 502, 100, () => ChangePage(-1));
        }

        Text($"Page {_page + 1}", 430, 502, 120);
        // Next shows only when rows exist past this page: on page 0 with 20 total rows, 16 < 20
        // shows it.
        if (_data is { } dataPage
            && (_page + 1) * 16 < dataPage.TotalRows)
        {
            Button(_language.RankingNext, 550, 502, 100, () => ChangePage(1));
        }
    }

    private static string SkillName(MagicType magic)
    {
        if (magic == MagicType.None)
        {
            return "Basic attack / item effect";
        }

        // "Mir3TaoistCombatKick" first becomes "Mir 3 • TaoistCombatKick". The second replace
        // splits lower-to-upper boundaries, giving "Mir 3 • Taoist Combat Kick".
        var normalized = Regex.Replace(magic.ToString(), "^Mir([23])", "Mir $1 • ");
        return Regex.Replace(normalized, "([a-z])([A-Z])", "$1 $2");
    }

    private static (UiTextStyle Title, UiTextStyle Text) Styles(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading, language.ReadingDirection));
    }

    /// <summary>
    /// Releases the cache and both text styles created in the constructor or by SetLanguage.
    /// </summary>
    public void Dispose()
    {
        _cache.Dispose();
        _title.Dispose();
        _text.Dispose();
    }
}
