/*
 * Pairs prompt text with the purchase or upgrade message it confirms.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed record MountSpendingConfirmation(
    string Text, MountPurchaseMessage? Purchase = null, MountUpgradeMessage? Upgrade = null);
