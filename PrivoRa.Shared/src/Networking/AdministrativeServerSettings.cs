using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Represents the server settings exchanged over the administrative protocol.
/// </summary>
public sealed record AdministrativeServerSettings
{
    /// <summary>Gets the IP address on which the public game service listens.</summary>
    public string ListenAddress { get; init; } = "0.0.0.0";

    /// <summary>Gets the TCP port on which the public game service listens.</summary>
    public int Port { get; init; } = 7000;

    /// <summary>Gets the IP address on which the administrative service listens.</summary>
    public string AdministrativeListenAddress { get; init; } = "127.0.0.1";

    /// <summary>Gets the TCP port on which the administrative service listens.</summary>
    public int AdministrativePort { get; init; } = 7001;

    /// <summary>Gets the password of the administrative service.</summary>
    public string AdministrativePassword { get; init; } = string.Empty;

    /// <summary>Gets the directory used for persisted server data.</summary>
    public string DataDirectory { get; init; } = "Data";

    /// <summary>Gets the number of minutes between periodic saves.</summary>
    public int SaveIntervalMinutes { get; init; } = 5;

    /// <summary>Gets a value indicating whether new accounts may be created.</summary>
    public bool AllowAccountCreation { get; init; } = true;

    /// <summary>Gets a value indicating whether accounts may log in.</summary>
    public bool AllowLogin { get; init; } = true;

    /// <summary>Gets a value indicating whether passwords may be changed.</summary>
    public bool AllowPasswordChanges { get; init; } = true;

    /// <summary>Gets a value indicating whether password reset requests are accepted.</summary>
    public bool AllowPasswordReset { get; init; } = true;

    /// <summary>Gets a value indicating whether email verification messages are accepted.</summary>
    public bool AllowEmailVerification { get; init; } = true;

    /// <summary>Gets a value indicating whether email verification is required.</summary>
    public bool RequireEmailVerification { get; init; }

    /// <summary>Gets the maximum number of characters each account may own.</summary>
    public int CharacterLimit { get; init; } = 10;

    /// <summary>Gets the email request delay in minutes.</summary>
    public int EmailRequestDelayMinutes { get; init; } = 5;

    /// <summary>Gets the hours before verification and reset tokens expire.</summary>
    public int EmailTokenLifetimeHours { get; init; } = 24;

    /// <summary>Gets the number of consecutive failures that triggers a temporary lockout.</summary>
    public int FailedLoginLimit { get; init; } = 5;

    /// <summary>Gets the number of minutes a lockout lasts.</summary>
    public int LoginLockoutMinutes { get; init; } = 1;

    /// <summary>Gets the number of authentication background workers.</summary>
    public int AuthenticationWorkerCount { get; init; } = 2;

    /// <summary>Gets the maximum queued authentication requests.</summary>
    public int AuthenticationQueueCapacity { get; init; } = 64;

    /// <summary>Gets the maximum simultaneous authentication attempts per address.</summary>
    public int MaximumConcurrentAuthenticationPerAddress { get; init; } = 4;

    /// <summary>Gets the number of email-sending background workers.</summary>
    public int EmailWorkerCount { get; init; } = 2;

    /// <summary>Gets the maximum queued email requests.</summary>
    public int EmailQueueCapacity { get; init; } = 32;

    /// <summary>Gets the maximum active tickets one account may retain.</summary>
    public int MaxActiveTicketsPerAccount { get; init; } = 3;

    /// <summary>Gets the number of days resolved or closed tickets are retained before deletion.</summary>
    public int ResolvedTicketRetentionDays { get; init; } = 30;

    /// <summary>Gets the minimum character level required to found a guild.</summary>
    public int GuildCreationLevel { get; init; } = 22;

    /// <summary>Gets the gold required to found a guild.</summary>
    public long GuildCreationGoldCost { get; init; } = 1000000;

    /// <summary>Gets the maximum number of members a guild may retain.</summary>
    public int GuildMemberLimit { get; init; } = 50;

    /// <summary>Gets the multiplier applied to monster event kill progress.</summary>
    public int MonsterEventProgressMultiplier { get; init; } = 1;

    /// <summary>Gets the multiplier applied to all monster experience rewards.</summary>
    public int MonsterExperienceMultiplier { get; init; } = 5;

