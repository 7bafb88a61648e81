/*
 * Supplies the character window's text: the title, element table headings, names for equipment
 * slots, and the Hermit training labels, including the gain range for the next point and the reset
 * prompt. Every member passes Translate the same five-language set. HermitGainRange is the one
 * member that computes a value: it asks HermitRules for a range and formats it into each sentence.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// Also labels the game menu's character button.
    /// </summary>
    public string CharacterTitle => Translate("Character", "キャラクター", "角色", "الشخصية", "Χαρακτήρας");
    /// <summary>
    /// Column headings of the element table.
    /// </summary>
    public string ElementColumnTitle => Translate("Element", "属性", "元素", "العنصر", "Στοιχείο");
    public string ElementAttackColumnTitle => Translate("Attack", "攻撃", "攻击", "الهجوم", "Επίθεση");
    public string ElementAdvantageColumnTitle => Translate("Strong", "有利", "优势", "قوة", "Ισχυρό");
    public string ElementDisadvantageColumnTitle => Translate("Weak", "不利", "劣势", "ضعف", "Αδύναμο");

    /// <summary>
    /// Names every equipment slot; the left and right bracelet and ring slots share a name.
    /// </summary>
    public string EquipmentSlotName(EquipmentSlot slot) => slot switch
    {
        EquipmentSlot.None => Translate("None", "なし", "无", "لا شيء", "Κανένα"),
        EquipmentSlot.Weapon => Translate("Weapon", "武器", "武器", "السلاح", "Όπλο"),
        EquipmentSlot.Armour => Translate("Armour", "鎧", "盔甲", "الدرع", "Πανοπλία"),
        EquipmentSlot.Helmet => Translate("Helmet", "兜", "头盔", "الخوذة", "Κράνος"),
        EquipmentSlot.Light => Translate("Torch", "松明", "火把", "المشعل", "Πυρσός"),
        EquipmentSlot.Necklace => Translate("Necklace", "首飾り", "项链", "القلادة", "Περιδέραιο"),
        EquipmentSlot.BraceletLeft or EquipmentSlot.BraceletRight => Translate("Bracelet", "腕輪", "手镯", "السوار", "Βραχιόλι"),
        EquipmentSlot.RingLeft or EquipmentSlot.RingRight => Translate("Ring", "指輪", "戒指", "الخاتم", "Δαχτυλίδι"),
        EquipmentSlot.Poison => Translate("Poison", "毒", "毒药", "السم", "Δηλητήριο"),
        EquipmentSlot.Amulet => Translate("Amulet", "符", "护身符", "التعويذة", "Φυλαχτό"),
        EquipmentSlot.Belt => Translate("Belt", "ベルト", "腰带", "الحزام", "Ζώνη"),
        EquipmentSlot.Boots => Translate("Boots", "靴", "靴子", "الحذاء", "Μπότες"),
        EquipmentSlot.Stone => Translate("Stone", "石", "宝石", "الحجر", "Λίθος"),
        EquipmentSlot.Emblem => Translate("Emblem", "紋章", "徽章", "الشعار", "Έμβλημα"),
        EquipmentSlot.Tool => Translate("Tool", "道具", "工具", "الأداة", "Εργαλείο"),
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary>
    /// Hermit training labels. HermitReset, HermitResetPrompt and HermitCostNotice describe the
    /// same reset action, and the two potion names follow them.
    /// </summary>
    public string HermitAutoReroll => Translate("Automatic Hermit Reroll", "ハーミット自動再抽選", "修行自动重置", "إعادة سحب الناسك التلقائية", "Αυτόματη νέα κλήρωση Ερημίτη");
    public string HermitTrainingTitle => Translate("Hermit Training", "ハーミット修行", "修行训练", "تدريب الناسك", "Εκπαίδευση Ερημίτη");
    /// <summary>
    /// The gain follows HermitRules.Range for the next point after the points already spent.
    /// </summary>
    public string HermitGainRange(HermitAllocationType type, int spent)
    {
        // The range comes from HermitRules for the given spent count. If it returns (1, 3) for a
        // type named Health, the English line reads "Gain: +1–3 Health".
        var (minimum, maximum) = HermitRules.Range(type, spent);
        // Computed once and reused in all five sentences. English, Arabic and Greek put the name
        // after the range, while Japanese and Chinese put it before.
        string name = HermitAllocationName(type);
        return Translate($"Gain: +{minimum}–{maximum} {name}", $"上昇量：{name} +{minimum}～{maximum}", $"增加：{name} +{minimum}～{maximum}", $"الزيادة: +{minimum}–{maximum} {name}", $"Κέρδος: +{minimum}–{maximum} {name}");
    }
    public string HermitReset => Translate("Reset Hermit Points", "ハーミットポイントをリセット", "重置修行点数", "إعادة تعيين نقاط الناسك", "Επαναφορά πόντων Ερημίτη");
    public string HermitResetPrompt => Translate("Reset all Hermit points and remove every bonus they give?", "すべてのハーミットポイントをリセットし、そのボーナスを失いますか？", "要重置全部修行点数并移除其所有加成吗？", "هل تريد إعادة تعيين كل نقاط الناسك وإزالة كل مكافآتها؟", "Επαναφορά όλων των πόντων Ερημίτη και αφαίρεση όλων των μπόνους τους;");
    /// <summary>
    /// States both outcomes of a reset: the spent points come back, and one potion is consumed,
    /// either of the two named just below.
    /// </summary>
    public string HermitCostNotice => Translate("The spent points are returned. Resetting uses a Forgetfulness or Oblivion potion.", "使ったポイントは戻ります。リセットには忘却の薬か忘我の薬を使います。", "已用点数将返还。重置需消耗一瓶遗忘药水或忘却药水。", "تُعاد النقاط المستخدمة. تستهلك إعادة التعيين جرعة نسيان أو جرعة غفلة.", "Οι πόντοι επιστρέφονται. Η επαναφορά καταναλώνει φίλτρο Λήθης ή Λησμονιάς.");
    public string HermitForgetfulness => Translate("Forgetfulness Potion", "忘却の薬", "遗忘药水", "جرعة النسيان", "Φίλτρο Λήθης");
    public string HermitOblivion => Translate("Oblivion Potion", "忘我の薬", "忘却药水", "جرعة الغفلة", "Φίλτρο Λησμονιάς");
}
