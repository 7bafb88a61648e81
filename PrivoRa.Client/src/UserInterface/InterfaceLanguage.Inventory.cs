/*
 * Supplies the inventory, storage, gem-hint and item-tooltip labels, in the same five-language
 * order as the rest of InterfaceLanguage. Each label is computed afresh by Translate on every
 * read.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// InventoryTitle and InventoryLocation have identical wording in every language but are
    /// separate members, so rewording one leaves the other as it is.
    /// </summary>
    public string InventoryTitle => Translate("Inventory", "持ち物", "背包", "الحقيبة", "Σακίδιο");
    public string InventoryLocation => Translate("Inventory", "持ち物", "背包", "الحقيبة", "Σακίδιο");
    public string StorageTitle => Translate("Storage", "倉庫", "仓库", "المخزن", "Αποθήκη");
    /// <summary>
    /// N0 adds group separators and no decimals using the thread's current culture, not the
    /// interface language. Under an English culture, 1234 reads "1,234 free slots". Japanese and
    /// Chinese put the count after the word.
    /// </summary>
    public string InventoryFreeSlots(int free) => Translate($"{free:N0} free slots", $"空き {free:N0}", $"空位 {free:N0}", $"{free:N0} خانات فارغة", $"{free:N0} ελεύθερες θέσεις");
    public string SortItems => Translate("Sort", "整頓", "整理", "ترتيب", "Ταξινόμηση");
    public string GemDurabilityHint => Translate("Use this gem on an item to restore its durability.", "この宝石をアイテムに使うと耐久度が回復します。", "对物品使用此宝石可恢复耐久度。", "استخدم هذه الجوهرة على عنصر لاستعادة متانته.", "Χρησιμοποιήστε αυτό το πετράδι σε αντικείμενο για να αποκαταστήσετε την αντοχή του.");
    public string GemShortcutBagOnly => Translate("Both the gem and the item must be in your inventory.", "宝石とアイテムはどちらも持ち物に入れてください。", "宝石和物品都必须在背包中。", "يجب أن تكون الجوهرة والعنصر في حقيبتك.", "Το πετράδι και το αντικείμενο πρέπει να είναι στο σακίδιο.");

    /// <summary>
    /// These are bare headings and field names with no trailing punctuation or value.
    /// </summary>
    public string ItemAttributesTitle => Translate("Attributes", "能力", "属性", "السمات", "Ιδιότητες");
    public string ItemRequirementsTitle => Translate("Requirements", "装備条件", "需求", "المتطلبات", "Απαιτήσεις");
    public string ItemRestrictionsTitle => Translate("Restrictions", "制限", "限制", "القيود", "Περιορισμοί");
    public string ItemRequiredLevelLabel => Translate("Required level", "必要レベル", "需要等级", "المستوى المطلوب", "Απαιτούμενο επίπεδο");
    public string ItemClassesLabel => Translate("Classes", "職業", "职业", "الفئات", "Κλάσεις");
    public string ItemValueLabel => Translate("Value", "価値", "价值", "القيمة", "Αξία");
    public string ItemQualityLabel => Translate("Quality", "品質", "品质", "الجودة", "Ποιότητα");
    public string ItemDurabilityLabel => Translate("Durability", "耐久度", "耐久度", "المتانة", "Αντοχή");
    public string ItemAffinityLabel => Translate("Affinity", "親和属性", "亲和元素", "التوافق", "Συγγένεια");
    public string ItemSetLabel => Translate("Set", "セット", "套装", "الطقم", "Σετ");
    public string ItemSetBonusLabel => Translate("Set bonus", "セットボーナス", "套装加成", "مكافأة الطقم", "Μπόνους σετ");
    public string ItemAmountLabel => Translate("Amount", "数量", "数量", "الكمية", "Ποσότητα");
}
