/*
 * Supplies the menu, automatic-play, map, game-master, ranking and chat-channel labels. Each one
 * passes one wording per language to Translate, always in the same order: English, Japanese,
 * Chinese, Arabic, Greek. Every member is expression-bodied, so each read calls Translate again
 * and nothing is cached. ChatChannelName gives each listed channel its label and rejects any other
 * value.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string MenuTitle => Translate("Menu", "メニュー", "菜单", "القائمة", "Μενού");
    public string DoTownWork => Translate("Do town errands", "町の用事を済ませる", "执行回城事务", "إنجاز مهام المدينة", "Εργασίες πόλης");
    /// <summary>
    /// AutomationIdle reads as an action the player can take ("Start..."). The hunting, following
    /// and travelling labels that follow describe a state already in progress.
    /// </summary>
    public string AutomationIdle => Translate("Start automatic hunting", "自動狩りを開始", "开始自动狩猎", "بدء الصيد التلقائي", "Έναρξη αυτόματου κυνηγιού");
    public string AutomationHunting => Translate("Hunting automatically", "自動狩り中", "自动狩猎中", "صيد تلقائي", "Αυτόματο κυνήγι");
    public string AutomationFollowing => Translate("Following the group leader", "グループリーダーを追従中", "正在跟随队长", "يتبع قائد المجموعة", "Ακολουθεί τον αρχηγό ομάδας");
    public string AutomationTravelling => Translate("Travelling automatically", "自動移動中", "自动寻路中", "تنقل تلقائي", "Αυτόματη μετακίνηση");
    public string MapDestination => Translate("Destination", "目的地", "目的地", "الوجهة", "Προορισμός");
    public string Unknown => Translate("Unknown", "不明", "未知", "مجهول", "Άγνωστο");
    public string MenuPvpRecord => Translate("PvP Record", "PvP記録", "PvP记录", "سجل قتال اللاعبين", "Αρχείο PvP");

    /// <summary>
    /// The Japanese, Chinese and Greek game-master wordings keep the abbreviation GM. The Arabic
    /// one spells the title out.
    /// </summary>
    public string GameMasterControlsTitle => Translate("Game Master", "GM操作", "GM控制", "أدوات مدير اللعبة", "Έλεγχος GM");
    public string GameMasterInvisible => Translate("Invisible", "透明", "隐身", "مخفي", "Αόρατος");
    public string GameMasterImmortal => Translate("Immortal", "不死身", "无敌", "خالد", "Αθάνατος");
    public string GameMasterTargetable => Translate("Targetable", "標的にできる", "可被锁定", "قابل للاستهداف", "Στοχεύσιμος");
    public string GameMasterMapMonsters => Translate("Show monsters on map", "マップにモンスターを表示", "在地图上显示怪物", "إظهار الوحوش على الخريطة", "Εμφάνιση τεράτων στον χάρτη");
    public string GameMasterMapPlayers => Translate("Show players on map", "マップにプレイヤーを表示", "在地图上显示玩家", "إظهار اللاعبين على الخريطة", "Εμφάνιση παικτών στον χάρτη");

    /// <summary>
    /// The page count form, used once the ranking knows how many rows it holds.
    /// </summary>
    public string RankingPage(int page, int pageCount) => Translate($"Page {page} of {pageCount}", $"{pageCount}ページ中 {page}ページ", $"第 {page} / {pageCount} 页", $"الصفحة {page} من {pageCount}", $"Σελίδα {page} από {pageCount}");
    public string RankingAllProfiles => Translate("All editions", "すべてのエディション", "全部版本", "كل الإصدارات", "Όλες οι εκδόσεις");
    public string RankingAllClasses => Translate("All classes", "すべての職業", "全部职业", "كل الفئات", "Όλες οι κλάσεις");
    /// <summary>
    /// RankingAllStatuses and RankingOnlineOnly word the two choices of one status filter:
    /// everyone, or only characters that are online.
    /// </summary>
    public string RankingAllStatuses => Translate("Everyone", "全員", "全部玩家", "الجميع", "Όλοι");
    public string RankingOnlineOnly => Translate("Online only", "オンラインのみ", "仅在线", "المتصلون فقط", "Μόνο συνδεδεμένοι");
    public string RankingEmpty => Translate("No characters to show.", "表示するキャラクターはいません。", "没有可显示的角色。", "لا توجد شخصيات للعرض.", "Δεν υπάρχουν χαρακτήρες για εμφάνιση.");

    /// <summary>
    /// Cases match on the enum value. An undefined value, such as a cast integer, reaches the
    /// discard arm and throws ArgumentOutOfRangeException naming the channel parameter. A new
    /// ChatChannel member therefore needs its own arm here.
    /// </summary>
    public string ChatChannelName(ChatChannel channel) => channel switch
    {
        ChatChannel.Local => Translate("Local", "周辺", "附近", "محلي", "Τοπικό"),
        ChatChannel.Map => Translate("Map", "マップ", "地图", "الخريطة", "Χάρτης"),
        ChatChannel.Whisper => Translate("Whisper", "ささやき", "私聊", "همس", "Ψίθυρος"),
        ChatChannel.Guild => Translate("Guild", "ギルド", "行会", "النقابة", "Συντεχνία"),
        ChatChannel.Group => Translate("Group", "グループ", "队伍", "المجموعة", "Ομάδα"),
        ChatChannel.Global => Translate("Global", "全体", "世界", "عام", "Παγκόσμιο"),
        ChatChannel.Shout => Translate("Shout", "叫び", "喊话", "صياح", "Κραυγή"),
        ChatChannel.Announcement => Translate("Announcement", "お知らせ", "公告", "إعلان", "Ανακοίνωση"),
        _ => throw new ArgumentOutOfRangeException(nameof(channel)),
    };
}
