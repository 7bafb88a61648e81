/*
 * Supplies the mount window's text: labels for ownership, riding and equip states, headings for
 * the grade and bonus table, formatted grade, price and owner strings, and one fixed message for
 * each refused action. Every Translate call gets five wordings in the order English, Japanese,
 * Chinese, Arabic, Greek. Nothing is stored, so calls can come in any order and each read rebuilds
 * its text.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string MountTitle => Translate("Mounts", "騎乗動物", "坐骑", "المطايا", "Υποζύγια");
    public string MountAvailable => Translate("My Mounts", "所持している騎乗動物", "我的坐骑", "مطاياي", "Τα υποζύγιά μου");
    public string MountNoDefinitions => Translate("No mounts are available.", "騎乗動物はありません。", "暂无可用坐骑。", "لا توجد مطايا متاحة.", "Δεν υπάρχουν διαθέσιμα υποζύγια.");
    public string MountNoOwned => Translate("You do not own a mount yet.", "まだ騎乗動物を持っていません。", "你还没有坐骑。", "لا تملك مطية بعد.", "Δεν έχετε ακόμη υποζύγιο.");
    /// <summary>
    /// The Brown Horse is named in the text itself, here and in MountPurchaseConfirmation. Offering
    /// another mount for sale needs new wordings in both places.
    /// </summary>
    public string MountBuyBrown => Translate("Buy Brown Horse", "茶色の馬を購入", "购买棕马", "شراء حصان بني", "Αγορά καφέ αλόγου");
    public string MountCollectionFull => Translate("Mount collection full", "これ以上所持できません", "坐骑已满", "مجموعة المطايا ممتلئة", "Η συλλογή υποζυγίων είναι πλήρης");
    public string MountOwned => Translate("In your stable", "厩舎で待機中", "在马厩中", "في الإسطبل", "Στον στάβλο");
    /// <summary>
    /// character is inserted as given. The Japanese and Chinese wordings put the name first, so its
    /// place in the sentence depends on the language.
    /// </summary>
    public string MountAssignedTo(string character) => Translate($"With {character}", $"{character}が使用中", $"{character}使用中", $"مع {character}", $"Με τον {character}");
    public string MountEquipped => Translate("Equipped", "装備中", "已装备", "مجهزة", "Εξοπλισμένο");
    public string MountRiding => Translate("Riding", "騎乗中", "骑乘中", "راكب", "Ιππεύετε");
    public string MountRide => Translate("Ride", "騎乗", "骑乘", "ركوب", "Ίππευση");
    public string MountDismount => Translate("Dismount", "降りる", "下马", "ترجل", "Αφίππευση");
    public string MountEquip => Translate("Equip", "装備", "装备", "تجهيز", "Εξοπλισμός");
    public string MountUnequip => Translate("Unequip", "外す", "卸下", "إزالة", "Αφαίρεση");
    public string MountEquippedBonuses => Translate("Bonuses while equipped", "装備時のボーナス", "装备时加成", "المكافآت عند التجهيز", "Μπόνους όταν είναι εξοπλισμένο");
    public string MountMaximumGrade => Translate("Highest grade reached", "最高ランクに達しています", "已达最高阶", "بلغت أعلى درجة", "Έφτασε στον υψηλότερο βαθμό");
    /// <summary>
    /// These headings label a comparison of current and next-grade values. MountNextColumn is a
    /// shorter form of MountNextHeading (the Greek one is abbreviated) for use as a column title.
    /// </summary>
    public string MountNextHeading => Translate("Next Grade", "次のランク", "下一阶", "الدرجة التالية", "Επόμενος βαθμός");
    public string MountBonusHeading => Translate("Bonus", "ボーナス", "加成", "المكافأة", "Μπόνους");
    public string MountNowHeading => Translate("Now", "現在", "当前", "الآن", "Τώρα");
    public string MountNextColumn => Translate("Next", "次", "下阶", "التالي", "Επόμ.");
    public string MountUpgrade => Translate("Upgrade", "ランクアップ", "升阶", "ترقية", "Αναβάθμιση");
    /// <summary>
    /// grade and count are printed as given, with no check that grade is within count. For example,
    /// grade 2 and count 5 give "Grade 2/5".
    /// </summary>
    public string MountGrade(int grade, int count) => Translate($"Grade {grade}/{count}", $"ランク {grade}/{count}", $"第 {grade}/{count} 阶", $"الدرجة {grade}/{count}", $"Βαθμός {grade}/{count}");
    /// <summary>
    /// Critical chance gets its own wording for mount bonuses. Every other stat falls back to
    /// StatName, so only that one name differs from the rest of the interface.
    /// </summary>
    public string MountBonusStatName(StatType stat) => stat == StatType.CriticalChance
        ? Translate("Critical chance", "会心率", "暴击率", "فرصة الضربة الحرجة", "Πιθανότητα κρίσιμου χτυπήματος")
        : StatName(stat);
    /// <summary>
    /// price is a long grouped with N0. For example, 25000 gives "Buy a Brown Horse for 25,000
    /// Gold?" under an English culture; the Japanese and Chinese wordings put the price first.
    /// </summary>
    public string MountPurchaseConfirmation(long price) => Translate($"Buy a Brown Horse for {price:N0} Gold?", $"{price:N0}ゴールドで茶色の馬を購入しますか？", $"要花费{price:N0}金币购买棕马吗？", $"هل تريد شراء حصان بني مقابل {price:N0} ذهب؟", $"Αγορά καφέ αλόγου για {price:N0} χρυσό;");
    /// <summary>
    /// The mount is the one selected in the window, so its id is not repeated in the text.
    /// </summary>
    public string MountUpgradeConfirmation(long mountId, string nextName, long price) => Translate($"Upgrade this mount to {nextName} for {price:N0} Gold?", $"{price:N0}ゴールドでこの騎乗動物を{nextName}にランクアップしますか？", $"要花费{price:N0}金币将此坐骑升阶为{nextName}吗？", $"هل تريد ترقية هذه المطية إلى {nextName} مقابل {price:N0} ذهب؟", $"Αναβάθμιση του υποζυγίου σε {nextName} για {price:N0} χρυσό;");
    /// <summary>
    /// Same wording as the marketplace InsufficientGold result, but a separate property, so
    /// changing one does not change the other.
    /// </summary>
    public string MountInsufficientGold => Translate("You do not have enough Gold.", "ゴールドが足りません。", "金币不足。", "ليس لديك ذهب كافٍ.", "Δεν έχετε αρκετό χρυσό.");
    /// <summary>
    /// These refusal messages are plain properties, and no result code is mapped to them in this
    /// file, so the caller picks the one that fits each outcome.
    /// </summary>
    public string MountStale => Translate("The mount changed. Please try again.", "騎乗動物の状態が変わりました。もう一度お試しください。", "坐骑状态已变化，请重试。", "تغيرت حالة المطية. حاول مجددًا.", "Το υποζύγιο άλλαξε. Δοκιμάστε ξανά.");
    public string MountUnavailable => Translate("That is not possible right now.", "現在は実行できません。", "当前无法执行。", "لا يمكن ذلك الآن.", "Δεν είναι δυνατό αυτή τη στιγμή.");
    public string MountNotOwned => Translate("You do not own that mount.", "その騎乗動物は所持していません。", "你没有该坐骑。", "لا تملك هذه المطية.", "Δεν σας ανήκει αυτό το υποζύγιο.");
    public string MountAlreadyInUse => Translate("That mount is in use by another character.", "その騎乗動物は別のキャラクターが使用中です。", "该坐骑正被其他角色使用。", "هذه المطية مستخدمة من شخصية أخرى.", "Το υποζύγιο χρησιμοποιείται από άλλον χαρακτήρα.");
    public string MountMustDismount => Translate("Dismount first.", "先に降りてください。", "请先下马。", "ترجل أولًا.", "Αφιππεύστε πρώτα.");
    public string MountInventoryNotEmpty => Translate("Empty the mount's inventory first.", "先に騎乗動物の持ち物を空にしてください。", "请先清空坐骑的物品栏。", "أفرغ حقيبة المطية أولًا.", "Αδειάστε πρώτα το σακίδιο του υποζυγίου.");
    public string MountNoEquipped => Translate("Equip a mount first.", "先に騎乗動物を装備してください。", "请先装备坐骑。", "جهّز مطية أولًا.", "Εξοπλίστε πρώτα ένα υποζύγιο.");
    public string MountMapRestricted => Translate("You cannot ride here.", "ここでは騎乗できません。", "此处无法骑乘。", "لا يمكنك الركوب هنا.", "Δεν μπορείτε να ιππεύσετε εδώ.");
    public string MountBusy => Translate("You are busy. Try again in a moment.", "取り込み中です。少し待ってからお試しください。", "当前忙碌，请稍后再试。", "أنت مشغول. حاول بعد قليل.", "Είστε απασχολημένοι. Δοκιμάστε σε λίγο.");
}
