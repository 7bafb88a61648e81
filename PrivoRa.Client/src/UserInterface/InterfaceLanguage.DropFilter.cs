/*
 * Supplies the loot filter and quick-sell window texts: filter management actions, name validation
 * messages, search, the type, rarity, rule and quick-sell choices, and display names for item
 * rarities. Most members are properties passing five texts to Translate in the order English,
 * Japanese, Simplified Chinese, Arabic, Greek. Two methods insert values into every text first,
 * and ItemRarityName picks one set of texts by rarity.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string DropFilterTitle => Translate("Loot Filter", "ドロップフィルター", "拾取过滤", "مرشح الغنائم", "Φίλτρο λαφύρων");
    public string DropFilterActiveFilter => Translate("Active loot filter", "使用中のドロップフィルター", "当前拾取过滤", "مرشح الغنائم النشط", "Ενεργό φίλτρο λαφύρων");
    /// <summary>
    /// The loot filter and the quick-sell filter each have their own active-filter label. The two
    /// texts differ only in which filter they name.
    /// </summary>
    public string QuickSellActiveFilter => Translate("Active quick-sell filter", "使用中のクイック売却フィルター", "当前快速出售过滤", "مرشح البيع السريع النشط", "Ενεργό φίλτρο γρήγορης πώλησης");
    public string DropFilterDefault => Translate("Default", "デフォルト", "默认", "الافتراضي", "Προεπιλογή");
    public string DropFilterNew => Translate("New", "新規", "新建", "جديد", "Νέο");
    public string DropFilterRename => Translate("Rename", "名前変更", "重命名", "إعادة تسمية", "Μετονομασία");
    public string DropFilterDuplicate => Translate("Duplicate", "複製", "复制", "نسخ", "Αντίγραφο");
    public string DropFilterDelete => Translate("Delete", "削除", "删除", "حذف", "Διαγραφή");
    public string DropFilterCreate => Translate("Create", "作成", "创建", "إنشاء", "Δημιουργία");
    public string DropFilterConfirmDelete => Translate("Confirm Delete", "削除を確定", "确认删除", "تأكيد الحذف", "Επιβεβαίωση διαγραφής");
    /// <summary>
    /// name goes inside each language's own quote marks: straight double quotes in English and
    /// Arabic, 「」 in Japanese, curly quotes in Chinese and guillemets in Greek. For the name
    /// Farming, the English text is Delete the filter "Farming"?
    /// </summary>
    public string DropFilterDeletePrompt(string name) => Translate($"Delete the filter \"{name}\"?", $"フィルター「{name}」を削除しますか？", $"要删除过滤“{name}”吗？", $"هل تريد حذف المرشح \"{name}\"؟", $"Διαγραφή του φίλτρου «{name}»;");
    public string DropFilterName => Translate("Filter name", "フィルター名", "过滤名称", "اسم المرشح", "Όνομα φίλτρου");
    public string DropFilterNamePlaceholder => Translate("Enter a name", "名前を入力", "输入名称", "أدخل اسمًا", "Εισαγάγετε όνομα");
    public string DropFilterNameRequired => Translate("Enter a name for the filter.", "フィルター名を入力してください。", "请输入过滤名称。", "أدخل اسمًا للمرشح.", "Εισαγάγετε όνομα για το φίλτρο.");
    public string DropFilterNameExists => Translate("A filter with that name already exists.", "同じ名前のフィルターがあります。", "已存在同名过滤。", "يوجد مرشح بهذا الاسم بالفعل.", "Υπάρχει ήδη φίλτρο με αυτό το όνομα.");
    public string DropFilterLimitReached => Translate("You cannot create any more filters.", "これ以上フィルターを作成できません。", "无法再创建更多过滤。", "لا يمكنك إنشاء مزيد من المرشحات.", "Δεν μπορείτε να δημιουργήσετε άλλα φίλτρα.");
    public string DropFilterFindItem => Translate("Find item", "アイテム検索", "查找物品", "البحث عن عنصر", "Εύρεση αντικειμένου");
    public string DropFilterSearchPlaceholder => Translate("Search by item name", "アイテム名で検索", "按物品名称搜索", "ابحث باسم العنصر", "Αναζήτηση με όνομα αντικειμένου");
    public string ItemProfileLabel => Translate("Edition", "エディション", "版本", "الإصدار", "Έκδοση");
    public string ItemTypeLabel => Translate("Type", "種類", "类型", "النوع", "Τύπος");
    public string DropFilterRarity => Translate("Rarity", "レア度", "稀有度", "الندرة", "Σπανιότητα");
    public string DropFilterRule => Translate("Pick-up rule", "拾得ルール", "拾取规则", "قاعدة الالتقاط", "Κανόνας συλλογής");
    public string QuickSell => Translate("Quick sell", "クイック売却", "快速出售", "البيع السريع", "Γρήγορη πώληση");
    public string DropFilterItems => Translate("Items", "アイテム", "物品", "العناصر", "Αντικείμενα");
    /// <summary>
    /// N0 writes each count with group separators and no decimals. The Japanese text puts total
    /// before visible. For visible 12 and total 1340 in an English-style culture, English gives "12
    /// of 1,340" and Japanese gives "1,340件中12件", so the argument order cannot be read off any
    /// single language.
    /// </summary>
    public string DropFilterItemCount(int visible, int total) => Translate($"{visible:N0} of {total:N0}", $"{total:N0}件中{visible:N0}件", $"{visible:N0} / {total:N0}", $"{visible:N0} من {total:N0}", $"{visible:N0} από {total:N0}");
    public string DropFilterAllTypes => Translate("All types", "すべての種類", "全部类型", "كل الأنواع", "Όλοι οι τύποι");
    public string DropFilterWeapons => Translate("Weapons", "武器", "武器", "الأسلحة", "Όπλα");
    public string DropFilterArmour => Translate("Armour and helmets", "防具・兜", "盔甲与头盔", "الدروع والخوذ", "Πανοπλίες και κράνη");
    public string DropFilterConsumables => Translate("Consumables", "消耗品", "消耗品", "المستهلكات", "Αναλώσιμα");
    public string DropFilterBooksAndScrolls => Translate("Books and scrolls", "書物・巻物", "书籍与卷轴", "الكتب واللفائف", "Βιβλία και πάπυροι");
    public string DropFilterMaterials => Translate("Materials", "素材", "材料", "المواد", "Υλικά");
    public string DropFilterOtherTypes => Translate("Other", "その他", "其他", "أخرى", "Άλλα");
    public string DropFilterAllRarities => Translate("All rarities", "すべてのレア度", "全部稀有度", "كل درجات الندرة", "Όλες οι σπανιότητες");
    public string DropFilterAllRules => Translate("All rules", "すべてのルール", "全部规则", "كل القواعد", "Όλοι οι κανόνες");
    /// <summary>
    /// The three pick-up rule labels (Pick up, Special only, Ignore) and the three quick-sell
    /// labels (Never, Normal only, Always) are separate members. DropFilterAllRules is the extra
    /// all-inclusive choice for rules, as DropFilterAllTypes and DropFilterAllRarities are for
    /// types and rarities.
    /// </summary>
    public string DropFilterAcceptAll => Translate("Pick up", "拾う", "拾取", "التقاط", "Συλλογή");
    public string DropFilterSpecialOnly => Translate("Special only", "特別品のみ", "仅限特殊", "الخاصة فقط", "Μόνο ειδικά");
    public string DropFilterReject => Translate("Ignore", "拾わない", "不拾取", "تجاهل", "Αγνόηση");
    public string QuickSellNever => Translate("Never", "売却しない", "从不", "أبدًا", "Ποτέ");
    public string QuickSellNormalOnly => Translate("Normal only", "通常品のみ", "仅限普通", "العادية فقط", "Μόνο κανονικά");
    public string QuickSellAlways => Translate("Always", "常に売却", "总是", "دائمًا", "Πάντα");

    /// <summary>
    /// Seven rarities map to fixed texts, from Common to Mythic. Any other ItemRarity value, such
    /// as a number cast to the enum, throws ArgumentOutOfRangeException naming rarity. A new rarity
    /// therefore needs an arm here before it can be displayed.
    /// </summary>
    public string ItemRarityName(ItemRarity rarity) => rarity switch
    {
        ItemRarity.Common => Translate("Common", "コモン", "普通", "شائع", "Κοινό"),
        ItemRarity.Uncommon => Translate("Uncommon", "アンコモン", "优良", "غير شائع", "Ασυνήθιστο"),
        ItemRarity.Rare => Translate("Rare", "レア", "稀有", "نادر", "Σπάνιο"),
        ItemRarity.Exceptional => Translate("Exceptional", "エクセプショナル", "卓越", "استثنائي", "Εξαιρετικό"),
        ItemRarity.Epic => Translate("Epic", "エピック", "史诗", "ملحمي", "Επικό"),
        ItemRarity.Legendary => Translate("Legendary", "レジェンダリー", "传说", "أسطوري", "Θρυλικό"),
        ItemRarity.Mythic => Translate("Mythic", "ミシック", "神话", "خرافي", "Μυθικό"),
        _ => throw new ArgumentOutOfRangeException(nameof(rarity)),
    };
}
