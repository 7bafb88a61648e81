/*
 * Exercises the client's NPC services end to end, and checks the price and message rules beneath
 * them. NpcTests connects a real MainForm to a StandInServer, signs in, creates a character and
 * reaches GameScene. It then drives the scene only through pointer events at points the windows
 * themselves drew. Every wait runs through PumpUntil, which repeatedly processes the network,
 * records dispatched message names, updates and draws the scene, and sends the resulting game
 * action. Private fields are read by name through StandInForm, so a renamed field breaks these
 * tests. NpcRuleTests checks ItemSaleRules, ItemRepairRules, message validation and window
 * validation directly, with no server.
 */
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Talking to the stand-in's Merchant in the Town and using its services, through MainForm and
/// GameScene as the program joins them: a click on the NPC, presses on the windows' own buttons
/// (found where the windows drew them), each request sent by ProcessGameAction and each reply taken
/// by ProcessServerFrame.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class NpcTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new NpcTests instance for each test, so every test gets its own device,
    /// server and form, and Dispose tears them down afterwards.
    /// </summary>
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    private readonly StandInServer _server = new();
    private readonly MainForm _form = new();
    /// <summary>
    /// Stays null until EnterGame reaches the game scene; PumpUntil checks for null so that before
    /// then it only processes the network.
    /// </summary>
    private GameScene _scene = null!;
    /// <summary>
    /// Message names are added by Pump and never removed during a test, so once Received reports a
    /// message it keeps reporting it, even if it arrived during an earlier wait.
    /// </summary>
    private readonly HashSet<string> _received = [];

    public void Dispose()
    {
        // The server is disposed first, then the form, and the audio and graphics devices last.
        _server.Dispose();
        _form.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
    }

    [Fact]
    public void Dialogue_AClickOnTheNpcOpensItsFirstPage_AButtonTheNext_TheGuideWalksThere_AndClosingIsAnswered()
    {
        EnterGame("dia@example.com");
        TalkTo("Merchant");
        Assert.Contains("Ask for directions", PageText());

        PressChoice("Ask for directions");
        PumpUntil(() => PageText().Contains("Take me to the Merchant"));
        var merchant = Objects().OfType<NpcObject>().Single(npc => npc.Name == "Merchant");
        // Distance is Chebyshev, so this proves the character starts more than one cell from the
        // Merchant in every direction, and the guide's walk is what brings it next to the NPC.
        Assert.True(Distance(User().Location, merchant.Location) > 1);
        PressChoice("Take me to the Merchant");
        PumpUntil(() => Distance(User().Location, merchant.Location) <= 1);

        // Back should return to the first page, which offers Buy goods again.
        PressChoice("Back");
        PumpUntil(() => PageText().Contains("Buy goods"));
        // Esc closes the dialogue; the client tells the server, which answers NpcDialogueClosed.
        _scene.CloseWindows();
        PumpUntil(() => Received("NpcDialogueClosed"));
        // The window is checked only after the server's answer has arrived, not straight after
        // CloseWindows.
        Assert.False(Window<NpcWindow>("_npcWindow").IsOpen);
    }

    [Fact]
    public void Leaving_WalkingOutOfTheNpcsRangeClosesTheOpenServiceAndTheDialogue()
    {
        EnterGame("lea@example.com");
        TalkTo("Merchant");
        PressChoice("Sell items");
        PumpUntil(() => Window<NpcSellWindow>("_npcSellWindow").IsOpen);
        // Opening another service closes the one open.
        PressChoice("Buy goods");
        // Both conditions must hold in the same round: the sell service was closed by the server
        // and the shop window is already open.
        PumpUntil(() => Received("NpcSellClosed") && Window<NpcShopWindow>("_npcShopWindow").IsOpen);
        Assert.False(Window<NpcSellWindow>("_npcSellWindow").IsOpen);

        // The left button held at the viewport's left edge walks the character west.
        var bounds = _scene.Viewport.Bounds;
        // The point is 20 logical units inside the viewport's left edge at half its height,
        // converted to physical pixels. No PointerUp follows until the dialogue has closed, so the
        // button stays held and the character keeps walking for up to 30 seconds.
        _scene.PointerDown(MouseButtons.Left, Point.Round(_scene.Viewport.Scale.ToPhysical(new PointF(bounds.Left + 20, bounds.Top + bounds.Height / 2))), 1, false, false, false);
        PumpUntil(() => Received("NpcDialogueClosed"), seconds: 30);
        _scene.PointerUp(MouseButtons.Left);
        // NpcShopClosed may have arrived before NpcDialogueClosed; _received still holds it
        // because entries are never removed.
        Assert.True(Received("NpcShopClosed"));
        Assert.False(Window<NpcShopWindow>("_npcShopWindow").IsOpen);
        Assert.False(Window<NpcWindow>("_npcWindow").IsOpen);
    }

    [Fact]
    public void Shop_BuyingTakesThePriceAndFillsTheBag_AndMoreThanTheGoldPaysForIsRefused()
    {
        EnterGame("sho@example.com");
        TalkTo("Merchant");
        PressChoice("Buy goods");
        var shop = Window<NpcShopWindow>("_npcShopWindow");
        PumpUntil(() => shop.IsOpen);
        // The baseline is taken after the shop opens, so later checks count only this test's
        // purchases.
        var gold = Inventory().Gold;
        var potion = Definition("Health Potion");
        var carried = Carried(potion.Id);

        Press(shop, "Buy", potion.Id);
        PumpUntil(() => Carried(potion.Id) == carried + 1);
        // A single press buys exactly one potion, so the gold falls by one unit price.
        Assert.Equal(gold - potion.Price, Inventory().Gold);

        // The most the bag takes costs more than the gold left: nothing is bought.
        Press(shop, "QuantityMaximum");
        Press(shop, "Buy", potion.Id);
        PumpUntil(() => ChatLines().Contains("You do not have enough gold."));
        // Comparing a tuple checks gold and count in one assertion and shows both values if it
        // fails.
        Assert.Equal((gold - potion.Price, carried + 1), (Inventory().Gold, Carried(potion.Id)));
    }

    [Fact]
    public void QuickBuy_ATargetIsKept_AndQuickBuyTopsTheBagUpToIt()
    {
        EnterGame("qui@example.com");
        TalkTo("Merchant");
        PressChoice("Buy goods");
        var shop = Window<NpcShopWindow>("_npcShopWindow");
        PumpUntil(() => shop.IsOpen);
        var gold = Inventory().Gold;
        var potion = Definition("Health Potion");
        var carried = Carried(potion.Id);

        Press(shop, "OpenSettings");
        // Starting from the settings' default, one TargetUpTen step gives the target of 10 that
        // the wait below expects.
        Press(shop, "TargetUpTen");
        Press(shop, "SaveTarget", potion.Id);
        // The targets come first, then the shop's state, whose target offers the Quick Buy button.
        PumpUntil(() => Get<Dictionary<long, int>?>(_scene, "_quickBuyTargets") is { } targets && targets.TryGetValue(potion.Id, out var target) && target == 10
            && Get<NpcShopStateMessage?>(shop, "_state")?.Stock.Single(stock => stock.ItemId == potion.Id).QuickBuyTarget == 10);
        Press(shop, "CloseSettings");

        Press(shop, "QuickBuy");
        PumpUntil(() => Get<NpcQuickBuyPreviewMessage?>(shop, "_quickBuyPreview") is not null);
        // The preview tops the stack up to the target, for example carrying 3 gives a single line
        // of 7 potions.
        Assert.Equal((potion.Id, 10 - carried), Get<NpcQuickBuyPreviewMessage?>(shop, "_quickBuyPreview")!.Value.Items.Select(item => (item.ItemId, item.Amount)).Single());
        Press(shop, "ConfirmQuickBuy");
        PumpUntil(() => Carried(potion.Id) == 10);
        // Continuing the example, 7 potions at the unit price come off the gold, and the bag ends
        // up holding exactly 10.
        Assert.Equal(gold - (10 - carried) * potion.Price, Inventory().Gold);
    }

    [Fact]
    public void Sell_TheWindowShowsTheActiveQuickSellFilterAndItsModes_AnItemPaysItsSalePrice_AndIsKeptForBuyBack_ALockedOneIsRefused()
    {
        EnterGame("sel@example.com");
        var gold = Inventory().Gold;
        var sword = Inventory().Items.Single(item => item.ItemDefinitionId == Definition("Wooden Sword").Id);
        var armour = Inventory().Items.Single(item => Inventory().GetDefinition(item.ItemDefinitionId).Type is ItemType.MaleArmour or ItemType.FemaleArmour);
        // A quick-sell filter made as the Loot Filter window asks (it becomes the active one), the armour Normal only in it.
        var lootFilter = Window<DropFilterWindow>("_dropFilterWindow");
        // Sends the request straight through ProcessGameAction, as the Loot Filter window would,
        // instead of clicking that window.
        Call("ProcessGameAction", new QuickSellFilterCreateGameActionRequest(new QuickSellFilterCreateMessage("Junk", 0)));
        PumpUntil(() => Get<ItemFilterSummary[]>(lootFilter, "_quickSellFilters").Any(filter => filter.Name == "Junk"));
        // The id is read from the filter window once Junk is listed, because creating a filter
        // makes it the active one.
        var junk = Get<long>(lootFilter, "_activeQuickSellFilterId");
        Call("ProcessGameAction", new QuickSellFilterChangeGameActionRequest(new QuickSellFilterChangeMessage(junk, armour.ItemDefinitionId, QuickSellMode.NormalOnly)));
        // The mode is known to have arrived only once the armour's definition id appears in the
        // window's mode table.
        PumpUntil(() => Get<Dictionary<long, QuickSellMode>>(lootFilter, "_quickSellModes").ContainsKey(armour.ItemDefinitionId));

        TalkTo("Merchant");
        PressChoice("Sell items");
        var sell = Window<NpcSellWindow>("_npcSellWindow");
        PumpUntil(() => sell.IsOpen);
        var state = Get<NpcSellStateMessage?>(sell, "_state")!.Value;
        // The sell window's own state has to agree with the filter work above: the active id, its
        // name and the armour's NormalOnly mode.
        Assert.Equal((junk, "Junk", QuickSellMode.NormalOnly), (state.QuickSellFilterId,
            state.QuickSellFilters.Single(filter => filter.Id == state.QuickSellFilterId).Name, state.Items.Single(item => item.ItemId == armour.Id).QuickSellMode));

        // The sword is locked (as a middle click in the bag asks), and so stays in the bag.
        Call("ProcessGameAction", new ItemLockChangeGameActionRequest(new ItemLockChangeMessage(sword.Id, true)));
        PumpUntil(() => Inventory().TryGetItem(sword.Id, out var locked) && locked.IsLocked);
        Press(sell, "AddItem", sword.Id);
        Press(sell, "Sell");
        // The refusal comes with a new sell state, which ends the window's wait.
        PumpUntil(() => ChatLines().Contains("Wooden Sword is locked and cannot be sold.") && !Get<bool>(sell, "_sellPending"));
        Assert.True(Inventory().TryGetItem(sword.Id, out _));
        Assert.Equal(gold, Inventory().Gold);

        Press(sell, "AddItem", armour.Id);
        Press(sell, "Sell");
        PumpUntil(() => !Inventory().TryGetItem(armour.Id, out _));
        // The expected payment is computed from the armour's current durability and an empty
        // Stats, so no added stats are counted.
        Assert.Equal(gold + ItemSaleRules.GetUnitPrice(Inventory().GetDefinition(armour.ItemDefinitionId), armour.CurrentDurability, new Stats()), Inventory().Gold);
        // The sold armour should now be listed in the buy-back window's state.
        PumpUntil(() => Get<NpcBuyBackStateMessage?>(Window<NpcBuyBackWindow>("_npcBuyBackWindow"), "_state")?.Items.Any(item => item.ItemId == armour.Id) == true);
    }

    [Fact]
    public void BuyBack_ASoldItemReturnsToTheBagForThePriceItSoldAt()
    {
        EnterGame("buy@example.com");
        TalkTo("Merchant");
        PressChoice("Sell items");
        var sell = Window<NpcSellWindow>("_npcSellWindow");
        var buyBack = Window<NpcBuyBackWindow>("_npcBuyBackWindow");
        PumpUntil(() => sell.IsOpen);
        var gold = Inventory().Gold;
        var sword = Inventory().Items.Single(item => item.ItemDefinitionId == Definition("Wooden Sword").Id);
        Press(sell, "AddItem", sword.Id);
        Press(sell, "Sell");
        // The sword is the only item sold, so the buy-back list should hold exactly one entry.
        PumpUntil(() => Get<NpcBuyBackStateMessage?>(buyBack, "_state")?.Items.Count == 1);

        // No item id is given, so the first Purchase area drawn is pressed; it belongs to the only
        // listed item.
        Press(buyBack, "Purchase");
        PumpUntil(() => Inventory().TryGetItem(sword.Id, out _));
        // The sword was bought back at the price it sold for, so the gold is back to its value
        // before the sale.
        Assert.Equal(gold, Inventory().Gold);
        PumpUntil(() => Get<NpcBuyBackStateMessage?>(buyBack, "_state")?.Items.Count == 0);
    }

    [Fact]
    public void Repair_ThePickaxeWornByMiningIsListedAtItsRepairCost_AndRepairingPaysIt_TheWindowBusyUntilTheNewState()
    {
        EnterGame("rep@example.com");
        var pickaxe = Inventory().Items.Single(item => Inventory().GetDefinition(item.ItemDefinitionId).Type == ItemType.Pickaxe);
        // Dropped on the Tool slot, as the bag's drag and drop queues it; the scene sends it.
        typeof(GameScene).GetMethod("QueueItemMove", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(_scene, [new ItemMoveRequestMessage(pickaxe.Id, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Tool)]);
        PumpUntil(() => Inventory().TryGetEquipment(EquipmentSlot.Tool, out _));
        var definition = Inventory().GetDefinition(pickaxe.ItemDefinitionId);

        // Through the Town's portal to the Field, left of its wall (x 20, y 8-12); a click at the wall mines it.
        WalkTo(new Point(36, 20), () => Get<long>(_scene, "_mapId") == 1);
        WalkTo(new Point(19, 10));
        // Aims three cells east of the centred character, where the wall is. Holding the button
        // until _miningIntent is set starts the mining.
        _scene.PointerDown(MouseButtons.Left, Aim(3, 0), 1, false, false, false);
        PumpUntil(() => Get<object?>(_scene, "_miningIntent") is not null);
        _scene.PointerUp(MouseButtons.Left);
        // Waits up to 20 seconds until durability has dropped by at least two
        // MiningRules.DurabilityCost, that is, at least two hits on the wall.
        PumpUntil(() => Inventory().TryGetEquipment(EquipmentSlot.Tool, out var worn) && worn.CurrentDurability <= definition.BaseDurability - 2 * MiningRules.DurabilityCost, seconds: 20);
        // The return walk ends when the map id becomes 2.
        WalkTo(new Point(3, 20), () => Get<long>(_scene, "_mapId") == 2);
        WalkTo(new Point(20, 20));

        Inventory().TryGetEquipment(EquipmentSlot.Tool, out var tool);
        // The expected cost is computed from the worn tool's durability and its added stats before
        // the repair window is opened.
        var cost = ItemRepairRules.GetRepairCost(definition, tool.CurrentDurability, tool.AddedStats);
        var gold = Inventory().Gold;
        TalkTo("Merchant");
        PressChoice("Repair gear");
        var repair = Window<NpcRepairWindow>("_npcRepairWindow");
        PumpUntil(() => repair.IsOpen);
        // The Tool slot's pickaxe should be the repair window's only entry, with its owner type,
        // durability and this cost.
        Assert.Equal(new NpcRepairItemEntry(tool.Id, ItemOwnerType.CharacterEquipment, tool.CurrentDurability, cost), Get<NpcRepairStateMessage?>(repair, "_state")!.Value.Items.Single());

        Press(repair, "AddItem", tool.Id);
        Press(repair, "Repair");
        // First waits for the busy flag to be set, so the second wait cannot pass before the
        // request has even started.
        PumpUntil(() => Get<bool>(repair, "_awaitingRepair"));
        PumpUntil(() => !Get<bool>(repair, "_awaitingRepair"));
        Assert.Empty(Get<NpcRepairStateMessage?>(repair, "_state")!.Value.Items);
        Assert.Equal(gold - cost, Inventory().Gold);
        // After the repair, durability is back at the definition's base value.
        Assert.True(Inventory().TryGetEquipment(EquipmentSlot.Tool, out var mended) && mended.CurrentDurability == definition.BaseDurability);
    }

    /// <summary>A form connected to the stand-in, signed in, with a new character in the game on map 0.</summary>
    private void EnterGame(string account)
    {
        // Wires the form to the graphics and audio devices and to the server's port, and returns
        // the login scene used below.
        var login = StandInForm.Wire(_form, _graphics, _audio, _server.Port);
        // The dialogue's button sound, read as InitializeClient reads it.
        using (var interfaceSounds = RuntimeAudioLibrary.Open(Path.Combine(ClientAssetPaths.SoundDirectory, "Shared", "Interface.maau")))
            Set("_npcButtonSound", interfaceSounds.Read("NpcButton"));
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        PumpUntil(() => Get<bool>("_networkReady"));
        // A separate Connection signs the same account in and is disposed before the form's own
        // login.
        using (var other = new Connection(_server)) other.SignIn(account);
        login.RestoreCredentials(account, "password1", true);
        Call("Perform", (LoginAction?)LoginAction.Login);
        // The active scene is an enum-like value, recognised here by its ToString text.
        PumpUntil(() => Get<object>("_activeScene").ToString() == "Select");
        var select = Get<SelectScene>("_selectScene");
        select.OpenCharacterCreation();
        // Select all followed by Backspace empties the name field before Nina is typed.
        select.Handle(_graphics.Ui, TextCommand.SelectAll, false);
        select.Handle(_graphics.Ui, TextCommand.Backspace, false);
        select.Input("Nina");
        Call("Perform", (SelectionAction?)SelectionAction.ConfirmCreateCharacter);
        PumpUntil(() => Get<IReadOnlyList<SelectionCharacter>>(select, "_characters").Count == 1);
        Call("Perform", (SelectionAction?)SelectionAction.StartGame);
        PumpUntil(() => Get<object>("_activeScene").ToString() == "Game");
        _scene = Get<GameScene>("_gameScene");
        // Returns only once map objects include an NPC, so TalkTo can find the Merchant at once.
        PumpUntil(() => Objects().OfType<NpcObject>().Any());
    }

    /// <summary>
    /// Holds a mouse button toward the goal (three cells off the character, where the viewport is
    /// centred) until there: the right button runs where two cells do not pass the goal.
    /// </summary>
    private void WalkTo(Point goal, Func<bool>? arrived = null)
    {
        // By default the walk ends at the exact goal cell; callers can instead end it on another
        // condition, such as a map change.
        arrived ??= () => User().Location == goal;
        var held = MouseButtons.None;
        PumpUntil(() =>
        {
            var (dx, dy) = (goal.X - User().Location.X, goal.Y - User().Location.Y);
            // Running is used when neither axis is exactly one cell from the goal. For example,
            // with dx 3 and dy 0 the right button runs two cells, leaving dx 1, and then the left
            // button walks the last cell.
            var button = arrived() ? MouseButtons.None : Math.Abs(dx) != 1 && Math.Abs(dy) != 1 ? MouseButtons.Right : MouseButtons.Left;
            // Aims three cells along the sign of each axis, for example (3, -3) for a goal up and
            // to the right, so only the direction counts.
            var aim = Aim(Math.Sign(dx) * 3, Math.Sign(dy) * 3);
            // With the same button still held, only the pointer moves, so the direction can change
            // without a new press.
            if (button == held) _scene.PointerMove(aim);
            else
            {
                // When the button changes, the old one is released before the new one is pressed;
                // on arrival the button becomes None, which only releases.
                if (held != MouseButtons.None) _scene.PointerUp(held);
                if (button != MouseButtons.None) _scene.PointerDown(button, aim, 1, false, false, false);
                held = button;
            }
            // Returning true ends PumpUntil once nothing is held; the whole walk has 40 seconds.
            return button == MouseButtons.None;
        }, seconds: 40);
    }

    /// <summary>The physical point so many cells (48 by 32) off the viewport's centre.</summary>
    private Point Aim(int dx, int dy)
    {
        // Cells are 48 logical units wide and 32 tall; Aim(3, 0) lies 144 units right of the
        // viewport's centre.
        var bounds = _scene.Viewport.Bounds;
        return Point.Round(_scene.Viewport.Scale.ToPhysical(new PointF(bounds.Left + bounds.Width / 2 + dx * 48, bounds.Top + bounds.Height / 2 + dy * 32)));
    }

    /// <summary>A left click on the NPC's cell, as a player clicks it.</summary>
    private void TalkTo(string name)
    {
        var npc = Objects().OfType<NpcObject>().Single(value => value.Name == name);
        var renderer = Get<MapRenderer>(_scene, "_renderer");
        var bounds = _scene.Viewport.Bounds;
        // Scans the viewport on an 8-unit grid, column by column, and takes the first point whose
        // cell is the NPC's cell. If the NPC is not on screen, First throws.
        var point = Enumerable.Range(0, (int)bounds.Width / 8).SelectMany(x => Enumerable.Range(0, (int)bounds.Height / 8)
                .Select(y => new PointF(bounds.Left + x * 8, bounds.Top + y * 8)))
            .First(value => renderer.ScreenToCell(value) == npc.Location);
        Click(point);
        // The window must be open and tied to this NPC's ObjectId, not to any earlier one.
        PumpUntil(() => Window<NpcWindow>("_npcWindow") is { IsOpen: true } window && window.ObjectId == npc.ObjectId);
    }

    /// <summary>The dialogue page as the window laid it out.</summary>
    private string PageText() => LayoutText(Get<UiTextLayout>(Window<NpcWindow>("_npcWindow"), "_layout"));

    /// <summary>
    /// Reads the non-public Text property of the inner layout, the same text that caret positions
    /// index into.
    /// </summary>
    private static string LayoutText(UiTextLayout layout) =>
        (string)layout.Layout.GetType().GetProperty("Text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(layout.Layout)!;

    /// <summary>Clicks the dialogue button with this text where the window drew its first letter.</summary>
    private void PressChoice(string text)
    {
        var window = Window<NpcWindow>("_npcWindow");
        var layout = Get<UiTextLayout>(window, "_layout");
        // The position is ordinal; if the text is absent it is -1 and the next assertion fails.
        var start = LayoutText(layout).IndexOf(text, StringComparison.Ordinal);
        // Passes only when a dialogue button starts exactly where the text starts, so plain page
        // text of the same words cannot be pressed by mistake.
        Assert.Contains(((IEnumerable)Get<object>(window, "_buttons")).Cast<object>(), button => (int)Property(button, "Start") == start);
        // Calls the window's private GetContentBounds, because caret positions are relative to the
        // content area.
        var content = (RectangleF)typeof(NpcWindow).GetMethod("GetContentBounds", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [])!;
        var caret = layout.GetCaret(start);
        // Clicks two units right of the first letter's caret, at half the line height.
        Click(new PointF(content.Left + caret.X + 2, content.Top + caret.Y + caret.Height / 2));
    }

    private T Window<T>(string name) where T : GameFloatingWindow => Get<T>(_scene, name);

    private UserObject User() => Get<UserObject>(_scene, "_user");

    private CharacterInventory Inventory() => Get<CharacterInventory>(_scene, "_inventory");

    private ItemDefinition Definition(string name) => Inventory().Definitions.Single(definition => definition.Name == name);

    /// <summary>
    /// Adds up the amounts of every stack of the definition as long, so a split stack counts in
    /// full.
    /// </summary>
    private long Carried(long definitionId) => Inventory().Items.Where(item => item.ItemDefinitionId == definitionId).Sum(item => (long)item.Amount);

    /// <summary>
    /// Chebyshev distance: (3,5) and (4,7) are 2 apart, and diagonal neighbours are 1 apart.
    /// </summary>
    private static int Distance(Point a, Point b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>The system lines the chat window shows.</summary>
    private IEnumerable<string> ChatLines() =>
        ((IEnumerable)Get<object>(Get<ChatWindow>(_scene, "_chatWindow"), "_history")).Cast<object>()
            .Select(line => ((ChatReceivedMessage)Property(line, "Message")).Text);

    /// <summary>Whether the client has received the message (the network diagnostics record each frame in).</summary>
    private bool Received(string messageId) => _received.Contains(messageId);

    private IReadOnlyList<MapObject> Objects() => Get<List<MapObject>>(_scene, "_objects");

    /// <summary>
    /// Each round runs in order: network in, then record what was dispatched, then update the scene
    /// and send its action, then draw.
    /// </summary>
    private void Pump()
    {
        Call("ProcessNetwork");
        // The names of the messages dispatched, from the client's own recent network trace.
        var recent = Get<Queue<string>>(Get<object>("_networkDiagnostics"), "_recent");
        // The recent trace is read under its own lock. The same entries are read again each round,
        // and the HashSet absorbs the repeats.
        lock (recent)
            foreach (var entry in recent.Where(entry => entry.Contains("event=frame.dispatched")))
                _received.Add(entry.Split(' ').Single(part => part.StartsWith("message=", StringComparison.Ordinal)).Substring(8));
        // The scene's update result goes straight to ProcessGameAction, which is how clicks turn
        // into requests to the server.
        Call("ProcessGameAction", _scene.Update(ClientFrameTime.Capture(), true, false, false, false));
        _scene.Draw(_graphics);
    }

    private void PumpUntil(Func<bool> done, int seconds = 15)
    {
        // Allows seconds times 100 rounds of 10 ms sleep, for example 1500 rounds at the default
        // of 15. Each round's own work makes the real wait longer.
        for (var wait = 0; wait < seconds * 100 && !done(); wait++)
        {
            if (_scene is null) Call("ProcessNetwork"); else Pump();
            Thread.Sleep(10);
        }
        // Checks once more after the loop, so the test fails here with a message instead of going
        // on in the wrong state.
        Assert.True(done(), "The client did not get there.");
    }

    /// <summary>A left click at a point of the interface, as the window's mouse events pass it to the scene.</summary>
    private void Click(PointF logical)
    {
        // Takes logical interface units, converts them to physical pixels, then presses and
        // releases the button at once.
        _scene.PointerDown(MouseButtons.Left, Point.Round(_scene.Viewport.Scale.ToPhysical(logical)), 1, false, false, false);
        _scene.PointerUp(MouseButtons.Left);
        // The pointer moves off again, so no item tooltip is asked for.
        _scene.PointerMove(new Point(5, 200));
    }

    /// <summary>Clicks the middle of the button a window drew last for this action (and item).</summary>
    private void Press(GameFloatingWindow window, string action, long itemId = 0)
    {
        // Draws first, so the hit areas describe the window's current state and not an older
        // frame.
        _scene.Draw(_graphics);
        var areas = ((IEnumerable)Get<object>(window, "_hitAreas")).Cast<object>().ToArray();
        // An item id of 0 matches any item, which suits buttons such as Sell or QuickBuy that
        // belong to no item.
        var area = areas.FirstOrDefault(value =>
            Property(value, "Action").ToString() == action && (itemId == 0 || (long)Property(value, "ItemId") == itemId));
        // On failure, the message lists every action and item drawn, and for the sell window also
        // the tray's item ids and its pending flag.
        Assert.True(area is not null, $"{action} {itemId} not among {string.Join(", ", areas.Select(value => Property(value, "Action") + "/" + Property(value, "ItemId")))} " + (window is NpcSellWindow ? $"tray {string.Join(",", Get<Dictionary<long, int>>(window, "_trayAmounts").Keys)} pending {Get<bool>(window, "_sellPending")}" : ""));
        var local = (RectangleF)Property(area!, "LocalBounds");
        // Hit-area bounds are local to the window, so they are offset by the window's position
        // before clicking their centre.
        Click(new PointF(window.Bounds.Left + local.Left + local.Width / 2, window.Bounds.Top + local.Top + local.Height / 2));
    }

    /// <summary>
    /// Reads a public property by reflection and assumes both the property and its value exist.
    /// </summary>
    private static object Property(object owner, string name) => owner.GetType().GetProperty(name)!.GetValue(owner)!;

    private object? Call(string name, params object?[] arguments) => StandInForm.Call(_form, name, arguments);

    private T Get<T>(string name) => Get<T>(_form, name);

    private void Set(string name, object value) => StandInForm.Set(_form, name, value);

    private static T Get<T>(object owner, string name) => StandInForm.Get<T>(owner, name);
}

/// <summary>The prices, limits and checks the NPC services rest on: Shared's rules and messages, and the client's windows.</summary>
public sealed class NpcRuleTests
{
    /// <summary>
    /// Price 1000 and durability 100 keep the expected numbers below easy to derive.
    /// </summary>
    private static readonly ItemDefinition Sword = World.Item(1, ItemType.Weapon, "Sword", durability: 100) with { Price = 1000 };

    [Fact]
    public void SalePrice_IsHalf_ScaledByDurabilityBetween75And100Percent_AndRaised10PercentPerAddedStat()
    {
        // At full durability the price is half of 1000, so 500; at 0 durability it is 75 percent
        // of that, so 375.
        Assert.Equal(500, ItemSaleRules.GetUnitPrice(Sword, 100, new Stats()));
        Assert.Equal(375, ItemSaleRules.GetUnitPrice(Sword, 0, new Stats()));
        // Two added stats raise the price by 10 percent each: 500 times 1.2 gives 600.
        Assert.Equal(600, ItemSaleRules.GetUnitPrice(Sword, 100, Stats.Parse("MaxDC=1;Luck=1")));
        // A light keeps its price whatever its durability.
        Assert.Equal(500, ItemSaleRules.GetUnitPrice(Sword with { Type = ItemType.Light }, 0, new Stats()));
    }

    [Fact]
    public void RepairCost_IsHalfTheMissingShare_AtLeastOne_AndNothingForWhatCannotBeRepaired()
    {
        // 25 of 100 durability is missing, a quarter of 1000 is 250, and half of that is 125. Two
        // added stats raise it to 150.
        Assert.Equal(125, ItemRepairRules.GetRepairCost(Sword, 75, new Stats()));
        Assert.Equal(150, ItemRepairRules.GetRepairCost(Sword, 75, Stats.Parse("MaxDC=1;Luck=1")));
        // One missing point of an item priced 1 is worth far less than 1, and the cost is raised
        // to the minimum of 1.
        Assert.Equal(1, ItemRepairRules.GetRepairCost(Sword with { Price = 1 }, 99, new Stats()));
        Assert.Equal(0, ItemRepairRules.GetRepairCost(Sword, 100, new Stats()));
        // Refined durability raises the ceiling, so an item at its base durability still needs repair.
        Assert.True(ItemRepairRules.CanRepair(Sword, 100, Stats.Parse("RefineDurability=20")));
        Assert.False(ItemRepairRules.CanRepair(Sword with { Type = ItemType.Light }, 50));
        Assert.False(ItemRepairRules.CanRepair(Sword with { Restrictions = ItemRestrictions.CannotRepair }, 50));
    }

    [Fact]
    public void Messages_APageRepeatsNoButton_APreviewCostsNoMoreThanTheGold_AndBuyBackSlotsRunFromZero()
    {
        // The page repeats button 1, so reading it back must throw.
        Assert.Throws<InvalidDataException>(() => NpcPageMessage.Read(Shared.Wire.Bytes(
            new NpcPageMessage(1, "Merchant", [new("Buy", 1), new("Sell", 1)]).Write)));
        // The text and the line break are the two segments that are not buttons.
        Assert.Equal(2, NpcPageMessage.Read(Shared.Wire.Bytes(
            new NpcPageMessage(1, "Merchant", [new("Hello", 0), new("\n", 0), new("Buy", 1)]).Write)).Segments.Count(segment => !segment.IsButton));
        Assert.Throws<InvalidDataException>(() => NpcQuickBuyPreviewMessage.Read(Shared.Wire.Bytes(
            new NpcQuickBuyPreviewMessage(1, 30, [new(4, 4, 10, 40)], 40).Write)));
        NpcBuyBackItemEntry Kept(long id, int slot) => new(id, 8, slot, 1, 0, 0, new Stats(), new Stats(), false, 100);
        Assert.Throws<InvalidDataException>(() => NpcBuyBackStateMessage.Read(Shared.Wire.Bytes(
            new NpcBuyBackStateMessage(0, [Kept(1, 0), Kept(2, 2)]).Write)));
    }

    [Fact]
    public void Windows_RefuseAShopPastTwentyStacks_ASaleOfAnItemNotCarried_AndARepairOfAnItemNotHeld()
    {
        // The windows are built on their own graphics device, and their Apply methods are called
        // directly with no server.
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        var potion = World.Item(4, ItemType.Consumable, "Potion", stackSize: 10);
        var inventory = World.Inventory([Sword, potion], [World.Carried(10, 4, 0, 5)]);
        var textures = new ItemTextureCatalog(graphics, ClientAssetPaths.DataDirectory);
        using var shop = new NpcShopWindow(graphics.Ui, InterfaceLanguage.English, inventory, textures, new UiTextInputScope());
        using var sell = new NpcSellWindow(graphics.Ui, InterfaceLanguage.English, inventory, textures);
        using var repair = new NpcRepairWindow(graphics.Ui, InterfaceLanguage.English, inventory, textures);

        // The potion stacks to 10, so twenty stacks hold 200: a shop stock of 201 is refused and
        // 200 is accepted.
        Assert.Throws<InvalidDataException>(() => shop.Apply(new NpcShopStateMessage(1, "Shop", 0, [new(4, true, 0, 10, 201)])));
        shop.Apply(new NpcShopStateMessage(1, "Shop", 0, [new(4, true, 0, 10, 200)]));
        Assert.Throws<InvalidDataException>(() => shop.Apply(new NpcQuickBuyPreviewMessage(2, 0, [], 0)));
        // The inventory carries only item 10, so a sell state that lists item 11 is refused, and
        // so is a repair entry for it.
        Assert.Throws<InvalidDataException>(() => sell.Apply(new NpcSellStateMessage(0, 1, [new(1, "Default", true)], [new(11, 5, QuickSellMode.Never, 0)])));
        Assert.Throws<InvalidDataException>(() => repair.Apply(new NpcRepairStateMessage(0, [new(11, ItemOwnerType.CharacterInventory, 50, 10)])));
    }
}
