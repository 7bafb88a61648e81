/*
 * Holds the localized text for the support ticket screens: the ticket list, the new-ticket form
 * with its validation messages, and a log request where support asks for game logs and the player
 * sends, copies, downloads or declines them. Each member passes Translate five variants in the
 * fixed order English, Japanese, Simplified Chinese, Arabic, Greek. Some strings speak to the
 * player, while others report the player's answer to staff, such as the awaiting and declined
 * states. The same request is therefore described from both sides.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string MenuTickets => Translate("Support Tickets", "サポートチケット", "客服工单", "تذاكر الدعم", "Αιτήματα υποστήριξης");
    public string TicketsYourTickets => Translate("Your Tickets", "あなたのチケット", "我的工单", "تذاكرك", "Τα αιτήματά σας");
    public string TicketsAllTickets => Translate("All Tickets", "すべてのチケット", "全部工单", "كل التذاكر", "Όλα τα αιτήματα");
    public string TicketsNew => Translate("New Ticket", "新規チケット", "新建工单", "تذكرة جديدة", "Νέο αίτημα");
    public string TicketsNone => Translate("You have no tickets.", "チケットはありません。", "暂无工单。", "لا توجد تذاكر.", "Δεν υπάρχουν αιτήματα.");
    public string TicketsSelectPrompt => Translate("Select a ticket to read it, or create a new one.", "チケットを選んで内容を見るか、新しく作成してください。", "选择工单查看内容，或新建工单。", "اختر تذكرة لقراءتها أو أنشئ تذكرة جديدة.", "Επιλέξτε αίτημα για ανάγνωση ή δημιουργήστε νέο.");
    /// <summary>
    /// English, Japanese, Chinese and Greek all show the same two-letter tag. Only the Arabic
    /// variant spells the role out, which makes that label much wider than the others.
    /// </summary>
    public string TicketsGameMasterTag => Translate("GM", "GM", "GM", "مدير اللعبة", "GM");
    public string TicketsCategoryLabel => Translate("Category", "カテゴリー", "类别", "الفئة", "Κατηγορία");
    public string TicketsTitleLabel => Translate("Title", "件名", "标题", "العنوان", "Τίτλος");
    public string TicketsDescriptionLabel => Translate("Description", "内容", "描述", "الوصف", "Περιγραφή");
    public string TicketsSubmit => Translate("Submit", "送信", "提交", "إرسال", "Υποβολή");
    public string TicketsCancel => Translate("Cancel", "キャンセル", "取消", "إلغاء", "Ακύρωση");
    public string TicketsSubmitted => Translate("Your ticket was submitted.", "チケットを送信しました。", "工单已提交。", "تم إرسال تذكرتك.", "Το αίτημά σας υποβλήθηκε.");
    public string TicketsContentRequired => Translate("Enter a title and a description.", "件名と内容を入力してください。", "请输入标题和描述。", "أدخل عنوانًا ووصفًا.", "Εισαγάγετε τίτλο και περιγραφή.");
    public string TicketsLimitReached => Translate("You have too many open tickets.", "未解決のチケットが多すぎます。", "未关闭的工单过多。", "لديك عدد كبير جدًا من التذاكر المفتوحة.", "Έχετε πάρα πολλά ανοικτά αιτήματα.");
    public string TicketsUploadAllLogs => Translate("Send all logs", "すべてのログを送信", "发送全部日志", "إرسال كل السجلات", "Αποστολή όλων των αρχείων καταγραφής");
    /// <summary>
    /// There are two different consent texts. This one covers sending all log files along with a
    /// ticket. TicketsSupportLogsConsent covers recent logs that support has asked for.
    /// </summary>
    public string TicketsAllLogsConsent => Translate("Sends the game's log files to support with this ticket.", "このチケットとともにゲームのログファイルをサポートへ送ります。", "随工单将游戏日志文件发送给客服。", "يرسل ملفات سجل اللعبة إلى الدعم مع هذه التذكرة.", "Στέλνει τα αρχεία καταγραφής του παιχνιδιού στην υποστήριξη μαζί με το αίτημα.");
    /// <summary>
    /// TicketsSupportLogsNone, AwaitingPlayer, Uploaded and Declined each describe one state of a
    /// log request. Loading and Uploading are progress messages shown while logs are read or sent.
    /// </summary>
    public string TicketsSupportLogsNone => Translate("No logs have been requested.", "ログは要求されていません。", "未请求日志。", "لم تُطلب سجلات.", "Δεν έχουν ζητηθεί αρχεία καταγραφής.");
    public string TicketsSupportLogsConsent => Translate("Support has asked for your recent game logs. They help us find the problem and contain no password.", "サポートが最近のゲームログを求めています。問題の調査に役立ち、パスワードは含まれません。", "客服请求你最近的游戏日志，这有助于排查问题，且不包含密码。", "طلب الدعم سجلات لعبتك الأخيرة. تساعدنا في إيجاد المشكلة ولا تحتوي على كلمة المرور.", "Η υποστήριξη ζήτησε τα πρόσφατα αρχεία καταγραφής. Βοηθούν στον εντοπισμό του προβλήματος και δεν περιέχουν κωδικό.");
    public string TicketsSupportLogsAwaitingPlayer => Translate("Logs requested. Waiting for the player.", "ログを要求済み。プレイヤーの対応待ちです。", "已请求日志，等待玩家处理。", "طُلبت السجلات. بانتظار اللاعب.", "Ζητήθηκαν αρχεία. Αναμονή για τον παίκτη.");
    /// <summary>
    /// The g format gives the current culture's short date plus short time. No time-zone conversion
    /// happens here, so the value is shown exactly as passed. All five strings are formatted with
    /// the same culture before Translate is called, so the date layout follows that culture rather
    /// than the chosen interface language.
    /// </summary>
    public string TicketsSupportLogsUploaded(DateTime localTime) => Translate($"Logs uploaded {localTime:g}.", $"{localTime:g}にログをアップロードしました。", $"日志已于 {localTime:g} 上传。", $"رُفعت السجلات في {localTime:g}.", $"Τα αρχεία ανέβηκαν {localTime:g}.");
    public string TicketsSupportLogsDeclined => Translate("The player declined to share logs.", "プレイヤーはログの提供を断りました。", "玩家拒绝提供日志。", "رفض اللاعب مشاركة السجلات.", "Ο παίκτης αρνήθηκε να μοιραστεί αρχεία.");
    public string TicketsSupportLogsLoading => Translate("Loading logs...", "ログを読み込み中...", "正在加载日志...", "جارٍ تحميل السجلات...", "Φόρτωση αρχείων...");
    public string TicketsSupportLogsUploading => Translate("Uploading logs...", "ログをアップロード中...", "正在上传日志...", "جارٍ رفع السجلات...", "Αποστολή αρχείων...");
    public string TicketsSupportLogsCopied => Translate("Logs copied to the clipboard.", "ログをクリップボードにコピーしました。", "日志已复制到剪贴板。", "نُسخت السجلات إلى الحافظة.", "Τα αρχεία αντιγράφηκαν στο πρόχειρο.");
    /// <summary>
    /// Asks the player to retry because their answer to the log request was not stored.
    /// </summary>
    public string TicketsSupportLogsResponseFailed => Translate("Your answer could not be saved. Please try again.", "回答を保存できませんでした。もう一度お試しください。", "无法保存你的答复，请重试。", "تعذر حفظ ردك. حاول مجددًا.", "Δεν ήταν δυνατή η αποθήκευση της απάντησης. Δοκιμάστε ξανά.");
    public string TicketsRequestSupportLogs => Translate("Request Logs", "ログを要求", "请求日志", "طلب السجلات", "Αίτηση αρχείων");
    public string TicketsCopySupportLogs => Translate("Copy Logs", "ログをコピー", "复制日志", "نسخ السجلات", "Αντιγραφή αρχείων");
    public string TicketsDownloadAllLogs => Translate("Download All Logs", "全ログをダウンロード", "下载全部日志", "تنزيل كل السجلات", "Λήψη όλων των αρχείων");
    public string TicketsUploadSupportLogs => Translate("Send Recent Logs", "最近のログを送信", "发送近期日志", "إرسال السجلات الأخيرة", "Αποστολή πρόσφατων αρχείων");
    public string TicketsDeclineSupportLogs => Translate("Decline", "断る", "拒绝", "رفض", "Απόρριψη");
}