    /// <summary>Gets the multiplier applied to skill experience.</summary>
    public int SkillExpRate { get; init; } = 3;

    /// <summary>Gets a value indicating whether player-versus-player luck is disabled.</summary>
    public bool DisablePvpLuck { get; init; }

    /// <summary>Gets the multiplier applied to experience gained by companions.</summary>
    public int CompanionRate { get; init; }

    /// <summary>Gets the multiplier applied to monster item drops.</summary>
    public int MonsterDropChanceMultiplier { get; init; } = 5;
    /// <summary>
    /// Given as a percentage, with 50 by default. It is written and read as an Int32 directly after
    /// MonsterDropChanceMultiplier.
    /// </summary>
    public int CrossProfileMonsterRewardBonusPercent { get; init; } = 50;

    /// <summary>Gets a value indicating whether gameplay observation is enabled.</summary>
    public bool ObservationEnabled { get; init; } = true;

    /// <summary>Gets the observer bonus for defeat experience.</summary>
    public int ObservableExperienceBonusPercent { get; init; } = 15;

    /// <summary>Gets the observer bonus for monster drops.</summary>
    public int ObservableDropBonusPercent { get; init; } = 15;

    /// <summary>Gets the observer bonus for monster gold.</summary>
    public int ObservableGoldBonusPercent { get; init; } = 15;

    /// <summary>Gets retained qualified entries per class.</summary>
    public int RankingTopCountPerClass { get; init; } = 5;

    /// <summary>Gets entries per ranking page.</summary>
    public int RankingPageSize { get; init; } = 20;

    /// <summary>Gets ranking refresh cadence in seconds.</summary>
    public int RankingRefreshSeconds { get; init; } = 5;
    /// <summary>
    /// Flat listing fee, stored as a long so that gold amounts beyond the Int32 range fit.
    /// </summary>
    public long MarketplaceListingFee { get; init; } = 1000;
    /// <summary>
    /// Expressed in basis points, where 10000 means 100 percent. The default 500 is 5 percent, so a
    /// sale of 20000 gold gives 20000 * 500 / 10000 = 1000.
    /// </summary>
    public int MarketplaceTaxBasisPoints { get; init; } = 500;
    /// <summary>
    /// Number of days a marketplace listing runs, 7 by default.
    /// </summary>
    public int MarketplaceDurationDays { get; init; } = 7;
    /// <summary>
    /// Default limit of 10 on marketplace listings.
    /// </summary>
    public int MarketplaceListingLimit { get; init; } = 10;
    /// <summary>
    /// Lowest allowed unit price, 1 by default.
    /// </summary>
    public long MarketplaceMinimumUnitPrice { get; init; } = 1;
    /// <summary>
    /// Highest allowed unit price. The default of 1000000000 still fits in Int32, but the property
    /// is long and travels as Int64.
    /// </summary>
    public long MarketplaceMaximumUnitPrice { get; init; } = 1000000000;
    /// <summary>
    /// Days of marketplace activity retained, 90 by default.
    /// </summary>
    public int MarketplaceActivityRetentionDays { get; init; } = 90;
    /// <summary>
    /// Base mail postage in gold, stored as a long.
    /// </summary>
    public long MailBasePostage { get; init; } = 1000;
    /// <summary>
    /// Extra postage for attachments, stored as a long. Its default of 5000 is five times the base
    /// postage.
    /// </summary>
    public long MailAttachmentPostage { get; init; } = 5000;
    /// <summary>
    /// Default mail capacity of 100 per player.
    /// </summary>
    public int MailPlayerCapacity { get; init; } = 100;
    /// <summary>
    /// Days an empty mail is kept, 30 by default.
    /// </summary>
    public int MailEmptyRetentionDays { get; init; } = 30;

    /// <summary>Gets gameplay networking and protocol security settings.</summary>
    public AdministrativeNetworkSettings Network { get; init; } = new();

    /// <summary>Gets email delivery settings.</summary>
    public AdministrativeEmailSettings Email { get; init; } = new();

