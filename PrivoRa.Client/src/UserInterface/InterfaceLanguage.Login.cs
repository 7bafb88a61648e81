/*
 * Supplies the login screen's labels, the messages for sign-in and account statuses, and the text
 * of the account dialogs. LoginWindow builds a LoginWindowText from fourteen Translate calls on
 * every read. GetLoginStatus words some statuses itself and hands any other status to
 * LoginWindow.Get, which builds that whole object again for a single message. GetAccountDialogText
 * puts together a dialog's title, field labels and button from the public labels, the private
 * password labels and AutomaticSignInTitle. Provider names come from concatenating a
 * SignInProvider value, so they show the enum member's name, untranslated.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// Title heads the login screen. Login, below, is the shorter action word used for the button.
    /// </summary>
    public string Title => Translate("Account Login", "アカウントログイン", "账号登录", "تسجيل الدخول إلى الحساب", "Σύνδεση λογαριασμού");
    /// <summary>
    /// Account also labels the first, plain-text field of the change-password,
    /// password-reset-request and verification-request dialogs built by GetAccountDialogText.
    /// </summary>
    public string Account => Translate("Account", "アカウント", "账号", "الحساب", "Λογαριασμός");
    public string Password => Translate("Password", "パスワード", "密码", "كلمة المرور", "Κωδικός πρόσβασης");
    /// <summary>
    /// Login is the action for the account-and-password form. ProviderSignIn words the same action
    /// for an outside provider.
    /// </summary>
    public string Login => Translate("Log In", "ログイン", "登录", "تسجيل الدخول", "Σύνδεση");
    public string RememberDetails => Translate("Remember my details", "ログイン情報を保存", "记住登录信息", "تذكر بياناتي", "Απομνημόνευση στοιχείων");
    public string CreateAccount => Translate("Create Account", "アカウント作成", "创建账号", "إنشاء حساب", "Δημιουργία λογαριασμού");
    /// <summary>
    /// ChangePassword is both the title and the submit button of the change-password dialog, so
    /// rewording it changes both at once.
    /// </summary>
    public string ChangePassword => Translate("Change Password", "パスワード変更", "修改密码", "تغيير كلمة المرور", "Αλλαγή κωδικού");
    public string ForgotPassword => Translate("Forgot Password", "パスワードを忘れた場合", "忘记密码", "نسيت كلمة المرور", "Ξέχασα τον κωδικό");
    /// <summary>
    /// The provider's name is a brand and is inserted untranslated.
    /// </summary>
    public string ProviderSignIn(string provider) => Translate("Sign in with " + provider, provider + "でサインイン", "使用" + provider + "登录", "تسجيل الدخول عبر " + provider, "Σύνδεση με " + provider);
    /// <summary>
    /// PasswordSignIn names the account-and-password route, shown next to the provider choices that
    /// ProviderSignIn words.
    /// </summary>
    public string PasswordSignIn => Translate("Account and password", "アカウントとパスワード", "账号和密码", "الحساب وكلمة المرور", "Λογαριασμός και κωδικός");
    /// <summary>
    /// UseAnotherAccount is also the only button of the automatic sign-in dialog. That dialog has
    /// an empty label list and no fields.
    /// </summary>
    public string UseAnotherAccount => Translate("Use Another Account", "別のアカウントを使用", "使用其他账号", "استخدام حساب آخر", "Χρήση άλλου λογαριασμού");
    public string Rankings => Translate("Rankings", "ランキング", "排行榜", "التصنيفات", "Κατάταξη");
    public string PatchNotes => Translate("Patch Notes", "パッチノート", "更新说明", "ملاحظات التحديث", "Σημειώσεις ενημέρωσης");
    public string Settings => Translate("Settings", "設定", "设置", "الإعدادات", "Ρυθμίσεις");
    public string Exit => Translate("Exit", "終了", "退出", "خروج", "Έξοδος");

    /// <summary>
    /// A new instance on every read, worded in the current language.
    /// </summary>
    public LoginWindowText LoginWindow => new(
        Translate("Confirm password", "パスワード（確認）", "确认密码", "تأكيد كلمة المرور", "Επιβεβαίωση κωδικού"),
        Translate("Connecting to the server...", "サーバーに接続中...", "正在连接服务器...", "جارٍ الاتصال بالخادم...", "Σύνδεση με τον διακομιστή..."),
        Translate("Signing in...", "サインイン中...", "正在登录...", "جارٍ تسجيل الدخول...", "Γίνεται είσοδος..."),
        Translate("Account created. You can now log in.", "アカウントを作成しました。ログインできます。", "账号已创建，现在可以登录。", "تم إنشاء الحساب. يمكنك الآن تسجيل الدخول.", "Ο λογαριασμός δημιουργήθηκε. Μπορείτε τώρα να συνδεθείτε."),
        Translate("Account not found.", "アカウントが見つかりません。", "找不到该账号。", "الحساب غير موجود.", "Ο λογαριασμός δεν βρέθηκε."),
        Translate("Incorrect password.", "パスワードが正しくありません。", "密码错误。", "كلمة المرور غير صحيحة.", "Λανθασμένος κωδικός πρόσβασης."),
        Translate("That account already exists.", "そのアカウントは既に存在します。", "该账号已存在。", "هذا الحساب موجود بالفعل.", "Αυτός ο λογαριασμός υπάρχει ήδη."),
        Translate("The account name is not valid.", "アカウント名が無効です。", "账号无效。", "اسم الحساب غير صالح.", "Το όνομα λογαριασμού δεν είναι έγκυρο."),
        Translate("The password is not valid.", "パスワードが無効です。", "密码无效。", "كلمة المرور غير صالحة.", "Ο κωδικός πρόσβασης δεν είναι έγκυρος."),
        Translate("The passwords do not match.", "パスワードが一致しません。", "两次输入的密码不一致。", "كلمتا المرور غير متطابقتين.", "Οι κωδικοί πρόσβασης δεν ταιριάζουν."),
        Translate("Please wait...", "お待ちください...", "请稍候...", "يرجى الانتظار...", "Παρακαλώ περιμένετε..."),
        Translate("Could not connect to the server.", "サーバーに接続できませんでした。", "无法连接到服务器。", "تعذر الاتصال بالخادم.", "Δεν ήταν δυνατή η σύνδεση με τον διακομιστή."),
        Translate("A client update is required. Restart the game to update.", "クライアントの更新が必要です。ゲームを再起動して更新してください。", "需要更新客户端，请重新启动游戏进行更新。", "يلزم تحديث العميل. أعد تشغيل اللعبة للتحديث.", "Απαιτείται ενημέρωση. Επανεκκινήστε το παιχνίδι για ενημέρωση."),
        Translate("This account was signed in from another location.", "このアカウントは別の場所からログインされました。", "该账号已在其他地方登录。", "تم تسجيل الدخول إلى هذا الحساب من مكان آخر.", "Έγινε σύνδεση σε αυτόν τον λογαριασμό από άλλη τοποθεσία."));

    /// <summary>
    /// Covers every status: the ones LoginWindowText names come from it, the rest are worded here.
    /// </summary>
    public string GetLoginStatus(LoginStatus status) => status switch
    {
        LoginStatus.Ready => Translate("Connected.", "接続しました。", "已连接。", "تم الاتصال.", "Συνδέθηκε."),
        LoginStatus.ServerDisconnected => Translate("Disconnected from the server.", "サーバーから切断されました。", "与服务器的连接已断开。", "انقطع الاتصال بالخادم.", "Αποσυνδεθήκατε από τον διακομιστή."),
        LoginStatus.CharacterDisabled => Translate("This character has been disabled.", "このキャラクターは無効化されています。", "该角色已被禁用。", "تم تعطيل هذه الشخصية.", "Αυτός ο χαρακτήρας έχει απενεργοποιηθεί."),
        LoginStatus.AccountLocked => Translate("This account is locked.", "このアカウントはロックされています。", "该账号已被锁定。", "هذا الحساب مقفل.", "Ο λογαριασμός είναι κλειδωμένος."),
        LoginStatus.AccountNotVerified => Translate("This account has not been verified. Request a verification code.", "このアカウントは認証されていません。認証コードを請求してください。", "该账号尚未验证，请申请验证码。", "لم يتم التحقق من هذا الحساب. اطلب رمز التحقق.", "Ο λογαριασμός δεν έχει επαληθευτεί. Ζητήστε κωδικό επαλήθευσης."),
        LoginStatus.AccountVerified => Translate("The account is verified. You can now log in.", "アカウントは認証済みです。ログインできます。", "账号已验证，现在可以登录。", "تم التحقق من الحساب. يمكنك الآن تسجيل الدخول.", "Ο λογαριασμός έχει επαληθευτεί. Μπορείτε τώρα να συνδεθείτε."),
        LoginStatus.PasswordChanged => Translate("Password changed.", "パスワードを変更しました。", "密码已修改。", "تم تغيير كلمة المرور.", "Ο κωδικός πρόσβασης άλλαξε."),
        LoginStatus.PasswordResetSent => Translate("A password reset code has been sent to your email.", "パスワード再設定コードをメールで送信しました。", "密码重置码已发送到您的邮箱。", "تم إرسال رمز إعادة تعيين كلمة المرور إلى بريدك الإلكتروني.", "Στάλθηκε κωδικός επαναφοράς στο email σας."),
        LoginStatus.VerificationSent => Translate("A verification code has been sent to your email.", "認証コードをメールで送信しました。", "验证码已发送到您的邮箱。", "تم إرسال رمز التحقق إلى بريدك الإلكتروني.", "Στάλθηκε κωδικός επαλήθευσης στο email σας."),
        LoginStatus.InvalidToken => Translate("The code is invalid or has expired.", "コードが無効か、有効期限が切れています。", "验证码无效或已过期。", "الرمز غير صالح أو منتهي الصلاحية.", "Ο κωδικός δεν είναι έγκυρος ή έχει λήξει."),
        LoginStatus.RequestDelay => Translate("Please wait before requesting another email.", "次のメールを請求するまでしばらくお待ちください。", "请稍后再申请发送邮件。", "يرجى الانتظار قبل طلب رسالة أخرى.", "Περιμένετε λίγο πριν ζητήσετε νέο email."),
        LoginStatus.EmailUnavailable => Translate("Email cannot be sent right now.", "現在メールを送信できません。", "暂时无法发送邮件。", "لا يمكن إرسال البريد الإلكتروني حاليًا.", "Δεν είναι δυνατή η αποστολή email αυτήν τη στιγμή."),
        LoginStatus.SavedLoginExpired => Translate("Your saved sign-in has expired. Please sign in again.", "保存されたサインインの有効期限が切れました。もう一度サインインしてください。", "保存的登录已过期，请重新登录。", "انتهت صلاحية تسجيل الدخول المحفوظ. يرجى تسجيل الدخول مجددًا.", "Η αποθηκευμένη σύνδεση έληξε. Συνδεθείτε ξανά."),
        LoginStatus.ExternalFailed => Translate("Sign-in through the provider failed.", "外部サービスでのサインインに失敗しました。", "第三方登录失败。", "فشل تسجيل الدخول عبر المزود.", "Η σύνδεση μέσω του παρόχου απέτυχε."),
        LoginStatus.ExternalUnavailable => Translate("This sign-in provider is unavailable.", "このサインイン方法は現在利用できません。", "该登录方式暂不可用。", "مزود تسجيل الدخول هذا غير متاح.", "Αυτός ο πάροχος σύνδεσης δεν είναι διαθέσιμος."),
        LoginStatus.ProviderEmailRequired => Translate("The provider did not share an email address. Allow email access and try again.", "サービスからメールアドレスが提供されませんでした。メールへのアクセスを許可して再試行してください。", "第三方未提供邮箱地址，请允许访问邮箱后重试。", "لم يشارك المزود عنوان بريد إلكتروني. اسمح بالوصول إلى البريد وحاول مجددًا.", "Ο πάροχος δεν έδωσε διεύθυνση email. Επιτρέψτε την πρόσβαση στο email και δοκιμάστε ξανά."),
        LoginStatus.RegistrationDisabled => Translate("New account registration is disabled.", "新規アカウントの登録は停止されています。", "新账号注册已关闭。", "تسجيل الحسابات الجديدة معطل.", "Η εγγραφή νέων λογαριασμών είναι απενεργοποιημένη."),
        LoginStatus.Disabled => Translate("This service is currently disabled.", "このサービスは現在停止しています。", "该服务当前已停用。", "هذه الخدمة معطلة حاليًا.", "Η υπηρεσία είναι προσωρινά απενεργοποιημένη."),
        _ => LoginWindow.Get(status),
    };

    /// <summary>
    /// The number of labels is the number of fields the dialog shows. The first field is plain
    /// text and the others are masked, so password fields come after the account or code.
    /// </summary>
    public AccountDialogText GetAccountDialogText(AccountDialogKind kind) => kind switch
    {
        AccountDialogKind.ChangePassword => new(ChangePassword, [Account, CurrentPassword, NewPassword, ConfirmNewPassword], ChangePassword),
        AccountDialogKind.RequestPasswordReset => new(
            Translate("Reset Password", "パスワード再設定", "重置密码", "إعادة تعيين كلمة المرور", "Επαναφορά κωδικού"),
            [Account],
            Translate("Send Reset Code", "再設定コードを送信", "发送重置码", "إرسال رمز إعادة التعيين", "Αποστολή κωδικού επαναφοράς")),
        AccountDialogKind.ResetPassword => new(
            Translate("Reset Password", "パスワード再設定", "重置密码", "إعادة تعيين كلمة المرور", "Επαναφορά κωδικού"),
            [Translate("Reset code", "再設定コード", "重置码", "رمز إعادة التعيين", "Κωδικός επαναφοράς"), NewPassword, ConfirmNewPassword],
            Translate("Set New Password", "新しいパスワードを設定", "设置新密码", "تعيين كلمة مرور جديدة", "Ορισμός νέου κωδικού")),
        AccountDialogKind.RequestVerification => new(
            Translate("Verify Account", "アカウント認証", "验证账号", "التحقق من الحساب", "Επαλήθευση λογαριασμού"),
            [Account],
            Translate("Send Verification Code", "認証コードを送信", "发送验证码", "إرسال رمز التحقق", "Αποστολή κωδικού επαλήθευσης")),
        AccountDialogKind.VerifyAccount => new(
            Translate("Verify Account", "アカウント認証", "验证账号", "التحقق من الحساب", "Επαλήθευση λογαριασμού"),
            [Translate("Verification code", "認証コード", "验证码", "رمز التحقق", "Κωδικός επαλήθευσης")],
            Translate("Verify", "認証", "验证", "تحقق", "Επαλήθευση")),
        AccountDialogKind.BrowserSignIn => new(
            Translate("Browser Sign-In", "ブラウザでサインイン", "浏览器登录", "تسجيل الدخول عبر المتصفح", "Σύνδεση μέσω προγράμματος περιήγησης"),
            [],
            Cancel),
        AccountDialogKind.AutomaticSignIn => new(AutomaticSignInTitle(SignInProvider.Password), [], UseAnotherAccount),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Only GetAccountDialogText uses these three labels. NewPassword and ConfirmNewPassword appear
    /// in both the change and reset dialogs, each after a plain-text first field, so they land in
    /// masked fields.
    /// </summary>
    private string CurrentPassword => Translate("Current password", "現在のパスワード", "当前密码", "كلمة المرور الحالية", "Τρέχων κωδικός");
    private string NewPassword => Translate("New password", "新しいパスワード", "新密码", "كلمة المرور الجديدة", "Νέος κωδικός");
    private string ConfirmNewPassword => Translate("Confirm new password", "新しいパスワード（確認）", "确认新密码", "تأكيد كلمة المرور الجديدة", "Επιβεβαίωση νέου κωδικού");

    /// <summary>
    /// Titles the automatic sign-in dialog; an outside provider's name is shown untranslated.
    /// </summary>
    public string AutomaticSignInTitle(SignInProvider provider) => provider == SignInProvider.Password
        ? Translate("Signing In", "サインイン中", "正在登录", "جارٍ تسجيل الدخول", "Γίνεται σύνδεση")
        : Translate("Signing in with " + provider, provider + "でサインイン中", "正在使用" + provider + "登录", "جارٍ تسجيل الدخول عبر " + provider, "Σύνδεση με " + provider);

    /// <summary>
    /// The browser sign-in dialog explains where the sign-in continues; any detail follows on its
    /// own line. Other dialogs show only the detail, which is usually empty.
    /// </summary>
    public string ExternalLoginIntroduction(AccountDialogKind kind, string detail)
    {
        // Every kind other than browser sign-in gets detail back exactly as given, empty or not.
        // For the browser kind detail.Length is read, so detail must not be null there.
        if (kind != AccountDialogKind.BrowserSignIn) return detail;
        string introduction = Translate(
            "Finish signing in with your web browser. The game continues automatically once you are signed in.",
            "ウェブブラウザでサインインを完了してください。サインインが終わると、ゲームは自動的に続行します。",
            "请在网页浏览器中完成登录。登录完成后游戏将自动继续。",
            "أكمل تسجيل الدخول في متصفح الويب. ستتابع اللعبة تلقائيًا بعد تسجيل دخولك.",
            "Ολοκληρώστε τη σύνδεση στο πρόγραμμα περιήγησης. Το παιχνίδι θα συνεχίσει αυτόματα μόλις συνδεθείτε.");
        // An empty detail gives the introduction alone, with no trailing newline. A detail of
        // "Waiting for the browser" gives the introduction, a line break, then that text.
        return detail.Length == 0 ? introduction : introduction + "\n" + detail;
    }
}
