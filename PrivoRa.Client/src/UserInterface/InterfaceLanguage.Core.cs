using PrivoRa.Shared;
using Vortice.DirectWrite;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// One shared instance per supported language. Callers compare languages by reference, so no
    /// other instance is ever created.
    /// </summary>
    public static InterfaceLanguage English { get; } = new("en-GB", "English", ContentLanguage.English);
    public static InterfaceLanguage Japanese { get; } = new("ja-JP", "日本語", ContentLanguage.Japanese);
    public static InterfaceLanguage SimplifiedChinese { get; } = new("zh-CN", "简体中文", ContentLanguage.SimplifiedChinese);
    public static InterfaceLanguage Arabic { get; } = new("ar-SA", "العربية", ContentLanguage.Arabic);
    public static InterfaceLanguage Greek { get; } = new("el-GR", "Ελληνικά", ContentLanguage.Greek);

    private InterfaceLanguage(string locale, string name, ContentLanguage contentLanguage)
    {
        Locale = locale;
        Name = name;
        ContentLanguage = contentLanguage;
    }

    /// <summary>
    /// The culture name that Translate switches on and that text styles and comparers are created
    /// for.
    /// </summary>
    public string Locale { get; }

    /// <summary>
    /// The language's own name, the same in every interface language.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The language of server-provided content such as patch notes.
    /// </summary>
    public ContentLanguage ContentLanguage { get; }

    /// <summary>
    /// Arabic lays controls out and reads text from right to left; the other languages from left
    /// to right.
    /// </summary>
    public UiFlowDirection FlowDirection => ContentLanguage == ContentLanguage.Arabic ? UiFlowDirection.RightToLeft : UiFlowDirection.LeftToRight;

    public ReadingDirection ReadingDirection => ContentLanguage == ContentLanguage.Arabic ? ReadingDirection.RightToLeft : ReadingDirection.LeftToRight;
}
