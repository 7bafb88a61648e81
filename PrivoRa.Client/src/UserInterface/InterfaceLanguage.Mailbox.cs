/*
 * Supplies the mailbox window's labels, its summary line, the new-mail notice, and a message for
 * each mail operation result. All wordings pass through Translate in the shared five-language
 * order, and every read calls it anew. MailboxResult maps each listed MailOperationResult value to
 * a message and throws for any other value.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string MailboxTitle => Translate("Mailbox", "メールボックス", "邮箱", "صندوق البريد", "Γραμματοκιβώτιο");
    public string MailboxInbox => Translate("Inbox", "受信箱", "收件箱", "الوارد", "Εισερχόμενα");
    public string MailboxCompose => Translate("Compose", "作成", "写信", "إنشاء رسالة", "Σύνταξη");
    /// <summary>
    /// The three counts are formatted with N0 under the current culture. With an English culture,
    /// 12, 3 and 1 give "12 mail · 3 unread · 1 with items". Japanese joins the parts with ・ where
    /// the other languages use a spaced middle dot.
    /// </summary>
    public string MailboxSummary(int total, int unread, int withItems) => Translate($"{total:N0} mail · {unread:N0} unread · {withItems:N0} with items", $"メール{total:N0}通・未読{unread:N0}・添付あり{withItems:N0}", $"共{total:N0}封 · 未读{unread:N0} · 含附件{withItems:N0}", $"{total:N0} رسالة · {unread:N0} غير مقروءة · {withItems:N0} بمرفقات", $"{total:N0} μηνύματα · {unread:N0} μη αναγνωσμένα · {withItems:N0} με αντικείμενα");
    public string MailboxNoMail => Translate("Your mailbox is empty.", "メールはありません。", "邮箱是空的。", "صندوق بريدك فارغ.", "Το γραμματοκιβώτιο είναι άδειο.");
    public string MailboxSelectMail => Translate("Select a message to read it.", "メールを選ぶと内容が表示されます。", "选择邮件以阅读。", "اختر رسالة لقراءتها.", "Επιλέξτε μήνυμα για ανάγνωση.");
    public string MailboxSender => Translate("From", "差出人", "发件人", "من", "Από");
    public string MailboxAttachments => Translate("Attachments", "添付", "附件", "المرفقات", "Συνημμένα");
    public string MailboxCollect => Translate("Collect", "受け取る", "领取", "استلام", "Παραλαβή");
    public string MailboxCollectAll => Translate("Collect All", "すべて受け取る", "全部领取", "استلام الكل", "Παραλαβή όλων");
    public string MailboxCollectTo => Translate("Collect to", "受け取り先", "领取到", "الاستلام إلى", "Παραλαβή σε");
    /// <summary>
    /// MailboxInventory and MailboxStorage repeat the wording of InventoryTitle and StorageTitle
    /// but are separate members, so each can be reworded alone.
    /// </summary>
    public string MailboxInventory => Translate("Inventory", "持ち物", "背包", "الحقيبة", "Σακίδιο");
    public string MailboxStorage => Translate("Storage", "倉庫", "仓库", "المخزن", "Αποθήκη");
    public string MailboxDelete => Translate("Delete", "削除", "删除", "حذف", "Διαγραφή");
    /// <summary>
    /// The wording of MailboxDeleteAll names only mail without attachments, not every message.
    /// </summary>
    public string MailboxDeleteAll => Translate("Delete Empty Mail", "添付なしを削除", "删除无附件邮件", "حذف الرسائل بلا مرفقات", "Διαγραφή χωρίς συνημμένα");
    public string MailboxRecipient => Translate("To", "宛先", "收件人", "إلى", "Προς");
    public string MailboxSubject => Translate("Subject", "件名", "主题", "الموضوع", "Θέμα");
    public string MailboxBody => Translate("Message", "本文", "正文", "الرسالة", "Μήνυμα");
    public string MailboxAmount => Translate("Amount", "数量", "数量", "الكمية", "Ποσότητα");
    public string MailboxAttachmentHint => Translate("Open your inventory or storage and click an item to attach it.", "持ち物か倉庫を開き、アイテムをクリックすると添付されます。", "打开背包或仓库，点击物品即可添加为附件。", "افتح الحقيبة أو المخزن وانقر على عنصر لإرفاقه.", "Ανοίξτε το σακίδιο ή την αποθήκη και κάντε κλικ σε αντικείμενο για επισύναψη.");
    public string MailboxPostage => Translate("Postage", "送料", "邮费", "أجرة البريد", "Ταχυδρομικά");
    public string MailboxSend => Translate("Send", "送信", "发送", "إرسال", "Αποστολή");
    /// <summary>
    /// The English matches the login window's wait text, but the Japanese and Chinese wordings mean
    /// "processing", so the two labels are not interchangeable.
    /// </summary>
    public string MailboxWorking => Translate("Please wait...", "処理中...", "处理中...", "يرجى الانتظار...", "Παρακαλώ περιμένετε...");
    /// <summary>
    /// Sender and subject are inserted untranslated, in each language's own order.
    /// </summary>
    public string MailboxNewMail(string sender, string subject) => Translate($"New mail from {sender}: {subject}", $"{sender}から新しいメール：{subject}", $"来自{sender}的新邮件：{subject}", $"رسالة جديدة من {sender}: {subject}", $"Νέο μήνυμα από {sender}: {subject}");
    /// <summary>
    /// Each listed result, success included, gets its own message. An undefined value, such as a
    /// cast integer, reaches the discard arm and throws ArgumentOutOfRangeException, so a new
    /// MailOperationResult member needs an arm here.
    /// </summary>
    public string MailboxResult(MailOperationResult result) => result switch
    {
        MailOperationResult.Success => Translate("Done.", "完了しました。", "操作成功。", "تم.", "Ολοκληρώθηκε."),
        MailOperationResult.RetentionApplied => Translate("Old mail was removed to make room.", "古いメールが整理されました。", "旧邮件已被清理。", "أُزيلت رسائل قديمة لإفساح المجال.", "Παλιά μηνύματα αφαιρέθηκαν για να γίνει χώρος."),
        MailOperationResult.InvalidRequest => Translate("That request is not valid.", "無効なリクエストです。", "请求无效。", "هذا الطلب غير صالح.", "Το αίτημα δεν είναι έγκυρο."),
        MailOperationResult.MailNotFound => Translate("That mail no longer exists.", "そのメールはもうありません。", "该邮件已不存在。", "هذه الرسالة لم تعد موجودة.", "Το μήνυμα δεν υπάρχει πλέον."),
        MailOperationResult.RecipientNotFound => Translate("No character has that name.", "その名前のキャラクターはいません。", "没有该名称的角色。", "لا توجد شخصية بهذا الاسم.", "Δεν υπάρχει χαρακτήρας με αυτό το όνομα."),
        MailOperationResult.RecipientMailboxFull => Translate("The recipient's mailbox is full.", "相手のメールボックスがいっぱいです。", "对方邮箱已满。", "صندوق بريد المستلم ممتلئ.", "Το γραμματοκιβώτιο του παραλήπτη είναι γεμάτο."),
        MailOperationResult.InsufficientGold => Translate("You do not have enough Gold.", "ゴールドが足りません。", "金币不足。", "ليس لديك ذهب كافٍ.", "Δεν έχετε αρκετό χρυσό."),
        MailOperationResult.NoSpace => Translate("There is not enough space to collect that.", "受け取る空きがありません。", "空间不足，无法领取。", "لا توجد مساحة كافية للاستلام.", "Δεν υπάρχει αρκετός χώρος για παραλαβή."),
        MailOperationResult.Busy => Translate("The mailbox is busy. Please try again.", "メールボックスが混み合っています。もう一度お試しください。", "邮箱繁忙，请重试。", "صندوق البريد مشغول. حاول مجددًا.", "Το γραμματοκιβώτιο είναι απασχολημένο. Δοκιμάστε ξανά."),
        _ => throw new ArgumentOutOfRangeException(nameof(result)),
    };
}