    /// <summary>
    /// Serializes every setting in one fixed sequence that Read mirrors field for field. Adding,
    /// removing or reordering a field here needs the same change in Read, and in the peer on the
    /// other end of the admin protocol. Otherwise that peer reads later fields from the wrong byte
    /// offsets.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteString(ListenAddress);
        writer.WriteInt32(Port);
        writer.WriteString(AdministrativeListenAddress);
        writer.WriteInt32(AdministrativePort);
        // The administrative password is part of the settings payload, so it travels with every
        // Write of these settings.
        writer.WriteString(AdministrativePassword);
        writer.WriteString(DataDirectory);
        writer.WriteInt32(SaveIntervalMinutes);
        WriteBoolean(writer, AllowAccountCreation);
        WriteBoolean(writer, AllowLogin);
        WriteBoolean(writer, AllowPasswordChanges);
        WriteBoolean(writer, AllowPasswordReset);
        WriteBoolean(writer, AllowEmailVerification);
        WriteBoolean(writer, RequireEmailVerification);
        writer.WriteInt32(CharacterLimit);
        writer.WriteInt32(EmailRequestDelayMinutes);
        writer.WriteInt32(EmailTokenLifetimeHours);
        writer.WriteInt32(FailedLoginLimit);
        writer.WriteInt32(LoginLockoutMinutes);
        writer.WriteInt32(AuthenticationWorkerCount);
        writer.WriteInt32(AuthenticationQueueCapacity);
        writer.WriteInt32(MaximumConcurrentAuthenticationPerAddress);
        writer.WriteInt32(EmailWorkerCount);
        writer.WriteInt32(EmailQueueCapacity);
        writer.WriteInt32(MaxActiveTicketsPerAccount);
        writer.WriteInt32(ResolvedTicketRetentionDays);
        writer.WriteInt32(GuildCreationLevel);
        // The guild gold cost is the only Int64 in this stretch. It is written with WriteInt64 to
        // match its long property type.
        writer.WriteInt64(GuildCreationGoldCost);
        writer.WriteInt32(GuildMemberLimit);
        writer.WriteInt32(MonsterEventProgressMultiplier);
        writer.WriteInt32(MonsterExperienceMultiplier);
        writer.WriteInt32(SkillExpRate);
        // This flag sits between the skill rate and the companion rate. Read expects a single byte
        // at this exact position.
        WriteBoolean(writer, DisablePvpLuck);
        writer.WriteInt32(CompanionRate);
        writer.WriteInt32(MonsterDropChanceMultiplier);
        writer.WriteInt32(CrossProfileMonsterRewardBonusPercent);
            // The observation flag and its three percentages, then the three ranking values, are
            // written together as one run. Read takes them back in the same order.
            WriteBoolean(writer, ObservationEnabled);
            writer.WriteInt32(ObservableExperienceBonusPercent); writer.WriteInt32(ObservableDropBonusPercent); writer.WriteInt32(ObservableGoldBonusPercent);
            writer.WriteInt32(RankingTopCountPerClass); writer.WriteInt32(RankingPageSize); writer.WriteInt32(RankingRefreshSeconds);
        // The fee and the price bounds go out as Int64 while the tax, duration and limit go out as
        // Int32. Read must use the same mix of widths.
        writer.WriteInt64(MarketplaceListingFee); writer.WriteInt32(MarketplaceTaxBasisPoints); writer.WriteInt32(MarketplaceDurationDays); writer.WriteInt32(MarketplaceListingLimit);
        // The minimum and maximum unit prices are sent as given. Nothing here checks that the
        // minimum is not above the maximum.
        writer.WriteInt64(MarketplaceMinimumUnitPrice); writer.WriteInt64(MarketplaceMaximumUnitPrice); writer.WriteInt32(MarketplaceActivityRetentionDays);
        // Both postage values are Int64 and both mail counts are Int32, matching the property
        // types.
        writer.WriteInt64(MailBasePostage); writer.WriteInt64(MailAttachmentPostage); writer.WriteInt32(MailPlayerCapacity); writer.WriteInt32(MailEmptyRetentionDays);
        // The nested network and email settings come after all flat fields and are written by
        // their own Write methods. Read must call the matching Read methods in this same order.
        Network.Write(writer);
        Email.Write(writer);
    }

    /// <summary>
    /// Reads fields in exactly the order and widths that Write emits them, with no field tags or
    /// length prefix. A value written as Int64 must be read as Int64, or every field after it
    /// shifts. The string caps (256 for addresses, 512 for the password, 1024 for the directory)
    /// are passed to ReadString as limits on incoming text. Write sends the strings without
    /// checking them against these caps.
    /// </summary>
    internal static AdministrativeServerSettings Read(ref PacketReader reader) => new()
    {
        ListenAddress = reader.ReadString(256),
        Port = reader.ReadInt32(),
        AdministrativeListenAddress = reader.ReadString(256),
        AdministrativePort = reader.ReadInt32(),
        AdministrativePassword = reader.ReadString(512),
        DataDirectory = reader.ReadString(1024),
        SaveIntervalMinutes = reader.ReadInt32(),
        AllowAccountCreation = ReadBoolean(ref reader),
        AllowLogin = ReadBoolean(ref reader),
        AllowPasswordChanges = ReadBoolean(ref reader),
        AllowPasswordReset = ReadBoolean(ref reader),
        AllowEmailVerification = ReadBoolean(ref reader),
        RequireEmailVerification = ReadBoolean(ref reader),
        CharacterLimit = reader.ReadInt32(),
        EmailRequestDelayMinutes = reader.ReadInt32(),
        EmailTokenLifetimeHours = reader.ReadInt32(),
        FailedLoginLimit = reader.ReadInt32(),
        LoginLockoutMinutes = reader.ReadInt32(),
        AuthenticationWorkerCount = reader.ReadInt32(),
        AuthenticationQueueCapacity = reader.ReadInt32(),
        MaximumConcurrentAuthenticationPerAddress = reader.ReadInt32(),
        EmailWorkerCount = reader.ReadInt32(),
        EmailQueueCapacity = reader.ReadInt32(),
        MaxActiveTicketsPerAccount = reader.ReadInt32(),
        ResolvedTicketRetentionDays = reader.ReadInt32(),
        GuildCreationLevel = reader.ReadInt32(),
        GuildCreationGoldCost = reader.ReadInt64(),
        GuildMemberLimit = reader.ReadInt32(),
        MonsterEventProgressMultiplier = reader.ReadInt32(),
        MonsterExperienceMultiplier = reader.ReadInt32(),
        SkillExpRate = reader.ReadInt32(),
        DisablePvpLuck = ReadBoolean(ref reader),
        CompanionRate = reader.ReadInt32(),
        MonsterDropChanceMultiplier = reader.ReadInt32(),
        CrossProfileMonsterRewardBonusPercent = reader.ReadInt32(),
            ObservationEnabled = ReadBoolean(ref reader),
            ObservableExperienceBonusPercent = reader.ReadInt32(), ObservableDropBonusPercent = reader.ReadInt32(), ObservableGoldBonusPercent = reader.ReadInt32(),
            RankingTopCountPerClass = reader.ReadInt32(), RankingPageSize = reader.ReadInt32(), RankingRefreshSeconds = reader.ReadInt32(),
        MarketplaceListingFee = reader.ReadInt64(), MarketplaceTaxBasisPoints = reader.ReadInt32(), MarketplaceDurationDays = reader.ReadInt32(), MarketplaceListingLimit = reader.ReadInt32(),
        MarketplaceMinimumUnitPrice = reader.ReadInt64(), MarketplaceMaximumUnitPrice = reader.ReadInt64(), MarketplaceActivityRetentionDays = reader.ReadInt32(),
        MailBasePostage = reader.ReadInt64(), MailAttachmentPostage = reader.ReadInt64(), MailPlayerCapacity = reader.ReadInt32(), MailEmptyRetentionDays = reader.ReadInt32(),
        Network = AdministrativeNetworkSettings.Read(ref reader),
        Email = AdministrativeEmailSettings.Read(ref reader)
    };

    /// <summary>
    /// Booleans travel as a single byte, 1 for true and 0 for false. ReadBoolean depends on this
    /// encoding.
    /// </summary>
    internal static void WriteBoolean(PacketWriter writer, bool value) => writer.WriteByte(value ? (byte)1 : (byte)0);
    /// <summary>
    /// Accepts only the bytes 0 and 1. Any other byte throws InvalidDataException instead of being
    /// treated as true, so a misaligned stream tends to fail here rather than load shifted values
    /// silently.
    /// </summary>
    internal static bool ReadBoolean(ref PacketReader reader) => reader.ReadByte() switch
    {
        0 => false,
        1 => true,
        _ => throw new InvalidDataException("The administrative server setting boolean is invalid.")
    };
}
