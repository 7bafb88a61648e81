/*
 * Wraps each NPC dialogue, shop, sell, buy-back, repair, quick-buy and item or drop filter network
 * message in its own sealed record derived from GameActionRequest, so all eleven can travel as
 * that one base type while keeping their exact payload.
 */
using System.Runtime.CompilerServices;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using PrivoRa.AssetLibrary;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
namespace PrivoRa.Client.Scenes;
/// <summary>
/// Record equality compares the wrapped Message, so two requests holding equal messages count as
/// equal.
/// </summary>
internal sealed record NpcCloseGameActionRequest(NpcDialogueCloseMessage Message) : GameActionRequest;
internal sealed record NpcShopBuyGameActionRequest(NpcShopBuyMessage Message) : GameActionRequest;
internal sealed record NpcSellItemsGameActionRequest(NpcSellItemsMessage Message) : GameActionRequest;
internal sealed record NpcBuyBackPurchaseGameActionRequest(NpcBuyBackPurchaseMessage Message) : GameActionRequest;
internal sealed record NpcRepairItemsGameActionRequest(NpcRepairItemsMessage Message) : GameActionRequest;
/// <summary>
/// Quick-buy target, buy and confirm are three separate request types, each carrying its own
/// message.
/// </summary>
internal sealed record NpcQuickBuyTargetGameActionRequest(NpcQuickBuyTargetMessage Message) : GameActionRequest;
internal sealed record NpcQuickBuyGameActionRequest(NpcQuickBuyMessage Message) : GameActionRequest;
internal sealed record NpcQuickBuyConfirmGameActionRequest(NpcQuickBuyConfirmMessage Message) : GameActionRequest;
internal sealed record ItemFilterOpenGameActionRequest(ItemFilterOpenMessage Message) : GameActionRequest;
internal sealed record DropFilterChangeGameActionRequest(DropFilterChangeMessage Message) : GameActionRequest;
internal sealed record DropFilterSelectGameActionRequest(DropFilterSelectMessage Message) : GameActionRequest;
