/*
 * Supplies the localized labels and messages for the merchant screens as members of the
 * InterfaceLanguage record: buying with quantity controls, Quick Buy and its saved per-item
 * targets, selling, buy-back and repair. Every member is expression-bodied and hands Translate the
 * same text in five languages in one fixed order: English, Japanese, Simplified Chinese, Arabic,
 * Greek. Nothing is cached, so each read builds the arguments and calls Translate again. The
 * members keep no state and need no call order.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// Translate matches the five arguments to languages by position only. Swapping two of them
    /// still compiles and runs, but shows one language's text under another. Every member in this
    /// file uses the same order and should keep it.
    /// </summary>
    public string ShopTitle => Translate("Shop", "ショップ", "商店", "المتجر", "Κατάστημα");
    public string ShopGold => Translate("Gold", "ゴールド", "金币", "ذهب", "χρυσός");
    public string ShopItems => Translate("Items", "アイテム", "物品", "العناصر", "Αντικείμενα");
    public string ShopPrice => Translate("Price", "価格", "价格", "السعر", "Τιμή");
    public string ShopTotal => Translate("Total", "合計", "总计", "الإجمالي", "Σύνολο");
    public string ShopQuantity => Translate("Quantity", "数量", "数量", "الكمية", "Ποσότητα");
    public string ShopMinimumButton => Translate("Min", "最小", "最少", "الأدنى", "Ελάχ.");
    public string ShopMaximumButton => Translate("Max", "最大", "最多", "الأقصى", "Μέγ.");
    public string ShopAuto => Translate("Auto", "自動", "自动", "تلقائي", "Αυτόμ.");
    public string ShopPurchase => Translate("Purchase", "購入", "购买", "شراء", "Αγορά");
    public string ShopConfirmPurchase => Translate("Confirm Purchase", "購入を確定", "确认购买", "تأكيد الشراء", "Επιβεβαίωση αγοράς");
    public string ShopAvailable => Translate("Available", "所持金", "可用", "المتاح", "Διαθέσιμα");
    public string ShopAfter => Translate("After purchase", "購入後", "购买后", "بعد الشراء", "Μετά την αγορά");
    public string ShopAvailability => Translate("Availability", "購入可能数", "可购数量", "التوفر", "Διαθεσιμότητα");
    /// <summary>
    /// This is a sentence fragment rather than a full label. The Japanese and Chinese forms open
    /// with a counter word, so the text reads correctly only when a count is placed directly before
    /// it.
    /// </summary>
    public string ShopCanBuyNow => Translate("can be bought now", "個を今すぐ購入可能", "件可立即购买", "يمكن شراؤها الآن", "αγοράζονται τώρα");
    public string ShopMaximumNow => Translate("Maximum now", "現在の最大数", "当前最多", "الحد الأقصى الآن", "Μέγιστο τώρα");
    public string ShopStack => Translate("Stack size", "スタック数", "堆叠上限", "حجم الكومة", "Μέγεθος στοίβας");
    /// <summary>
    /// Also a fragment meant to follow a number; the Japanese and Chinese forms again begin with a
    /// counter word and do not stand alone.
    /// </summary>
    public string ShopMaximumSuffix => Translate("maximum", "個まで", "个上限", "كحد أقصى", "το μέγιστο");
    public string ShopQuickBuy => Translate("Quick Buy", "クイック購入", "快速购买", "شراء سريع", "Γρήγορη αγορά");
    public string ShopQuickBuySettings => Translate("Quick Buy Settings", "クイック購入設定", "快速购买设置", "إعدادات الشراء السريع", "Ρυθμίσεις γρήγορης αγοράς");
    public string ShopQuickBuyConfirmation => Translate("Confirm Quick Buy", "クイック購入の確認", "确认快速购买", "تأكيد الشراء السريع", "Επιβεβαίωση γρήγορης αγοράς");
    public string ShopNothingToQuickBuy => Translate("Nothing to buy: every saved target is already met.", "購入するものはありません。保存した目標数はすべて満たされています。", "无需购买：所有已保存目标均已达到。", "لا شيء للشراء: كل الأهداف المحفوظة مكتملة.", "Τίποτα προς αγορά: όλοι οι στόχοι έχουν καλυφθεί.");
    public string ShopSettings => Translate("Settings", "設定", "设置", "الإعدادات", "Ρυθμίσεις");
    /// <summary>
    /// Back and Remove have no Shop prefix, so their names share one member list with every other
    /// partial file of this record. A second property named Back or Remove in any of those files
    /// would stop the record compiling.
    /// </summary>
    public string Back => Translate("Back", "戻る", "返回", "رجوع", "Πίσω");
    public string Remove => Translate("Remove", "外す", "移除", "إزالة", "Αφαίρεση");
    public string ShopCarried => Translate("Carried", "所持数", "携带", "المحمول", "Στο σακίδιο");
    public string ShopSavedTarget => Translate("Saved target", "保存した目標", "已存目标", "الهدف المحفوظ", "Αποθηκευμένος στόχος");
    public string ShopAutoBuyTarget => Translate("Quick Buy tops up to this amount", "クイック購入でこの数まで補充します", "快速购买会补足到此数量", "يكمل الشراء السريع حتى هذه الكمية", "Η γρήγορη αγορά συμπληρώνει ως αυτή την ποσότητα");
    public string ShopShortfall => Translate("Shortfall", "不足数", "缺少", "النقص", "Έλλειμμα");
    public string ShopTargetsOnPage => Translate("Targets on this page", "このページの目標", "本页目标", "الأهداف في هذه الصفحة", "Στόχοι σε αυτή τη σελίδα");
    public string ShopSetTarget => Translate("Set Target", "目標を設定", "设置目标", "تعيين الهدف", "Ορισμός στόχου");
    public string ShopClearTarget => Translate("Clear Target", "目標を解除", "清除目标", "مسح الهدف", "Εκκαθάριση στόχου");

    public string SellTitle => Translate("Sell Items", "アイテム売却", "出售物品", "بيع العناصر", "Πώληση αντικειμένων");
    public string SellMerchantTitle => Translate("Merchant", "商人", "商人", "التاجر", "Έμπορος");
    public string SellTray => Translate("To sell", "売却予定", "待出售", "للبيع", "Προς πώληση");
    public string QuickSelect => Translate("Quick Select", "クイック選択", "快速选择", "تحديد سريع", "Γρήγορη επιλογή");
    public string SellAction => Translate("Sell", "売却", "出售", "بيع", "Πώληση");
    /// <summary>
    /// SellClear and RepairClear carry identical text in all five languages but are separate
    /// members, so the sell and repair trays can be reworded independently.
    /// </summary>
    public string SellClear => Translate("Clear", "クリア", "清空", "مسح", "Εκκαθάριση");
    /// <summary>
    /// Each interpolated string is formatted before Translate runs, so all five are built on every
    /// call even though only one is shown. N0 writes the whole number with group separators and no
    /// decimals, using the current culture rather than the chosen interface language; 12500 gives
    /// 12,500 under an English culture. The price goes in as given, with no check for zero or
    /// negative values.
    /// </summary>
    public string SellUnitPrice(long price) => Translate($"{price:N0} Gold each", $"1個 {price:N0} ゴールド", $"单价 {price:N0} 金币", $"{price:N0} ذهب للواحدة", $"{price:N0} χρυσός το ένα");
    /// <summary>
    /// Formats gold the same way as SellUnitPrice. The Japanese and Chinese forms put a label
    /// before the amount, while English wraps it in a sentence.
    /// </summary>
    public string SellEstimateValue(long gold) => Translate($"You receive {gold:N0} Gold", $"売却額 {gold:N0} ゴールド", $"可获得 {gold:N0} 金币", $"ستحصل على {gold:N0} ذهب", $"Θα λάβετε {gold:N0} χρυσό");

    public string BuyBackTitle => Translate("Buy Back", "買い戻し", "回购", "إعادة الشراء", "Επαναγορά");
    public string BuyBackHistory => Translate("Recently sold", "最近売ったアイテム", "最近出售", "المباعة مؤخرًا", "Πρόσφατες πωλήσεις");
    public string BuyBackEmpty => Translate("You have not sold anything here recently.", "最近ここで売ったものはありません。", "最近没有在此出售物品。", "لم تبع شيئًا هنا مؤخرًا.", "Δεν έχετε πουλήσει τίποτα εδώ πρόσφατα.");
    public string BuyBackAction => Translate("Buy Back", "買い戻す", "回购", "إعادة الشراء", "Επαναγορά");

    public string RepairTitle => Translate("Repair", "修理", "修理", "الإصلاح", "Επισκευή");
    public string Repair => Translate("Repair", "修理", "修理", "إصلاح", "Επισκευή");
    public string RepairSource => Translate("Items from", "対象", "物品来源", "العناصر من", "Αντικείμενα από");
    public string RepairEquipment => Translate("Equipment", "装備", "装备", "العتاد", "Εξοπλισμός");
    public string RepairAddAll => Translate("Add All", "すべて追加", "全部添加", "إضافة الكل", "Προσθήκη όλων");
    public string RepairEmptySource => Translate("Nothing here needs repair.", "修理が必要なものはありません。", "没有需要修理的物品。", "لا شيء هنا يحتاج إلى إصلاح.", "Τίποτα εδώ δεν χρειάζεται επισκευή.");
    public string RepairTray => Translate("To repair", "修理予定", "待修理", "للإصلاح", "Προς επισκευή");
    public string RepairEmptyTray => Translate("Add damaged items to repair them.", "修理するアイテムを追加してください。", "添加需要修理的物品。", "أضف العناصر التالفة لإصلاحها.", "Προσθέστε φθαρμένα αντικείμενα για επισκευή.");
    public string RepairClear => Translate("Clear", "クリア", "清空", "مسح", "Εκκαθάριση");
    public string EquippedLocation => Translate("Equipped", "装備中", "已装备", "مجهز", "Εξοπλισμένο");
}
