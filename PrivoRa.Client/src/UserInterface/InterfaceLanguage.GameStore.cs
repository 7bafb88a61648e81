/*
 * Supplies the game store window texts: tab names for browsing, purchase history and top-up,
 * search and payment labels, empty-list messages, purchase and refund states, and two notices
 * about Game Gold. Each property calls Translate with the English, Japanese, Simplified Chinese,
 * Arabic and Greek texts in that order.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string GameStoreTitle => Translate("Game Store", "ゲームストア", "游戏商城", "متجر اللعبة", "Κατάστημα παιχνιδιού");
    public string GameStoreBrowse => Translate("Browse", "商品一覧", "浏览", "تصفح", "Περιήγηση");
    public string GameStoreHistory => Translate("Purchases", "購入履歴", "购买记录", "المشتريات", "Αγορές");
    public string GameStoreTopUp => Translate("Top Up", "チャージ", "充值", "شحن الرصيد", "Ανανέωση υπολοίπου");
    public string GameStoreAll => Translate("All", "すべて", "全部", "الكل", "Όλα");
    public string GameStoreSearch => Translate("Search", "検索", "搜索", "بحث", "Αναζήτηση");
    public string GameStorePayWith => Translate("Pay with", "支払い", "支付方式", "الدفع بـ", "Πληρωμή με");
    public string GameStoreEmpty => Translate("No items match.", "該当する商品はありません。", "没有符合条件的商品。", "لا توجد عناصر مطابقة.", "Κανένα αντικείμενο δεν ταιριάζει.");
    public string GameStoreNoHistory => Translate("You have not bought anything yet.", "まだ購入履歴はありません。", "暂无购买记录。", "لم تشترِ أي شيء بعد.", "Δεν έχετε αγοράσει τίποτα ακόμη.");
    public string GameStoreConfirm => Translate("Confirm Purchase", "購入の確認", "确认购买", "تأكيد الشراء", "Επιβεβαίωση αγοράς");
    public string GameStoreRefund => Translate("Refund", "返金", "退款", "استرداد", "Επιστροφή χρημάτων");
    /// <summary>
    /// GameStoreUnused and GameStoreRefunded are state words. Their Greek texts are plural, while
    /// the other languages carry no number marking.
    /// </summary>
    public string GameStoreUnused => Translate("Unused", "未使用", "未使用", "غير مستخدم", "Αχρησιμοποίητα");
    public string GameStoreRefunded => Translate("Refunded", "返金済み", "已退款", "مسترد", "Επιστράφηκαν");
    public string GameStoreRetry => Translate("Retry", "再試行", "重试", "إعادة المحاولة", "Επανάληψη");
    public string GameStoreBound => Translate("Bound to your account", "アカウントに紐付け", "绑定账号", "مرتبط بحسابك", "Δεσμευμένο στον λογαριασμό σας");
    /// <summary>
    /// GameStoreTestNotice states that top-ups add Game Gold without taking any payment. It is text
    /// only and changes nothing about what a top-up does.
    /// </summary>
    public string GameStoreTestNotice => Translate("Test top-ups: Game Gold is added for testing and no payment is taken.", "テスト用チャージ：ゲームゴールドはテスト目的で追加され、支払いは発生しません。", "测试充值：游戏金币仅用于测试，不会产生任何付款。", "شحن تجريبي: يُضاف ذهب اللعبة للاختبار ولا يُؤخذ أي دفع.", "Δοκιμαστική ανανέωση: ο χρυσός προστίθεται για δοκιμή χωρίς καμία πληρωμή.");
    public string GameStoreEarnNotice => Translate("Game Gold can also be earned by playing.", "ゲームゴールドはプレイでも手に入ります。", "游戏金币也可以通过游戏获得。", "يمكن أيضًا كسب ذهب اللعبة باللعب.", "Ο χρυσός του παιχνιδιού κερδίζεται και παίζοντας.");
    /// <summary>
    /// ShopBuy lacks the GameStore prefix but is declared with the store texts.
    /// </summary>
    public string ShopBuy => Translate("Buy", "購入", "购买", "شراء", "Αγορά");
}
