/*
 * Pairs an enum tab value with the label shown for it.
 */
using System;

namespace PrivoRa.Client.UserInterface;

internal readonly record struct UiTab<TTab>(TTab Value, string Text)
    where TTab : struct, Enum;
