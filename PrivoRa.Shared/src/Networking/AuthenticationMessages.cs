/*
 * Sign-in messages as record structs, each with a Write that emits its fields in declaration order
 * and a static Read that parses a payload in that same order. Read calls Complete on the reader
 * after the last field, then checks the values and throws InvalidDataException on a bad one. Write
 * checks nothing, so only the reading side enforces these rules.
 */
using System;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

public readonly record struct CompleteExternalLoginMessage(string Ticket)
{
    public void Write(PacketWriter writer) => writer.WriteString(Ticket);

    public static CompleteExternalLoginMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        string ticket = reader.ReadString(64);
        reader.Complete();
        // The ticket must be exactly 64 ASCII hex digits in either case; a 63-character ticket, or
        // one containing 'g', throws.
        if (ticket.Length != 64 ||
            ticket.Any(character => !char.IsAsciiHexDigit(character)))
            throw new InvalidDataException("Invalid sign-in completion.");
        return new CompleteExternalLoginMessage(ticket);
    }
}

public readonly record struct SavedLoginRequestMessage(string Token)
{
    public void Write(PacketWriter writer) => writer.WriteString(Token);

    public static SavedLoginRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // No content check follows, so any string ReadString(256) returns, an empty one included,
        // becomes the token.
        SavedLoginRequestMessage message = new(
            reader.ReadString(256));
        reader.Complete();
        return message;
    }
}

public readonly record struct SavedLoginMessage(
    SignInProvider Provider,
    string Email,
    string Token)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Provider);
        writer.WriteString(Email);
        writer.WriteString(Token);
    }

    public static SavedLoginMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        SignInProvider provider = (SignInProvider)reader.ReadByte();
        // C# evaluates the arguments left to right, so Email is read before Token, matching the
        // order Write uses.
        SavedLoginMessage message = new(
            provider,
            reader.ReadString(1016),
            reader.ReadString(256));
        reader.Complete();
        // Only the outside providers, Google and Discord, are accepted; Password is not.
        if (provider is not SignInProvider.Google and not SignInProvider.Discord)
            throw new InvalidDataException("Invalid saved sign-in provider.");
        return message;
    }
}
