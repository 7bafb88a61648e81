/*
 * Supplies the guild window texts: founding a guild and its refusal messages, member counts and
 * online state, inviting, leaving, the guild notice, member editing, kicking and leadership
 * transfer. It also holds the storage hints and the group menu entry. Properties pass five texts
 * to Translate in the order English, Japanese, Simplified Chinese, Arabic, Greek, and the methods
 * first insert their arguments into each text.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string MenuGuild => Translate("Guild", "ギルド", "行会", "النقابة", "Συντεχνία");
    public string GuildCreatePrompt => Translate("Found a Guild", "ギルドを設立", "创建行会", "تأسيس نقابة", "Ίδρυση συντεχνίας");
    /// <summary>
    /// level is inserted as written, and gold, a long, is written with N0, which adds group
    /// separators and no decimals. For level 20 and gold 100000 in an English-style culture, the
    /// English text reads "Requires level 20 and 100,000 Gold. The Gold is taken when the guild is
    /// founded." The method builds text only and checks neither value.
    /// </summary>
    public string GuildRequirements(int level, long gold) => Translate($"Requires level {level} and {gold:N0} Gold. The Gold is taken when the guild is founded.", $"レベル{level}と{gold:N0}ゴールドが必要です。ゴールドは設立時に支払われます。", $"需要{level}级和{gold:N0}金币，创建时扣除金币。", $"يتطلب المستوى {level} و{gold:N0} ذهب. يُخصم الذهب عند التأسيس.", $"Απαιτεί επίπεδο {level} και {gold:N0} χρυσό. Ο χρυσός αφαιρείται κατά την ίδρυση.");
    public string GuildNameLabel => Translate("Guild name", "ギルド名", "行会名称", "اسم النقابة", "Όνομα συντεχνίας");
    public string GuildCreateButton => Translate("Found Guild", "設立する", "创建行会", "تأسيس النقابة", "Ίδρυση");
    /// <summary>
    /// Each of the five founding refusals has its own message: invalid name, name already taken,
    /// already in a guild, level too low, and not enough Gold.
    /// </summary>
    public string GuildCreateInvalidName => Translate("That guild name is not allowed.", "そのギルド名は使用できません。", "该行会名称不可用。", "اسم النقابة هذا غير مسموح به.", "Αυτό το όνομα συντεχνίας δεν επιτρέπεται.");
    public string GuildCreateNameTaken => Translate("That guild name is already taken.", "そのギルド名は既に使われています。", "该行会名称已被使用。", "اسم النقابة هذا مستخدم بالفعل.", "Αυτό το όνομα συντεχνίας χρησιμοποιείται ήδη.");
    public string GuildCreateAlreadyInGuild => Translate("You are already in a guild.", "既にギルドに所属しています。", "你已加入行会。", "أنت عضو في نقابة بالفعل.", "Ανήκετε ήδη σε συντεχνία.");
    public string GuildCreateLevelTooLow => Translate("Your level is too low to found a guild.", "ギルドを設立するにはレベルが足りません。", "等级不足，无法创建行会。", "مستواك منخفض جدًا لتأسيس نقابة.", "Το επίπεδό σας είναι πολύ χαμηλό για ίδρυση συντεχνίας.");
    public string GuildCreateNotEnoughGold => Translate("You do not have enough Gold to found a guild.", "ギルドを設立するゴールドが足りません。", "金币不足，无法创建行会。", "ليس لديك ذهب كافٍ لتأسيس نقابة.", "Δεν έχετε αρκετό χρυσό για ίδρυση συντεχνίας.");
    /// <summary>
    /// count and limit are inserted unformatted with a slash between them. Count 7 and limit 30
    /// give "Members 7/30", and a count above the limit is shown exactly as given.
    /// </summary>
    public string GuildMembersLabel(int count, int limit) => Translate($"Members {count}/{limit}", $"メンバー {count}/{limit}", $"成员 {count}/{limit}", $"الأعضاء {count}/{limit}", $"Μέλη {count}/{limit}");
    public string GuildOnline => Translate("Online", "オンライン", "在线", "متصل", "Συνδεδεμένος");
    public string GuildOffline => Translate("Offline", "オフライン", "离线", "غير متصل", "Αποσυνδεδεμένος");
    public string GuildInvite => Translate("Invite", "招待", "邀请", "دعوة", "Πρόσκληση");
    public string GuildInviteNameLabel => Translate("Character name", "キャラクター名", "角色名", "اسم الشخصية", "Όνομα χαρακτήρα");
    public string GuildLeave => Translate("Leave Guild", "ギルドを脱退", "退出行会", "مغادرة النقابة", "Αποχώρηση από συντεχνία");
    public string GuildConfirmLeave => Translate("Confirm Leave", "脱退を確定", "确认退出", "تأكيد المغادرة", "Επιβεβαίωση αποχώρησης");
    public string GuildNoticeLabel => Translate("Guild Notice", "ギルドのお知らせ", "行会公告", "إعلان النقابة", "Ανακοίνωση συντεχνίας");
    /// <summary>
    /// author is inserted into each of the five texts. Japanese and Chinese put it before the
    /// possessive, while English, Arabic and Greek put it after the word for notice.
    /// </summary>
    public string GuildNoticeBy(string author) => Translate($"Notice by {author}", $"{author}のお知らせ", $"{author}发布的公告", $"إعلان من {author}", $"Ανακοίνωση από {author}");
    public string GuildNoticeEmpty => Translate("There is no notice yet.", "お知らせはまだありません。", "暂无公告。", "لا يوجد إعلان بعد.", "Δεν υπάρχει ακόμη ανακοίνωση.");
    public string GuildEditNotice => Translate("Edit Notice", "お知らせを編集", "编辑公告", "تعديل الإعلان", "Επεξεργασία ανακοίνωσης");
    public string GuildSaveNotice => Translate("Save Notice", "お知らせを保存", "保存公告", "حفظ الإعلان", "Αποθήκευση ανακοίνωσης");
    public string GuildEditMember => Translate("Edit Member", "メンバー編集", "编辑成员", "تعديل العضو", "Επεξεργασία μέλους");
    public string GuildTitleLabel => Translate("Title", "肩書き", "头衔", "اللقب", "Τίτλος");
    public string GuildSave => Translate("Save", "保存", "保存", "حفظ", "Αποθήκευση");
    public string GuildKick => Translate("Kick", "除名", "踢出", "طرد", "Αποβολή");
    public string GuildConfirmKick => Translate("Confirm Kick", "除名を確定", "确认踢出", "تأكيد الطرد", "Επιβεβαίωση αποβολής");
    public string GuildTransferLeadership => Translate("Make Leader", "リーダーを譲る", "转让会长", "نقل القيادة", "Μεταβίβαση αρχηγίας");
    public string GuildConfirmTransfer => Translate("Confirm Transfer", "譲渡を確定", "确认转让", "تأكيد النقل", "Επιβεβαίωση μεταβίβασης");
    /// <summary>
    /// StorageTransferAvailable and StorageOrganizationOnly are the two storage hints. The first
    /// allows moving items in and out; the second allows only rearranging.
    /// </summary>
    public string StorageTransferAvailable => Translate("Drag items to move them in or out.", "ドラッグでアイテムを出し入れできます。", "拖动物品即可存取。", "اسحب العناصر لنقلها إلى الداخل أو الخارج.", "Σύρετε αντικείμενα για να τα βάλετε ή να τα βγάλετε.");
    public string StorageOrganizationOnly => Translate("Items can only be rearranged here.", "ここではアイテムの並べ替えのみできます。", "此处只能整理物品。", "يمكن هنا ترتيب العناصر فقط.", "Εδώ μπορείτε μόνο να τακτοποιήσετε αντικείμενα.");
    public string MenuGroup => Translate("Group", "グループ", "队伍", "المجموعة", "Ομάδα");
}
