/*
 * Checks the shared marketplace, mail and storage rules through their public entry points. Policy
 * checks use IsValid, and access checks use the owner-type and mutation-kind predicates. Each
 * message test writes a record with Wire.Bytes and reads it back, so unless only Write sits inside
 * an Assert.Throws lambda, a rejection may come from either side.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class MarketplaceRulesTests
{
    [Fact]
    public void Policy_MustAgreeWithItself()
    {
        Assert.True(MarketplacePolicy.Default.IsValid);
        // Tax is in basis points, so 10_001 is just over 100 percent; each with expression changes
        // one field so only that field can fail validation.
        Assert.False((MarketplacePolicy.Default with { TaxBasisPoints = 10_001 }).IsValid);
        Assert.False((MarketplacePolicy.Default with { MaximumUnitPrice = 0 }).IsValid);
    }

    [Fact]
    public void SafeZone_IsNeededToListCarriedItems_ButNotFromStorageOrToBuyAndCancel()
    {
        Assert.True(MarketplaceAccessRules.RequiresSafeZone(ItemOwnerType.CharacterInventory));
        Assert.True(MarketplaceAccessRules.RequiresSafeZone(ItemOwnerType.CompanionBag));
        Assert.False(MarketplaceAccessRules.RequiresSafeZone(ItemOwnerType.AccountStorage));
        // Guild storage gets no answer here: the call throws instead of returning false.
        Assert.Throws<ArgumentOutOfRangeException>(() => MarketplaceAccessRules.RequiresSafeZone(ItemOwnerType.GuildStorage));
        Assert.False(MarketplaceAccessRules.RequiresSafeZone(MarketplaceMutationKind.Buy));
        // The mutation-kind overload answers false for Buy but throws for CreateListing rather
        // than returning a value.
        Assert.Throws<ArgumentOutOfRangeException>(() => MarketplaceAccessRules.RequiresSafeZone(MarketplaceMutationKind.CreateListing));
    }

    [Fact]
    public void Requests_RejectEmptyQuantitiesAndPrices()
    {
        Assert.Equal(new MarketplaceCreateListingMessage(4, 2, 900),
            MarketplaceCreateListingMessage.Read(Wire.Bytes(new MarketplaceCreateListingMessage(4, 2, 900).Write)));
        // A zero price fails the write-then-read pair, while the same message priced 900
        // round-trips above.
        Assert.Throws<InvalidDataException>(() => MarketplaceCreateListingMessage.Read(Wire.Bytes(new MarketplaceCreateListingMessage(4, 2, 0).Write)));
        Assert.Throws<InvalidDataException>(() => MarketplaceBuyMessage.Read(Wire.Bytes(new MarketplaceBuyMessage(4, 0).Write)));
        Assert.True(new MarketplaceMutationResult(MarketplaceOperationResult.Success).Succeeded);
        Assert.False(new MarketplaceMutationResult(MarketplaceOperationResult.InsufficientGold).Succeeded);
    }
}

public sealed class MailRulesTests
{
    private static MailSendMessage Send(string recipient, params MailAttachmentReference[] attachments) =>
        new(recipient, "Hello", "Body", 10, attachments);

    [Fact]
    public void Send_CountsRunesNotUtf16Units_AndTrimsTheRecipient()
    {
        // Each character lies outside the Basic Multilingual Plane, so twenty of them take forty
        // UTF-16 units yet pass, while twenty-one are refused.
        var twentyRunes = string.Concat(Enumerable.Repeat("\U0001F600", 20));

        Assert.Equal(twentyRunes, MailSendMessage.Read(Wire.Bytes(Send(twentyRunes).Write)).Recipient);
        // Only Write is in the lambda, so the twenty-first rune is refused while writing.
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(Send(twentyRunes + "a").Write));
        Assert.Equal("Alice", MailSendMessage.Read(Wire.Bytes(Send(" Alice ").Write)).Recipient);
    }

    [Fact]
    public void Send_TakesEachCarriedOrStoredItemOnce()
    {
        var item = new MailAttachmentReference(ItemOwnerType.AccountStorage, 5, 1);

        Assert.Single(MailSendMessage.Read(Wire.Bytes(Send("Bob", item).Write)).Attachments);
        // The pair differs only in owner type, yet Write refuses it, so duplicates are found even
        // across owner types.
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(Send("Bob", item, item with { OwnerType = ItemOwnerType.CompanionBag }).Write));
        Assert.Throws<InvalidDataException>(() => MailSendMessage.Read(Wire.Bytes(Send("Bob", item with { OwnerType = ItemOwnerType.GuildStorage }).Write)));
    }

    [Fact]
    public void Results_ReportChangesAndRejectUndefinedValues()
    {
        // RetentionApplied counts as a change although it is not Success.
        Assert.True(new MailMutationResult(MailOperationResult.RetentionApplied).Changed);
        Assert.False(new MailMutationResult(MailOperationResult.RecipientNotFound).Changed);
        var result = new MailOperationResultMessage(MailMutationKind.Send, MailOperationResult.Success, 3, 1, 2, 50);
        Assert.Equal(result, MailOperationResultMessage.Read(Wire.Bytes(result.Write)));
        // 99 and 9 are casts to undefined enum values, and the round trip rejects both with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MailOperationResultMessage.Read(Wire.Bytes((result with { Kind = (MailMutationKind)99 }).Write)));
        Assert.Throws<InvalidDataException>(() => MailCollectMessage.Read(Wire.Bytes(new MailCollectMessage(3, (MailCollectionDestination)9).Write)));
    }
}

public sealed class StorageRulesTests
{
    [Fact]
    public void AccountAndGuildStorageAreStored_WhileBagsAreCarried()
    {
        Assert.True(StorageRules.IsStored(ItemOwnerType.AccountStorage));
        Assert.True(StorageRules.IsStored(ItemOwnerType.GuildStorage));
        Assert.False(StorageRules.IsStored(ItemOwnerType.CharacterInventory));
        Assert.True(ItemOwnerRules.IsCarried(ItemOwnerType.CompanionBag));
        Assert.False(ItemOwnerRules.IsCarried(ItemOwnerType.AccountStorage));
    }
}
