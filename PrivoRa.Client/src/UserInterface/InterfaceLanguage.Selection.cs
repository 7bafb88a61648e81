/*
 * Supplies the character selection screen's text: button labels, the delete confirmation and its
 * countdown, the dialog for taking over a character already in the game, edition names, and a
 * bundle of labels and errors for the character creation window. Entries pass Translate five
 * wordings in the order English, Japanese, Chinese, Arabic, Greek; only the edition names skip
 * translation. Nothing is stored, so each read builds its text again.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// Button and status labels for the selection screen; each read calls Translate again.
    /// </summary>
    public string CharacterSelection => Translate("Select Character", "キャラクター選択", "选择角色", "اختيار الشخصية", "Επιλογή χαρακτήρα");
    public string StartGame => Translate("Start Game", "ゲーム開始", "开始游戏", "بدء اللعبة", "Έναρξη παιχνιδιού");
    public string CreateCharacter => Translate("Create Character", "キャラクター作成", "创建角色", "إنشاء شخصية", "Δημιουργία χαρακτήρα");
    public string DeleteCharacter => Translate("Delete Character", "キャラクター削除", "删除角色", "حذف الشخصية", "Διαγραφή χαρακτήρα");
    public string LogOut => Translate("Log Out", "ログアウト", "注销", "تسجيل الخروج", "Αποσύνδεση");
    public string EnteringGame => Translate("Entering the game...", "ゲームに入っています...", "正在进入游戏...", "جارٍ الدخول إلى اللعبة...", "Είσοδος στο παιχνίδι...");
    public string CharacterUnavailable => Translate("This character is unavailable.", "このキャラクターは利用できません。", "该角色不可用。", "هذه الشخصية غير متاحة.", "Αυτός ο χαρακτήρας δεν είναι διαθέσιμος.");
    /// <summary>
    /// A fixed message with no reason attached; the caller shows it whenever character actions are
    /// refused as a whole.
    /// </summary>
    public string CharacterActionsDisabled => Translate("Character actions are currently disabled.", "キャラクター操作は現在停止しています。", "角色操作当前已停用。", "إجراءات الشخصيات معطلة حاليًا.", "Οι ενέργειες χαρακτήρων είναι προσωρινά απενεργοποιημένες.");

    /// <summary>
    /// Edition names are the game's own names and stay the same in every language.
    /// </summary>
    public string ItemProfileName(MirProfile profile) => profile switch
    {
        MirProfile.Mir2 => "Mir 2",
        MirProfile.Mir3 => "Mir 3",
        _ => throw new ArgumentOutOfRangeException(nameof(profile)),
    };

    /// <summary>
    /// Same wording as DeleteCharacter but a separate property, so the dialog title and the button
    /// can change independently.
    /// </summary>
    public string DeleteConfirmationTitle => Translate("Delete Character", "キャラクター削除", "删除角色", "حذف الشخصية", "Διαγραφή χαρακτήρα");
    /// <summary>
    /// name is inserted as given. The Japanese and Chinese texts place it at a different point in
    /// the sentence than English does.
    /// </summary>
    public string DeleteConfirmationBody(string name) => Translate($"Delete {name} permanently? This cannot be undone.", $"{name}を完全に削除しますか？この操作は取り消せません。", $"确定要永久删除{name}吗？此操作无法撤销。", $"هل تريد حذف {name} نهائيًا؟ لا يمكن التراجع عن ذلك.", $"Οριστική διαγραφή του {name}; Η ενέργεια δεν αναιρείται.");
    /// <summary>
    /// seconds is printed raw, with no grouping and no conversion to minutes. For example, 90 gives
    /// "You can delete in 90 s."; zero or negative values also print as they are.
    /// </summary>
    public string DeleteAvailableIn(int seconds) => Translate($"You can delete in {seconds} s.", $"{seconds}秒後に削除できます。", $"{seconds}秒后可删除。", $"يمكنك الحذف بعد {seconds} ث.", $"Διαγραφή δυνατή σε {seconds} δ.");
    /// <summary>
    /// Carries no number; of the delete texts, only DeleteAvailableIn carries a countdown.
    /// </summary>
    public string DeleteReady => Translate("You can now delete this character.", "キャラクターを削除できます。", "现在可以删除该角色。", "يمكنك الآن حذف هذه الشخصية.", "Μπορείτε τώρα να διαγράψετε τον χαρακτήρα.");
    /// <summary>
    /// CharacterTakeoverTitle, CharacterTakeoverBody and CharacterTakeoverAction together make one
    /// dialog: the title, the question with the character's name, and the confirm button label.
    /// </summary>
    public string CharacterTakeoverTitle => Translate("Character Already in Game", "キャラクターはゲーム中です", "角色已在游戏中", "الشخصية داخل اللعبة بالفعل", "Ο χαρακτήρας είναι ήδη στο παιχνίδι");
    /// <summary>
    /// The body states that the other session will be disconnected, so the wording must stay in
    /// step with what the take-over action actually does.
    /// </summary>
    public string CharacterTakeoverBody(string name) => Translate($"{name} is already in the game. Take over and disconnect the other session?", $"{name}は既にゲーム中です。もう一方の接続を切断して引き継ぎますか？", $"{name}已在游戏中。要断开另一个连接并接管吗？", $"{name} داخل اللعبة بالفعل. هل تريد تولي الجلسة وقطع الجلسة الأخرى؟", $"Ο {name} είναι ήδη στο παιχνίδι. Ανάληψη και αποσύνδεση της άλλης συνεδρίας;");
    public string CharacterTakeoverAction => Translate("Take Over", "引き継ぐ", "接管", "تولي الجلسة", "Ανάληψη");

    /// <summary>
    /// A new instance on every read, worded in the current language.
    /// </summary>
    public CharacterCreationWindowText CharacterCreationWindow => new(
        Translate("Create Character", "キャラクター作成", "创建角色", "إنشاء شخصية", "Δημιουργία χαρακτήρα"),
        Translate("Name", "名前", "名称", "الاسم", "Όνομα"),
        Translate("Gender", "性別", "性别", "الجنس", "Φύλο"),
        Translate("Class", "職業", "职业", "الفئة", "Κλάση"),
        Translate("Warrior", "戦士", "战士", "محارب", "Πολεμιστής"),
        Translate("Wizard", "魔法使い", "法师", "ساحر", "Μάγος"),
        Translate("Taoist", "道士", "道士", "طاوي", "Ταοϊστής"),
        Translate("Assassin", "暗殺者", "刺客", "قاتل", "Δολοφόνος"),
        Translate("Male", "男性", "男", "ذكر", "Άνδρας"),
        Translate("Female", "女性", "女", "أنثى", "Γυναίκα"),
        Translate("That name is not allowed.", "その名前は使用できません。", "该名称不可用。", "هذا الاسم غير مسموح به.", "Αυτό το όνομα δεν επιτρέπεται."),
        Translate("That edition is not available.", "そのエディションは選べません。", "该版本不可选。", "هذا الإصدار غير متاح.", "Αυτή η έκδοση δεν είναι διαθέσιμη."),
        Translate("That class is not available.", "その職業は選べません。", "该职业不可选。", "هذه الفئة غير متاحة.", "Αυτή η κλάση δεν είναι διαθέσιμη."),
        Translate("That gender is not available.", "その性別は選べません。", "该性别不可选。", "هذا الجنس غير متاح.", "Αυτό το φύλο δεν είναι διαθέσιμο."),
        Translate("You cannot create any more characters.", "これ以上キャラクターを作成できません。", "无法再创建更多角色。", "لا يمكنك إنشاء المزيد من الشخصيات.", "Δεν μπορείτε να δημιουργήσετε άλλους χαρακτήρες."),
        Translate("A character with that name already exists.", "その名前のキャラクターは既に存在します。", "该名称的角色已存在。", "توجد شخصية بهذا الاسم بالفعل.", "Υπάρχει ήδη χαρακτήρας με αυτό το όνομα."),
        Translate("The starting point is unavailable. Try again later.", "開始地点が利用できません。しばらくしてから再試行してください。", "出生点不可用，请稍后重试。", "نقطة البداية غير متاحة. حاول لاحقًا.", "Το σημείο εκκίνησης δεν είναι διαθέσιμο. Δοκιμάστε αργότερα."),
        Translate("The server is busy. Please try again.", "サーバーが混み合っています。もう一度お試しください。", "服务器繁忙，请重试。", "الخادم مشغول. يرجى المحاولة مجددًا.", "Ο διακομιστής είναι απασχολημένος. Δοκιμάστε ξανά."),
        Translate("Character creation is disabled.", "キャラクター作成は停止されています。", "角色创建已关闭。", "إنشاء الشخصيات معطل.", "Η δημιουργία χαρακτήρων είναι απενεργοποιημένη."));
}
