/*
 * Wraps each drop-filter and quick-sell-filter message in its own sealed GameActionRequest record,
 * so the record's type names the action and its positional Message property carries the message.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed record DropFilterCreateGameActionRequest(DropFilterCreateMessage Message) : GameActionRequest;

internal sealed record DropFilterDeleteGameActionRequest(DropFilterDeleteMessage Message) : GameActionRequest;

internal sealed record DropFilterRenameGameActionRequest(DropFilterRenameMessage Message) : GameActionRequest;

internal sealed record QuickSellFilterChangeGameActionRequest(QuickSellFilterChangeMessage Message) : GameActionRequest;

/// <summary>
/// Select is the only quick-sell operation here without a drop-filter counterpart, since drop
/// filters get create, delete and rename requests only.
/// </summary>
internal sealed record QuickSellFilterSelectGameActionRequest(QuickSellFilterSelectMessage Message) : GameActionRequest;

internal sealed record QuickSellFilterCreateGameActionRequest(QuickSellFilterCreateMessage Message) : GameActionRequest;

internal sealed record QuickSellFilterDeleteGameActionRequest(QuickSellFilterDeleteMessage Message) : GameActionRequest;

internal sealed record QuickSellFilterRenameGameActionRequest(QuickSellFilterRenameMessage Message) : GameActionRequest;
