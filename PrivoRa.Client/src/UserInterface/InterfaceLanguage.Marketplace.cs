/*
 * Supplies the marketplace's text: fixed labels and messages, summaries built from counts, prices
 * and times, and names for tabs, activity types, sort orders and operation results. Each Translate
 * call gets one wording per language in a fixed order: English, Japanese, Chinese, Arabic, Greek.
 * A new entry must keep that order so its wordings line up with the rest. Nothing here is stored,
 * so each read builds its text again and members can be called in any order. The switch-based
 * members throw ArgumentOutOfRangeException for any value that has no arm.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// The Marketplace shortcut name in GetKeyBindingName uses the same English wording but is a
    /// separate call, so editing this title leaves that name unchanged.
    /// </summary>
    public string MarketplaceTitle => Translate("Marketplace", "マーケット", "市场", "السوق", "Αγορά");

    /// <summary>
    /// Tabs in order: browse, sell, own listings, history. Any other index throws.
    /// </summary>
    public string MarketplaceTabName(int tab) => tab switch
    {
        0 => Translate("Browse", "検索", "浏览", "تصفح", "Περιήγηση"),
        1 => Translate("Sell", "出品", "出售", "بيع", "Πώληση"),
        2 => Translate("My Listings", "出品中", "我的上架", "قوائمي", "Οι αγγελίες μου"),
        3 => Translate("History", "履歴", "记录", "السجل", "Ιστορικό"),
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };

    /// <summary>
    /// Plain labels with no arguments; the text is rebuilt on every read and never cached here.
    /// </summary>
    public string MarketplaceItem => Translate("Item", "アイテム", "物品", "العنصر", "Αντικείμενο");
    public string MarketplaceSeller => Translate("Seller", "出品者", "卖家", "البائع", "Πωλητής");
    public string MarketplaceSearch => Translate("Search", "検索", "搜索", "بحث", "Αναζήτηση");
    public string MarketplaceClear => Translate("Clear", "クリア", "清除", "مسح", "Εκκαθάριση");
    public string MarketplaceAllProfiles => Translate("All editions", "すべてのエディション", "全部版本", "كل الإصدارات", "Όλες οι εκδόσεις");
    public string MarketplaceAllTypes => Translate("All types", "すべての種類", "全部类型", "كل الأنواع", "Όλοι οι τύποι");
    public string MarketplaceAllRarities => Translate("All rarities", "すべてのレア度", "全部稀有度", "كل درجات الندرة", "Όλες οι σπανιότητες");
    public string MarketplaceAnyUsability => Translate("Any class", "すべての職業", "任意职业", "أي فئة", "Οποιαδήποτε κλάση");
    public string MarketplaceUsableOnly => Translate("Usable by me", "使用可能のみ", "仅限可用", "ما يمكنني استخدامه", "Μόνο χρησιμοποιήσιμα");
    public string MarketplaceQuantity => Translate("Quantity", "数量", "数量", "الكمية", "Ποσότητα");
    public string MarketplaceUnitPrice => Translate("Unit price", "単価", "单价", "سعر الوحدة", "Τιμή μονάδας");
    public string MarketplaceTotal => Translate("Total", "合計", "总计", "الإجمالي", "Σύνολο");
    public string MarketplaceExpires => Translate("Expires", "期限", "到期", "ينتهي", "Λήξη");
    public string MarketplaceNumberSold => Translate("Number sold", "販売数", "已售数量", "عدد المبيعات", "Πωλήθηκαν");
    public string MarketplacePriceHistory => Translate("Price history", "価格履歴", "价格记录", "سجل الأسعار", "Ιστορικό τιμών");
    public string MarketplaceNoPriceHistory => Translate("No sales yet", "取引実績なし", "暂无成交", "لا مبيعات بعد", "Καμία πώληση ακόμη");
    public string MarketplaceAvailable => Translate("Available", "所持数", "可用数量", "المتاح", "Διαθέσιμα");
    /// <summary>
    /// These three are bare labels with no amount in the text, unlike MarketplaceSellSummary, which
    /// puts the fee into the string.
    /// </summary>
    public string MarketplaceListingFee => Translate("Listing fee", "出品手数料", "上架费", "رسوم العرض", "Τέλος καταχώρισης");
    public string MarketplaceSalesTax => Translate("Sales tax", "販売税", "交易税", "ضريبة البيع", "Φόρος πώλησης");
    public string MarketplaceExpectedProceeds => Translate("Expected proceeds", "予想売上", "预计收入", "العائد المتوقع", "Αναμενόμενα έσοδα");
    public string MarketplaceBuy => Translate("Buy", "購入", "购买", "شراء", "Αγορά");
    public string MarketplaceListItem => Translate("List Item", "出品する", "上架物品", "عرض العنصر", "Καταχώριση");
    public string MarketplaceCancelListing => Translate("Cancel Listing", "出品取消", "取消上架", "إلغاء العرض", "Ακύρωση αγγελίας");
    /// <summary>
    /// Paging button labels; the page numbers between them come from MarketplacePage.
    /// </summary>
    public string MarketplacePrevious => Translate("Previous", "前へ", "上一页", "السابق", "Προηγούμενο");
    public string MarketplaceNext => Translate("Next", "次へ", "下一页", "التالي", "Επόμενο");
    public string MarketplaceSelectedItem => Translate("Selected Item", "選択中のアイテム", "所选物品", "العنصر المحدد", "Επιλεγμένο αντικείμενο");
    public string MarketplaceSelectPrompt => Translate("Select an item to see its details.", "アイテムを選ぶと詳細が表示されます。", "选择物品以查看详情。", "اختر عنصرًا لعرض تفاصيله.", "Επιλέξτε αντικείμενο για λεπτομέρειες.");
    public string MarketplaceNoSellableItems => Translate("You have no items that can be listed.", "出品できるアイテムがありません。", "没有可上架的物品。", "ليس لديك عناصر يمكن عرضها.", "Δεν έχετε αντικείμενα προς καταχώριση.");
    public string MarketplaceActivity => Translate("Activity", "内容", "类型", "النشاط", "Δραστηριότητα");
    public string MarketplaceDate => Translate("Date", "日時", "日期", "التاريخ", "Ημερομηνία");
    /// <summary>
    /// Progress texts (Searching, Loading history, Please wait) are kept apart from the matching
    /// empty-result texts, so the caller can tell "still working" from "nothing found".
    /// </summary>
    public string MarketplaceSearching => Translate("Searching...", "検索中...", "正在搜索...", "جارٍ البحث...", "Αναζήτηση...");
    public string MarketplaceNoResults => Translate("No listings match your search.", "条件に合う出品はありません。", "没有符合条件的商品。", "لا توجد عروض مطابقة لبحثك.", "Καμία αγγελία δεν ταιριάζει στην αναζήτηση.");
    public string MarketplaceNoActiveListings => Translate("You have no active listings.", "出品中のアイテムはありません。", "你没有上架中的物品。", "ليس لديك عروض نشطة.", "Δεν έχετε ενεργές αγγελίες.");
    public string MarketplaceLoadingHistory => Translate("Loading history...", "履歴を読み込み中...", "正在加载记录...", "جارٍ تحميل السجل...", "Φόρτωση ιστορικού...");
    public string MarketplaceNoHistory => Translate("No marketplace activity yet.", "まだ取引履歴はありません。", "暂无市场记录。", "لا يوجد نشاط في السوق بعد.", "Καμία δραστηριότητα ακόμη.");
    public string MarketplaceWorking => Translate("Please wait...", "処理中...", "处理中...", "يرجى الانتظار...", "Παρακαλώ περιμένετε...");
    /// <summary>
    /// There are two different safe-zone messages: one for using the marketplace at all, and one
    /// only for listing items taken from the inventory.
    /// </summary>
    public string MarketplaceSafeZoneRequired => Translate("You must be in a safe zone to use the marketplace.", "マーケットは安全地帯でのみ利用できます。", "必须在安全区才能使用市场。", "يجب أن تكون في منطقة آمنة لاستخدام السوق.", "Πρέπει να βρίσκεστε σε ασφαλή ζώνη για να χρησιμοποιήσετε την αγορά.");
    public string MarketplaceInventorySafeZoneRequired => Translate("Items from your inventory can only be listed in a safe zone.", "持ち物のアイテムは安全地帯でのみ出品できます。", "背包中的物品只能在安全区上架。", "لا يمكن عرض عناصر الحقيبة إلا في منطقة آمنة.", "Αντικείμενα του σακιδίου καταχωρίζονται μόνο σε ασφαλή ζώνη.");
    /// <summary>
    /// Both texts say the item goes to the mailbox, not straight into the inventory, after a
    /// purchase or a cancelled listing.
    /// </summary>
    public string MarketplacePurchaseMailed => Translate("Purchase complete. The item was sent to your mailbox.", "購入しました。アイテムはメールボックスに届きます。", "购买成功，物品已发送到你的邮箱。", "تم الشراء. أُرسل العنصر إلى صندوق بريدك.", "Η αγορά ολοκληρώθηκε. Το αντικείμενο στάλθηκε στο γραμματοκιβώτιό σας.");
    public string MarketplaceReturnMailed => Translate("Listing cancelled. The item was returned to your mailbox.", "出品を取り消しました。アイテムはメールボックスに返却されます。", "已取消上架，物品已退回你的邮箱。", "أُلغي العرض. أُعيد العنصر إلى صندوق بريدك.", "Η αγγελία ακυρώθηκε. Το αντικείμενο επιστράφηκε στο γραμματοκιβώτιό σας.");

    /// <summary>
    /// The {localTime:g} placeholder uses the current culture's short date and short time pattern,
    /// not the language chosen through Translate. The words and the date layout can therefore
    /// follow different languages. No time-zone conversion happens here, so the caller must pass
    /// local time.
    /// </summary>
    public string MarketplaceEnds(DateTime localTime) => Translate($"Ends {localTime:g}", $"終了 {localTime:g}", $"结束于 {localTime:g}", $"ينتهي {localTime:g}", $"Λήγει {localTime:g}");
    /// <summary>
    /// page and pageCount are inserted as given, with no range check and no grouping. Page 2 of 5
    /// reads "2 of 5" in English and "第 2 / 5 页" in Chinese.
    /// </summary>
    public string MarketplacePage(int page, int pageCount) => Translate($"{page} of {pageCount}", $"{page} / {pageCount}", $"第 {page} / {pageCount} 页", $"{page} من {pageCount}", $"{page} από {pageCount}");
    /// <summary>
    /// Only total is grouped with N0. For example, total 12345 and page 3 give "12,345 listings ·
    /// page 3" under an English culture.
    /// </summary>
    public string MarketplaceBrowseSummary(int total, int page) => Translate($"{total:N0} listings · page {page}", $"出品 {total:N0} 件・{page} ページ目", $"共 {total:N0} 件商品 · 第 {page} 页", $"{total:N0} عرضًا · الصفحة {page}", $"{total:N0} αγγελίες · σελίδα {page}");
    /// <summary>
    /// fee is a long grouped with N0, while count and limit print as plain ints. For example, fee
    /// 1500, count 4 and limit 10 give "Listing fee 1,500 Gold · 4/10 listings".
    /// </summary>
    public string MarketplaceSellSummary(long fee, int count, int limit) => Translate($"Listing fee {fee:N0} Gold · {count}/{limit} listings", $"出品手数料 {fee:N0} ゴールド・出品 {count}/{limit}", $"上架费 {fee:N0} 金币 · 已上架 {count}/{limit}", $"رسوم العرض {fee:N0} ذهب · {count}/{limit} عروض", $"Τέλος καταχώρισης {fee:N0} χρυσός · {count}/{limit} αγγελίες");
    /// <summary>
    /// There is no check that count stays within limit, so 12 and 10 would print "12/10 active
    /// listings".
    /// </summary>
    public string MarketplaceListingsSummary(int count, int limit) => Translate($"{count}/{limit} active listings", $"出品中 {count}/{limit}", $"上架中 {count}/{limit}", $"{count}/{limit} عروض نشطة", $"{count}/{limit} ενεργές αγγελίες");
    /// <summary>
    /// Formatted like MarketplaceBrowseSummary: total is grouped and page is printed raw. For
    /// example, 2500 and 1 give "2,500 activities · page 1".
    /// </summary>
    public string MarketplaceHistorySummary(int total, int page) => Translate($"{total:N0} activities · page {page}", $"履歴 {total:N0} 件・{page} ページ目", $"共 {total:N0} 条记录 · 第 {page} 页", $"{total:N0} نشاطًا · الصفحة {page}", $"{total:N0} δραστηριότητες · σελίδα {page}");
    /// <summary>
    /// Both prices come from the caller; the average is only shown, not computed, here. For
    /// example, 900 and 1050 give "Last 900 · average 1,050 Gold".
    /// </summary>
    public string MarketplacePriceStats(long lastUnitPrice, long averageUnitPrice) => Translate($"Last {lastUnitPrice:N0} · average {averageUnitPrice:N0} Gold", $"直近 {lastUnitPrice:N0}・平均 {averageUnitPrice:N0} ゴールド", $"最近 {lastUnitPrice:N0} · 平均 {averageUnitPrice:N0} 金币", $"آخر سعر {lastUnitPrice:N0} · المتوسط {averageUnitPrice:N0} ذهب", $"Τελευταία {lastUnitPrice:N0} · μέσος όρος {averageUnitPrice:N0} χρυσός");

    /// <summary>
    /// Only Sale, Purchase and AdministrativeCancellation have an arm; any other value throws
    /// ArgumentOutOfRangeException. Any activity type the history can show must get an arm here.
    /// </summary>
    public string MarketplaceActivityName(MarketplaceActivityType type) => type switch
    {
        MarketplaceActivityType.Sale => Translate("Sold", "販売", "售出", "بيع", "Πώληση"),
        MarketplaceActivityType.Purchase => Translate("Bought", "購入", "购入", "شراء", "Αγορά"),
        MarketplaceActivityType.AdministrativeCancellation => Translate("Cancelled by staff", "運営により取消", "被管理员取消", "ألغاه فريق الإدارة", "Ακυρώθηκε από τη διαχείριση"),
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Each of the four sort orders maps to one label. Any other MarketplaceSortOrder value throws,
    /// so a sort option offered in the UI needs an arm first.
    /// </summary>
    public string MarketplaceSortName(MarketplaceSortOrder sort) => sort switch
    {
        MarketplaceSortOrder.Newest => Translate("Newest", "新着順", "最新", "الأحدث", "Νεότερα"),
        MarketplaceSortOrder.EndingSoon => Translate("Ending soon", "終了間近", "即将结束", "ينتهي قريبًا", "Λήγουν σύντομα"),
        MarketplaceSortOrder.PriceLowToHigh => Translate("Price: low to high", "価格の安い順", "价格从低到高", "السعر: من الأقل إلى الأعلى", "Τιμή: αύξουσα"),
        MarketplaceSortOrder.PriceHighToLow => Translate("Price: high to low", "価格の高い順", "价格从高到低", "السعر: من الأعلى إلى الأقل", "Τιμή: φθίνουσα"),
        _ => throw new ArgumentOutOfRangeException(nameof(sort)),
    };

    /// <summary>
    /// Success has its own text too, so every outcome can go through this one method. Unlisted
    /// result values throw ArgumentOutOfRangeException instead of falling back to a generic
    /// message.
    /// </summary>
    public string MarketplaceResult(MarketplaceOperationResult result) => result switch
    {
        MarketplaceOperationResult.Success => Translate("Done.", "完了しました。", "操作成功。", "تم.", "Ολοκληρώθηκε."),
        MarketplaceOperationResult.InvalidRequest => Translate("That request is not valid.", "無効なリクエストです。", "请求无效。", "هذا الطلب غير صالح.", "Το αίτημα δεν είναι έγκυρο."),
        MarketplaceOperationResult.ListingNotFound => Translate("That listing is no longer available.", "その出品はもうありません。", "该商品已不存在。", "هذا العرض لم يعد متاحًا.", "Η αγγελία δεν είναι πλέον διαθέσιμη."),
        MarketplaceOperationResult.ListingLimit => Translate("You have reached your listing limit.", "出品数の上限に達しています。", "已达到上架数量上限。", "بلغت الحد الأقصى للعروض.", "Φτάσατε το όριο αγγελιών."),
        MarketplaceOperationResult.InsufficientGold => Translate("You do not have enough Gold.", "ゴールドが足りません。", "金币不足。", "ليس لديك ذهب كافٍ.", "Δεν έχετε αρκετό χρυσό."),
        MarketplaceOperationResult.NoSpace => Translate("There is not enough space.", "空きが足りません。", "空间不足。", "لا توجد مساحة كافية.", "Δεν υπάρχει αρκετός χώρος."),
        MarketplaceOperationResult.Busy => Translate("The marketplace is busy. Please try again.", "マーケットが混み合っています。もう一度お試しください。", "市场繁忙，请重试。", "السوق مشغول. يرجى المحاولة مجددًا.", "Η αγορά είναι απασχολημένη. Δοκιμάστε ξανά."),
        _ => throw new ArgumentOutOfRangeException(nameof(result)),
    };
}
