/*
 * Defines the wire messages for email requests, token and password-reset steps, and character
 * listing, creation and selection. Each is an immutable record struct whose Write serializes its
 * fields in a fixed order through PacketWriter, and whose static Read parses a payload with
 * PacketReader in that same order and calls Complete after the last field. Result and character
 * messages check enum bytes with Enum.IsDefined and throw InvalidDataException on undefined
 * values. Write and Read must keep the same field order for each message.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct EmailRequestMessage(string Email)
{
    public void Write(PacketWriter writer) => writer.WriteString(Email);
    /// <summary>
    /// The email string is read with a limit of 1016, the largest string cap in this file.
    /// </summary>
    public static EmailRequestMessage Read(ReadOnlySpan<byte> payload)
    { var reader=new PacketReader(payload); var value=new EmailRequestMessage(reader.ReadString(1016)); reader.Complete(); return value; }
}
public readonly record struct EmailRequestResponseMessage(EmailRequestResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);
    /// <summary>
    /// The raw byte is checked against EmailRequestResult before the cast is returned, so an
    /// undefined byte throws instead of becoming an undefined enum value.
    /// </summary>
    public static EmailRequestResponseMessage Read(ReadOnlySpan<byte> payload)
    { var reader=new PacketReader(payload); var result=reader.ReadByte(); if(!Enum.IsDefined((EmailRequestResult)result))throw new InvalidDataException("The email-request result is invalid."); reader.Complete(); return new((EmailRequestResult)result); }
}
public readonly record struct TokenRequestMessage(string Token)
{
    public void Write(PacketWriter writer) { writer.WriteString(Token); }
    public static TokenRequestMessage Read(ReadOnlySpan<byte> payload) { var reader=new PacketReader(payload); var value=new TokenRequestMessage(reader.ReadString(128)); reader.Complete(); return value; }
}
public readonly record struct ResetPasswordRequestMessage(string Token,string NewPassword)
{
    public void Write(PacketWriter writer) { writer.WriteString(Token);writer.WriteString(NewPassword); }
    /// <summary>
    /// Token is read before NewPassword, matching Write. The caps differ (128 and 512), so changing
    /// the order on one side only would apply each cap to the wrong field.
    /// </summary>
    public static ResetPasswordRequestMessage Read(ReadOnlySpan<byte> payload) { var reader=new PacketReader(payload); var value=new ResetPasswordRequestMessage(reader.ReadString(128),reader.ReadString(512)); reader.Complete(); return value; }
}
public readonly record struct ChangePasswordResponseMessage(ChangePasswordResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);
    public static ChangePasswordResponseMessage Read(ReadOnlySpan<byte> payload) => new(ReadEnum<ChangePasswordResult>(payload));
    /// <summary>
    /// Enum.ToObject turns the byte into T, then IsDefined rejects any value T does not declare. In
    /// this file only ChangePasswordResponseMessage calls it.
    /// </summary>
    private static T ReadEnum<T>(ReadOnlySpan<byte> payload)where T:struct,Enum{var reader=new PacketReader(payload);var value=(T)Enum.ToObject(typeof(T),reader.ReadByte());if(!Enum.IsDefined(value))throw new InvalidDataException("The result is invalid.");reader.Complete();return value;}
}
public readonly record struct TokenResponseMessage(TokenResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);
    public static TokenResponseMessage Read(ReadOnlySpan<byte> payload)
    { var reader=new PacketReader(payload); var result=reader.ReadByte(); if(!Enum.IsDefined((TokenResult)result))throw new InvalidDataException("The token result is invalid."); reader.Complete(); return new((TokenResult)result); }
}
public readonly record struct CharacterListMessage(IReadOnlyList<CharacterSummary> Characters)
{
    /// <summary>
    /// Writes a count prefix, then seven fields per character in this order. Read expects exactly
    /// this sequence.
    /// </summary>
    public void Write(PacketWriter writer)
    { writer.WriteInt32(Characters.Count); foreach(var c in Characters){writer.WriteInt64(c.Id);writer.WriteString(c.Name);writer.WriteByte((byte)c.Profile);writer.WriteByte((byte)c.Class);writer.WriteByte((byte)c.Gender);writer.WriteInt32(c.Level);writer.WriteString(c.Location);} }
    /// <summary>
    /// Count must be 0 to 100 before the array is allocated, so a huge prefix cannot force a large
    /// allocation. A count of 0 yields an empty list. Each summary is validated only after all
    /// seven fields are read: undefined enums, id ≤ 0 or level ≤ 0 throw. Name is capped at 80 and
    /// location at 256.
    /// </summary>
    public static CharacterListMessage Read(ReadOnlySpan<byte> payload)
    { var reader=new PacketReader(payload); var count=reader.ReadInt32(); if(count<0||count>100)throw new InvalidDataException("The character count is invalid."); var list=new CharacterSummary[count];for(var i=0;i<count;i++){var id=reader.ReadInt64();var name=reader.ReadString(80);var p=(MirProfile)reader.ReadByte();var c=(CharacterClass)reader.ReadByte();var g=(CharacterGender)reader.ReadByte();var level=reader.ReadInt32();var location=reader.ReadString(256);if(!Enum.IsDefined(p)||!Enum.IsDefined(c)||!Enum.IsDefined(g)||id<=0||level<=0)throw new InvalidDataException("The character summary is invalid.");list[i]=new(id,name,p,c,g,level,location);} reader.Complete(); return new(list); }
}
/// <summary>
/// Name uses the same 80 cap as in CharacterListMessage. Field order is name, profile, class,
/// gender.
/// </summary>
public readonly record struct CreateCharacterRequestMessage(string Name,MirProfile Profile,CharacterClass Class,CharacterGender Gender)
{ public void Write(PacketWriter w){w.WriteString(Name);w.WriteByte((byte)Profile);w.WriteByte((byte)Class);w.WriteByte((byte)Gender);} public static CreateCharacterRequestMessage Read(ReadOnlySpan<byte> payload){var r=new PacketReader(payload);var v=new CreateCharacterRequestMessage(r.ReadString(80),(MirProfile)r.ReadByte(),(CharacterClass)r.ReadByte(),(CharacterGender)r.ReadByte());r.Complete();return v;} }
/// <summary>
/// Same pattern as the other result messages: one byte, checked with IsDefined before the cast is
/// returned.
/// </summary>
public readonly record struct CreateCharacterResponseMessage(CharacterCreateResult Result)
{ public void Write(PacketWriter w){w.WriteByte((byte)Result);} public static CreateCharacterResponseMessage Read(ReadOnlySpan<byte> payload){var r=new PacketReader(payload);var result=r.ReadByte();if(!Enum.IsDefined((CharacterCreateResult)result))throw new InvalidDataException("The character result is invalid.");r.Complete();return new((CharacterCreateResult)result);} }
/// <summary>
/// The payload is only the eight-byte character id.
/// </summary>
public readonly record struct CharacterIdMessage(long CharacterId)
{ public void Write(PacketWriter w){w.WriteInt64(CharacterId);} public static CharacterIdMessage Read(ReadOnlySpan<byte> payload){var r=new PacketReader(payload);var v=new CharacterIdMessage(r.ReadInt64());r.Complete();return v;} }
