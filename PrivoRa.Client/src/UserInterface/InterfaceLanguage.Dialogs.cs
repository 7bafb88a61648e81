/*
 * Supplies the shared button labels, the logout, quit and revival confirmations, the item drop
 * prompt and the patch notes status texts. Each member calls Translate with the English, Japanese,
 * Simplified Chinese, Arabic and Greek texts in that order.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// The Japanese and Greek texts keep the Latin "OK", so only the Chinese and Arabic texts
    /// differ from English.
    /// </summary>
    public string Ok => Translate("OK", "OK", "确定", "موافق", "OK");
    public string Yes => Translate("Yes", "はい", "是", "نعم", "Ναι");
    public string No => Translate("No", "いいえ", "否", "لا", "Όχι");
    public string Cancel => Translate("Cancel", "キャンセル", "取消", "إلغاء", "Ακύρωση");
    public string Level => Translate("Level", "レベル", "等级", "المستوى", "Επίπεδο");

    public string LogoutConfirmationTitle => Translate("Log Out", "ログアウト", "注销", "تسجيل الخروج", "Αποσύνδεση");
    public string LogoutConfirmationBody => Translate("Log out and return to character selection?", "ログアウトしてキャラクター選択に戻りますか？", "要注销并返回角色选择吗？", "هل تريد تسجيل الخروج والعودة إلى اختيار الشخصية؟", "Αποσύνδεση και επιστροφή στην επιλογή χαρακτήρα;");
    public string QuitConfirmationTitle => Translate("Exit Game", "ゲーム終了", "退出游戏", "الخروج من اللعبة", "Έξοδος από το παιχνίδι");
    public string QuitConfirmationBody => Translate("Are you sure you want to exit the game?", "ゲームを終了しますか？", "确定要退出游戏吗？", "هل أنت متأكد من أنك تريد الخروج من اللعبة؟", "Θέλετε σίγουρα να βγείτε από το παιχνίδι;");
    public string ReincarnationConfirmationTitle => Translate("Revival", "蘇生", "复活", "الإحياء", "Αναβίωση");
    /// <summary>
    /// caster is inserted once into each of the five texts. In Japanese it comes first, followed by
    /// が. The Greek text puts a masculine article before it whatever the name is.
    /// </summary>
    public string ReincarnationConfirmationBody(string caster) => Translate($"{caster} offers to revive you. Accept?", $"{caster}があなたを蘇生しようとしています。受け入れますか？", $"{caster}想要复活你。是否接受？", $"يعرض {caster} إحياءك. هل تقبل؟", $"Ο {caster} προσφέρεται να σας αναβιώσει. Αποδοχή;");

    public string ItemDropTitle => Translate("Drop Item", "アイテムを捨てる", "丢弃物品", "إسقاط عنصر", "Απόρριψη αντικειμένου");
    /// <summary>
    /// This prompt is built by concatenation, so all five strings are assembled before Translate
    /// picks one. A null itemName joins as an empty string, giving "How many  do you want to drop?"
    /// with two spaces.
    /// </summary>
    public string ItemDropPrompt(string itemName) => Translate("How many " + itemName + " do you want to drop?", itemName + "をいくつ捨てますか？", "您要丢弃多少个" + itemName + "？", "كم عدد " + itemName + " الذي تريد إسقاطه؟", "Πόσα " + itemName + " θέλετε να απορρίψετε;");
    public string ItemDropAction => Translate("Drop", "捨てる", "丢弃", "إسقاط", "Απόρριψη");

    public string PatchNotesLoading => Translate("Loading patch notes...", "パッチノートを読み込み中...", "正在加载更新说明...", "جارٍ تحميل ملاحظات التحديث...", "Φόρτωση σημειώσεων ενημέρωσης...");
    public string PatchNotesUnavailable => Translate("The patch notes could not be loaded.", "パッチノートを読み込めませんでした。", "无法加载更新说明。", "تعذر تحميل ملاحظات التحديث.", "Δεν ήταν δυνατή η φόρτωση των σημειώσεων ενημέρωσης.");
    public string PatchNotesEmpty => Translate("There are no patch notes yet.", "パッチノートはまだありません。", "暂无更新说明。", "لا توجد ملاحظات تحديث بعد.", "Δεν υπάρχουν ακόμη σημειώσεις ενημέρωσης.");
    public string PatchNotesRetry => Translate("Retry", "再試行", "重试", "إعادة المحاولة", "Επανάληψη");
}
