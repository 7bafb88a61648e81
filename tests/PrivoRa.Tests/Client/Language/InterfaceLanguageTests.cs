/*
 * Checks each InterfaceLanguage instance against fixed expectations. These cover its exit label,
 * its own name and its content language, and that only Arabic runs right to left in both layout
 * and text reading. They also check that From maps each ClientLanguage setting to its shared
 * instance and refuses any other value. Every login status and every account dialog must have
 * non-blank text in each language.
 */
using PrivoRa.Client;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using Vortice.DirectWrite;
using Xunit;

namespace PrivoRa.Tests.Client.Language;

public sealed class InterfaceLanguageTests
{
    /// <summary>
    /// The expected arrays in the switch test are compared item by item with this order, so a new
    /// language needs adding here and to each of those arrays in the same place.
    /// </summary>
    private static readonly InterfaceLanguage[] Languages =
        [InterfaceLanguage.English, InterfaceLanguage.Japanese, InterfaceLanguage.SimplifiedChinese, InterfaceLanguage.Arabic, InterfaceLanguage.Greek];

    [Fact]
    public void Switch_GivesEachLanguagesOwnText_AndArabicFlowsRightToLeft()
    {
        Assert.Equal(["Exit", "終了", "退出", "خروج", "Έξοδος"], Languages.Select(language => language.Exit));
        Assert.Equal(["English", "日本語", "简体中文", "العربية", "Ελληνικά"], Languages.Select(language => language.Name));
        Assert.Equal(
            [ContentLanguage.English, ContentLanguage.Japanese, ContentLanguage.SimplifiedChinese, ContentLanguage.Arabic, ContentLanguage.Greek],
            Languages.Select(language => language.ContentLanguage));
        foreach (var language in Languages)
        {
            var arabic = language == InterfaceLanguage.Arabic;
            // Layout direction and DirectWrite's reading direction are checked separately, so a
            // language that set only one of them fails.
            Assert.Equal(arabic ? UiFlowDirection.RightToLeft : UiFlowDirection.LeftToRight, language.FlowDirection);
            Assert.Equal(arabic ? ReadingDirection.RightToLeft : ReadingDirection.LeftToRight, language.ReadingDirection);
        }
    }

    [Fact]
    public void From_ReturnsTheSharedInstanceForEachSetting()
    {
        Assert.Same(InterfaceLanguage.English, InterfaceLanguage.From(ClientLanguage.English));
        Assert.Same(InterfaceLanguage.Arabic, InterfaceLanguage.From(ClientLanguage.Arabic));
        Assert.Same(InterfaceLanguage.Japanese, InterfaceLanguage.From(ClientLanguage.Japanese));
        Assert.Same(InterfaceLanguage.SimplifiedChinese, InterfaceLanguage.From(ClientLanguage.SimplifiedChinese));
        Assert.Same(InterfaceLanguage.Greek, InterfaceLanguage.From(ClientLanguage.Greek));
        // Pinning the enum to five members keeps the cast below pointing just past its last value;
        // with a sixth language, the cast would name a real setting and this count fails first.
        Assert.Equal(5, Enum.GetValues(typeof(ClientLanguage)).Length);
        Assert.Throws<ArgumentOutOfRangeException>(() => InterfaceLanguage.From((ClientLanguage)5));
    }

    [Fact]
    public void LoginStatus_HasAText_ForEveryStatusInEveryLanguage()
    {
        // None draws no message; every other status has a line of its own.
        var statuses = Enum.GetNames(typeof(LoginStatus)).Select(name => (LoginStatus)Enum.Parse(typeof(LoginStatus), name))
            .Where(status => status != LoginStatus.None).ToArray();
        foreach (var language in Languages)
        {
            // None has no message, so its text must be exactly empty rather than merely blank.
            Assert.Equal("", language.GetLoginStatus(LoginStatus.None));
            var texts = statuses.Select(language.GetLoginStatus).ToArray();
            Assert.All(texts, text => Assert.False(string.IsNullOrWhiteSpace(text)));
            // Equal counts before and after Distinct mean no two statuses share a text within one
            // language.
            Assert.Equal(texts.Length, texts.Distinct().Count());
        }
        // Comparing English with Greek for each status catches a Greek entry still holding the
        // English line.
        Assert.All(statuses, status => Assert.NotEqual(
            InterfaceLanguage.English.GetLoginStatus(status), InterfaceLanguage.Greek.GetLoginStatus(status)));
    }

    [Fact]
    public void AccountDialogs_HaveTheirFields_InEveryLanguage()
    {
        // Expected number of input labels per dialog kind; the two sign-in dialogs have a title
        // and an action but no fields.
        var fields = new Dictionary<AccountDialogKind, int>
        {
            [AccountDialogKind.ChangePassword] = 4,
            [AccountDialogKind.RequestPasswordReset] = 1,
            [AccountDialogKind.ResetPassword] = 3,
            [AccountDialogKind.RequestVerification] = 1,
            [AccountDialogKind.VerifyAccount] = 1,
            [AccountDialogKind.BrowserSignIn] = 0,
            [AccountDialogKind.AutomaticSignIn] = 0,
        };
        // Every member of AccountDialogKind must be a key here, so a new kind fails until it is
        // given a field count.
        Assert.All(Enum.GetNames(typeof(AccountDialogKind)), name => Assert.Contains((AccountDialogKind)Enum.Parse(typeof(AccountDialogKind), name), fields.Keys));
        foreach (var language in Languages)
        foreach (var kind in fields.Keys)
        {
            var text = language.GetAccountDialogText(kind);
            Assert.Equal(fields[kind], text.Labels.Length);
            // The title and the action are appended to the labels so that one check covers all
            // three kinds of text.
            Assert.All(text.Labels.Append(text.Title).Append(text.Action), label => Assert.False(string.IsNullOrWhiteSpace(label)));
        }
    }
}
