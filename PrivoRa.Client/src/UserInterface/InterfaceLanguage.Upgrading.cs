/*
 * Supplies the localized text for the upgrading window and its tabs: weapon refining, accessory
 * refining that consumes two identical copies and optional ore, gem upgrades applied one gem at a
 * time, and weapon oil runs. Besides fixed labels, several methods format counts into a sentence,
 * choose between two wordings by a flag, or map the stop reason of a gem or oil run to a status
 * line. Each call hands Translate five variants in the fixed order English, Japanese, Simplified
 * Chinese, Arabic, Greek.
 */
using PrivoRa.Client.World;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string UpgradingTitle => Translate("Upgrading", "強化", "强化", "التطوير", "Αναβάθμιση");
    public string UpgradeWeapon => Translate("Weapon", "武器", "武器", "السلاح", "Όπλο");
    public string UpgradeItem => Translate("Refine Item", "アイテム精錬", "物品精炼", "تنقية عنصر", "Εξευγενισμός αντικειμένου");
    public string UpgradeGemming => Translate("Gems", "宝石", "宝石", "الجواهر", "Πετράδια");
    /// <summary>
    /// OilTab and OilHeading hold the same text in every language but are separate members, so the
    /// tab caption and the panel heading can be reworded independently.
    /// </summary>
    public string OilTab => Translate("Weapon Oil", "武器オイル", "武器油", "زيت السلاح", "Λάδι όπλου");
    public string UpgradeFragmentation => Translate("Fragments", "欠片", "碎片", "الشظايا", "Θραύσματα");
    public string UpgradeChooseWeapon => Translate("Choose Weapon", "武器を選択", "选择武器", "اختر سلاحًا", "Επιλογή όπλου");
    public string UpgradeWeaponHint => Translate("Choose a weapon from your inventory to refine.", "精錬する武器を持ち物から選んでください。", "从背包中选择要精炼的武器。", "اختر سلاحًا من الحقيبة لتنقيته.", "Επιλέξτε όπλο από το σακίδιο για εξευγενισμό.");
    public string UpgradeNoWeapons => Translate("You have no weapons that can be refined.", "精錬できる武器がありません。", "没有可精炼的武器。", "ليس لديك أسلحة يمكن تنقيتها.", "Δεν έχετε όπλα που μπορούν να εξευγενιστούν.");
    public string UpgradePlaceWeapon => Translate("Place a weapon here to refine it.", "精錬する武器をここに置いてください。", "将要精炼的武器放在这里。", "ضع سلاحًا هنا لتنقيته.", "Τοποθετήστε εδώ ένα όπλο για εξευγενισμό.");
    public string UpgradeBonus => Translate("Bonus", "ボーナス", "加成", "المكافأة", "Μπόνους");
    public string UpgradeBlackOre => Translate("Black Iron Ore", "黒鉄鉱石", "黑铁矿石", "خام الحديد الأسود", "Μετάλλευμα μαύρου σιδήρου");
    public string UpgradeSpellPower => Translate("Spell power", "魔力", "法术强度", "قوة التعاويذ", "Μαγική ισχύς");
    public string UpgradeRefineNow => Translate("Refine Now", "今すぐ精錬", "立即精炼", "التنقية الآن", "Εξευγενισμός τώρα");

    public string ItemRefineHeading => Translate("Refine an Accessory", "装飾品の精錬", "精炼饰品", "تنقية إكسسوار", "Εξευγενισμός κοσμήματος");
    /// <summary>
    /// The version label in this text stays in Latin letters in all five languages, including the
    /// Japanese, Chinese, Arabic and Greek forms. GemEquipment follows the same pattern.
    /// </summary>
    public string ItemRefineOnly => Translate("Mir 3 rings, bracelets and necklaces", "Mir 3の指輪・腕輪・首飾り", "Mir 3戒指、手镯、项链", "خواتم وأساور وقلائد Mir 3", "Δαχτυλίδια, βραχιόλια, περιδέραια Mir 3");
    public string ItemRefineHint => Translate("Combine an accessory with two identical copies to add a bonus.", "装飾品に同じものを2つ合わせて、ボーナスを追加します。", "将饰品与两件相同的副本合成，以增加加成。", "ادمج إكسسوارًا مع نسختين مطابقتين لإضافة مكافأة.", "Συνδυάστε ένα κόσμημα με δύο ίδια αντίγραφα για να προσθέσετε μπόνους.");
    public string ItemRefineChoose => Translate("Choose an accessory", "装飾品を選択", "选择饰品", "اختر إكسسوارًا", "Επιλέξτε κόσμημα");
    public string ItemRefineChooseCopy => Translate("Choose a matching copy", "同じ装飾品を選択", "选择相同的副本", "اختر نسخة مطابقة", "Επιλέξτε ίδιο αντίγραφο");
    public string ItemRefineChange => Translate("Change", "変更", "更换", "تغيير", "Αλλαγή");
    /// <summary>
    /// Lists four conditions in one line. The text only describes them and enforces nothing;
    /// whatever filters the accessories is separate from this wording.
    /// </summary>
    public string ItemRefineEligibility => Translate("Rare or better, unlocked, not stacked and refinable.", "レア以上・未ロック・非スタック・精錬可能なもの。", "需稀有以上、未锁定、不可堆叠且可精炼。", "نادر أو أفضل، غير مقفل، غير مكدس وقابل للتنقية.", "Σπάνιο ή καλύτερο, ξεκλείδωτο, μη στοιβαγμένο και εξευγενίσιμο.");
    public string ItemRefineNoMatches => Translate("No eligible accessories.", "対象の装飾品がありません。", "没有符合条件的饰品。", "لا توجد إكسسوارات مؤهلة.", "Δεν υπάρχουν κατάλληλα κοσμήματα.");
    public string ItemRefineKept => Translate("This item is kept and receives the bonus.", "このアイテムは残り、ボーナスが付きます。", "该物品保留并获得加成。", "يُحتفظ بهذا العنصر ويحصل على المكافأة.", "Αυτό το αντικείμενο διατηρείται και παίρνει το μπόνους.");
    public string ItemRefineCopies => Translate("Identical copies", "同じアイテム", "相同副本", "النسخ المطابقة", "Ίδια αντίγραφα");
    public string ItemRefineMatching => Translate("Copies must have the same stats and binding as the item.", "同じ能力値・同じ束縛状態のものが必要です。", "副本的属性和绑定状态须与该物品相同。", "يجب أن تطابق النسخ العنصر في الإحصاءات والارتباط.", "Τα αντίγραφα πρέπει να έχουν ίδια στατιστικά και δέσμευση.");
    public string ItemRefineOre => Translate("Refining ore", "精錬鉱石", "精炼矿石", "خام التنقية", "Μετάλλευμα εξευγενισμού");
    public string ItemRefineOptional => Translate("Use ore (optional)", "鉱石を使う（任意）", "使用矿石（可选）", "استخدام الخام (اختياري)", "Χρήση μεταλλεύματος (προαιρετικό)");
    public string ItemRefineBonus => Translate("Choose the bonus to add", "追加するボーナスを選択", "选择要增加的加成", "اختر المكافأة المراد إضافتها", "Επιλέξτε το μπόνους");
    public string ItemRefinePreview => Translate("Result if successful", "成功時の結果", "成功后的结果", "النتيجة عند النجاح", "Αποτέλεσμα σε επιτυχία");
    public string ItemRefineChance => Translate("Success chance", "成功率", "成功率", "فرصة النجاح", "Πιθανότητα επιτυχίας");
    public string ItemRefineRiskHeading => Translate("Refining can fail", "精錬は失敗することがあります", "精炼可能失败", "قد تفشل التنقية", "Ο εξευγενισμός μπορεί να αποτύχει");
    public string ItemRefineRisk => Translate("The copies and ore are used up whether or not refining succeeds.", "成否にかかわらず、同じアイテムと鉱石は消費されます。", "无论成功与否，副本和矿石都会被消耗。", "تُستهلك النسخ والخام سواء نجحت التنقية أم لا.", "Τα αντίγραφα και το μετάλλευμα καταναλώνονται είτε πετύχει είτε όχι.");
    /// <summary>
    /// Picks the wording from the flag: true gives the sentence that includes one ore, false gives
    /// the copies-only sentence. The counts of two copies and one ore are fixed in the text of all
    /// ten strings rather than passed in. Because the choice is made before Translate is called,
    /// only the chosen branch's five strings are built.
    /// </summary>
    public string ItemRefineSpend(bool ore) => ore
        ? Translate("Uses 2 copies and 1 ore", "同じアイテム2個と鉱石1個を使用", "消耗2件副本和1个矿石", "يستهلك نسختين وخامًا واحدًا", "Χρησιμοποιεί 2 αντίγραφα και 1 μετάλλευμα")
        : Translate("Uses 2 copies", "同じアイテム2個を使用", "消耗2件副本", "يستهلك نسختين", "Χρησιμοποιεί 2 αντίγραφα");
    public string ItemRefineFooter => Translate("You will be asked to confirm before anything is used.", "消費する前に確認があります。", "消耗前会请你确认。", "سيُطلب منك التأكيد قبل استهلاك أي شيء.", "Θα ζητηθεί επιβεβαίωση πριν καταναλωθεί οτιδήποτε.");
    public string ItemRefineReview => Translate("Review Refine", "精錬内容を確認", "确认精炼", "مراجعة التنقية", "Έλεγχος εξευγενισμού");
    /// <summary>
    /// ItemRefineChanged, GemChanged and OilChanged share one pattern. Each ends by pointing at
    /// what was being reviewed: the selection, the plan, or the weapon and oils.
    /// </summary>
    public string ItemRefineChanged => Translate("Your items changed. Review the selection again.", "アイテムが変わりました。選択を確認し直してください。", "物品已变化，请重新检查选择。", "تغيرت عناصرك. راجع الاختيار مجددًا.", "Τα αντικείμενά σας άλλαξαν. Ελέγξτε ξανά την επιλογή.");

    public string GemHeading => Translate("Gem Upgrades", "宝石強化", "宝石强化", "التطوير بالجواهر", "Αναβάθμιση με πετράδια");
    public string GemHeadingHint => Translate("Apply gems one at a time until the target or your limit is reached.", "目標か上限に達するまで、宝石を1個ずつ使います。", "逐个使用宝石，直到达到目标或上限。", "تُستخدم الجواهر واحدة تلو الأخرى حتى بلوغ الهدف أو الحد.", "Εφαρμόζει πετράδια ένα-ένα μέχρι τον στόχο ή το όριο.");
    public string GemEquipment => Translate("Mir 2 equipment", "Mir 2の装備", "Mir 2装备", "عتاد Mir 2", "Εξοπλισμός Mir 2");
    public string GemChoose => Translate("Choose Item", "アイテムを選択", "选择物品", "اختر عنصرًا", "Επιλογή αντικειμένου");
    public string GemChooseHint => Translate("Choose an item from your inventory or equipment to upgrade with gems.", "宝石で強化するアイテムを持ち物か装備から選んでください。", "从背包或装备中选择要用宝石强化的物品。", "اختر عنصرًا من الحقيبة أو العتاد لتطويره بالجواهر.", "Επιλέξτε αντικείμενο από το σακίδιο ή τον εξοπλισμό για αναβάθμιση με πετράδια.");
    public string GemNoItems => Translate("You have no items that gems can upgrade.", "宝石で強化できるアイテムがありません。", "没有可用宝石强化的物品。", "ليس لديك عناصر يمكن تطويرها بالجواهر.", "Δεν έχετε αντικείμενα που αναβαθμίζονται με πετράδια.");
    /// <summary>
    /// The maximum of 10 is fixed in every string rather than passed in, matching GemComplete's
    /// text. The upgrades value is inserted as given with no clamping, so 3 shows "Gem upgrades:
    /// 3/10" in English and 12 would show "12/10".
    /// </summary>
    public string GemCount(int upgrades) => Translate($"Gem upgrades: {upgrades}/10", $"宝石強化：{upgrades}/10", $"宝石强化：{upgrades}/10", $"تطويرات الجواهر: {upgrades}/10", $"Αναβαθμίσεις πετραδιών: {upgrades}/10");
    /// <summary>
    /// The slot number is printed exactly as passed, so whether slots count from 0 or 1 is decided
    /// by the caller. The type string is inserted verbatim and is not translated here.
    /// </summary>
    public string GemItemLocation(string type, int slot) => Translate($"{type} · slot {slot}", $"{type}・{slot}番", $"{type} · 第{slot}格", $"{type} · الخانة {slot}", $"{type} · θέση {slot}");
    public string GemMaterial => Translate("Gem to use", "使う宝石", "使用的宝石", "الجوهرة المستخدمة", "Πετράδι προς χρήση");
    public string GemLimit => Translate("Maximum gems", "使用上限", "使用上限", "أقصى عدد جواهر", "Μέγιστα πετράδια");
    public string GemNone => Translate("You have no suitable gems.", "使える宝石がありません。", "没有可用的宝石。", "ليس لديك جواهر مناسبة.", "Δεν έχετε κατάλληλα πετράδια.");
    public string GemStandard => Translate("Standard", "通常", "普通", "عادية", "Κανονικό");
    public string GemProtected => Translate("Protected", "保護付き", "带保护", "محمية", "Προστατευμένο");
    public string GemCurrent => Translate("Current upgrades", "現在の強化数", "当前强化数", "التطويرات الحالية", "Τρέχουσες αναβαθμίσεις");
    public string GemTarget => Translate("Target", "目標", "目标", "الهدف", "Στόχος");
    /// <summary>
    /// The remaining count is shown as passed. The wording suits a positive count, and zero or
    /// negative values are not turned into a different sentence.
    /// </summary>
    public string GemTargetHint(int remaining) => Translate($"{remaining} more to reach the target", $"目標まであと{remaining}", $"距目标还差{remaining}", $"{remaining} متبقية لبلوغ الهدف", $"Απομένουν {remaining} για τον στόχο");
    public string GemStopsAtTarget => Translate("Stops as soon as the target is reached.", "目標に達した時点で止まります。", "达到目标后立即停止。", "يتوقف فور بلوغ الهدف.", "Σταματά μόλις επιτευχθεί ο στόχος.");
    /// <summary>
    /// GemStopsAtTarget and GemStopsAtLimit are two wordings of the stopping rule; this one adds
    /// the limit and a critical failure as extra stop points.
    /// </summary>
    public string GemStopsAtLimit => Translate("Stops at the target, the limit or a critical failure.", "目標・上限・大失敗のいずれかで止まります。", "达到目标、上限或严重失败时停止。", "يتوقف عند الهدف أو الحد أو فشل حرج.", "Σταματά στον στόχο, στο όριο ή σε κρίσιμη αποτυχία.");
    public string GemCriticalStops => Translate("A critical failure stops the run", "大失敗すると中断します", "严重失败将中止强化", "الفشل الحرج يوقف العملية", "Μια κρίσιμη αποτυχία σταματά τη διαδικασία");
    public string GemOrbProtection => Translate("Protected gems guard against loss", "保護付き宝石で損失を防ぎます", "带保护的宝石可防止损失", "الجواهر المحمية تقي من الخسارة", "Τα προστατευμένα πετράδια αποτρέπουν απώλειες");
    public string GemRisk => Translate("A failed gem can lower the item's upgrades. Used gems are not returned.", "失敗すると強化数が下がることがあります。使った宝石は戻りません。", "失败可能降低物品强化数，已用宝石不会返还。", "قد يخفض الفشل تطويرات العنصر. لا تُعاد الجواهر المستخدمة.", "Μια αποτυχία μπορεί να μειώσει τις αναβαθμίσεις. Τα πετράδια δεν επιστρέφονται.");
    public string GemSafeRisk => Translate("Protected gems never lower the item's upgrades, but used gems are not returned.", "保護付き宝石では強化数は下がりませんが、使った宝石は戻りません。", "带保护的宝石不会降低强化数，但已用宝石不会返还。", "لا تخفض الجواهر المحمية التطويرات، لكن لا تُعاد الجواهر المستخدمة.", "Τα προστατευμένα πετράδια δεν μειώνουν τις αναβαθμίσεις, αλλά δεν επιστρέφονται.");
    /// <summary>
    /// Chooses by protectedGems: true names protected gems, false names plain gems. The limit is
    /// inserted unchecked, and only the chosen branch's five strings are formatted.
    /// </summary>
    public string GemSpendLimit(int limit, bool protectedGems) => protectedGems
        ? Translate($"Uses up to {limit} protected gems", $"保護付き宝石を最大{limit}個使用", $"最多使用{limit}颗带保护宝石", $"يستخدم حتى {limit} جواهر محمية", $"Χρησιμοποιεί έως {limit} προστατευμένα πετράδια")
        : Translate($"Uses up to {limit} gems", $"宝石を最大{limit}個使用", $"最多使用{limit}颗宝石", $"يستخدم حتى {limit} جواهر", $"Χρησιμοποιεί έως {limit} πετράδια");
    /// <summary>
    /// Placeholders are named, so each language can order them freely; the Japanese form puts
    /// maximum before used. With used 4 and maximum 10, the English text reads "Used 4 of 10".
    /// </summary>
    public string GemSpent(int used, int maximum) => Translate($"Used {used} of {maximum}", $"{maximum}個中{used}個使用", $"已用 {used} / {maximum}", $"استُخدم {used} من {maximum}", $"Χρησιμοποιήθηκαν {used} από {maximum}");
    public string GemUnused => Translate("Unused gems stay in your inventory.", "使わなかった宝石は持ち物に残ります。", "未使用的宝石会留在背包中。", "تبقى الجواهر غير المستخدمة في حقيبتك.", "Τα αχρησιμοποίητα πετράδια μένουν στο σακίδιο.");
    public string GemChanged => Translate("Your items changed. Review the plan again.", "アイテムが変わりました。計画を確認し直してください。", "物品已变化，请重新检查计划。", "تغيرت عناصرك. راجع الخطة مجددًا.", "Τα αντικείμενά σας άλλαξαν. Ελέγξτε ξανά το σχέδιο.");
    public string GemBlocked => Translate("This item can no longer be upgraded with gems.", "このアイテムはもう宝石で強化できません。", "该物品已无法再用宝石强化。", "لم يعد بالإمكان تطوير هذا العنصر بالجواهر.", "Αυτό το αντικείμενο δεν αναβαθμίζεται πλέον με πετράδια.");
    public string GemComplete => Translate("This item has all 10 gem upgrades.", "このアイテムは宝石強化10回を達成しています。", "该物品已完成全部10次宝石强化。", "لهذا العنصر كل تطويرات الجواهر العشرة.", "Αυτό το αντικείμενο έχει και τις 10 αναβαθμίσεις.");
    /// <summary>
    /// All five strings are formatted on each call, each placing item, gem, current, target and
    /// maximum in its own order. The item and gem strings are inserted as the caller passes them,
    /// without translation. The numbers have no format: 2, 5 and 8 give "from 2 to 5, using at most
    /// 8 gems" in English.
    /// </summary>
    public string GemConfirmation(string item, string gem, int current, int target, int maximum) => Translate(
        $"Upgrade {item} with {gem} from {current} to {target}, using at most {maximum} gems?",
        $"{gem}で{item}を{current}から{target}まで強化しますか？（最大{maximum}個使用）",
        $"要用{gem}将{item}从{current}强化到{target}吗？（最多使用{maximum}颗）",
        $"هل تريد تطوير {item} باستخدام {gem} من {current} إلى {target}، بحد أقصى {maximum} جواهر؟",
        $"Αναβάθμιση του {item} με {gem} από {current} σε {target}, με έως {maximum} πετράδια;");
    /// <summary>
    /// Maps the reason a gem run stopped to one status line. None stands for a run still in
    /// progress and produces "Applying gems...", while every other listed member is a final
    /// outcome. Cancelled shares its text with the Cancelled arm of OilStatus. Any value with no
    /// arm throws ArgumentOutOfRangeException instead of showing a blank line; that includes an
    /// integer cast to the enum that names no member, and any member not listed here.
    /// </summary>
    public string GemRunStatus(GemmingStopReason reason) => reason switch
    {
        GemmingStopReason.None => Translate("Applying gems...", "宝石を使用中...", "正在使用宝石...", "جارٍ استخدام الجواهر...", "Εφαρμογή πετραδιών..."),
        GemmingStopReason.TargetReached => Translate("Target reached.", "目標に達しました。", "已达到目标。", "تم بلوغ الهدف.", "Ο στόχος επιτεύχθηκε."),
        GemmingStopReason.LimitReached => Translate("Gem limit reached.", "使用上限に達しました。", "已达到宝石使用上限。", "تم بلوغ حد الجواهر.", "Συμπληρώθηκε το όριο πετραδιών."),
        GemmingStopReason.NoGems => Translate("No gems left.", "宝石がなくなりました。", "宝石已用完。", "لم تبقَ جواهر.", "Δεν έμειναν πετράδια."),
        GemmingStopReason.ItemUnavailable => Translate("The item is no longer available.", "アイテムが見つからなくなりました。", "物品已不可用。", "لم يعد العنصر متاحًا.", "Το αντικείμενο δεν είναι πλέον διαθέσιμο."),
        GemmingStopReason.CriticalFailure => Translate("Critical failure: the run was stopped.", "大失敗のため中断しました。", "严重失败，已中止。", "فشل حرج: أُوقفت العملية.", "Κρίσιμη αποτυχία: η διαδικασία σταμάτησε."),
        GemmingStopReason.Rejected => Translate("The server rejected the gem.", "サーバーが宝石の使用を拒否しました。", "服务器拒绝了宝石的使用。", "رفض الخادم استخدام الجوهرة.", "Ο διακομιστής απέρριψε το πετράδι."),
        GemmingStopReason.Cancelled => Translate("Stopped.", "中止しました。", "已停止。", "تم الإيقاف.", "Διακόπηκε."),
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };

    public string OilHeading => Translate("Weapon Oil", "武器オイル", "武器油", "زيت السلاح", "Λάδι όπλου");
    public string OilHeadingHint => Translate("Apply oils to your equipped weapon until the target value or your limit is reached.", "目標値か上限に達するまで、装備中の武器にオイルを使います。", "对已装备的武器使用武器油，直到达到目标值或上限。", "يُطبَّق الزيت على سلاحك المجهز حتى بلوغ القيمة المستهدفة أو الحد.", "Εφαρμόζει λάδια στο εξοπλισμένο όπλο μέχρι την τιμή-στόχο ή το όριο.");
    public string OilEquipped => Translate("Equipped weapon", "装備中の武器", "已装备武器", "السلاح المجهز", "Εξοπλισμένο όπλο");
    /// <summary>
    /// Refers to the equipped weapon only, unlike the gem tab, which accepts items from both
    /// inventory and equipment.
    /// </summary>
    public string OilNoWeapon => Translate("Equip a weapon to use oils on it.", "オイルを使うには武器を装備してください。", "请先装备武器再使用武器油。", "جهّز سلاحًا لاستخدام الزيت عليه.", "Εξοπλίστε ένα όπλο για να χρησιμοποιήσετε λάδια.");
    public string OilMaterial => Translate("Oil to use", "使うオイル", "使用的武器油", "الزيت المستخدم", "Λάδι προς χρήση");
    public string OilLimit => Translate("Maximum oils", "使用上限", "使用上限", "أقصى عدد زيوت", "Μέγιστα λάδια");
    public string OilNone => Translate("You have no weapon oils.", "武器オイルがありません。", "没有武器油。", "ليس لديك زيوت أسلحة.", "Δεν έχετε λάδια όπλου.");
    public string OilCurrent => Translate("Current value", "現在値", "当前值", "القيمة الحالية", "Τρέχουσα τιμή");
    public string OilTarget => Translate("Target value", "目標値", "目标值", "القيمة المستهدفة", "Τιμή-στόχος");
    public string OilStops => Translate("Stops at the target value or the limit.", "目標値か上限で止まります。", "达到目标值或上限时停止。", "يتوقف عند القيمة المستهدفة أو الحد.", "Σταματά στην τιμή-στόχο ή στο όριο.");
    public string OilRiskHeading => Translate("Oil results vary", "結果は変動します", "效果存在波动", "نتائج الزيت متفاوتة", "Τα αποτελέσματα ποικίλλουν");
    /// <summary>
    /// Warns that each oil replaces the value with a new roll. Reaching the target named in
    /// OilConfirmation before the limit is therefore not promised.
    /// </summary>
    public string OilRisk => Translate("Each oil rolls a new value, which can be lower than the current one. Used oils are not returned.", "オイルごとに値が再抽選され、現在値より下がることもあります。使ったオイルは戻りません。", "每瓶武器油都会重新随机数值，可能低于当前值，已用武器油不会返还。", "كل زيت يسحب قيمة جديدة قد تكون أقل من الحالية. لا تُعاد الزيوت المستخدمة.", "Κάθε λάδι δίνει νέα τιμή, που μπορεί να είναι χαμηλότερη. Τα λάδια δεν επιστρέφονται.");
    /// <summary>
    /// The maximum is inserted unchecked; 6 gives "Uses up to 6 oils" in English.
    /// </summary>
    public string OilSpend(int maximum) => Translate($"Uses up to {maximum} oils", $"オイルを最大{maximum}個使用", $"最多使用{maximum}瓶武器油", $"يستخدم حتى {maximum} زيوت", $"Χρησιμοποιεί έως {maximum} λάδια");
    public string OilUnused => Translate("Unused oils stay in your inventory.", "使わなかったオイルは持ち物に残ります。", "未使用的武器油会留在背包中。", "تبقى الزيوت غير المستخدمة في حقيبتك.", "Τα αχρησιμοποίητα λάδια μένουν στο σακίδιο.");
    public string OilFooter => Translate("You will be asked to confirm before any oil is used.", "オイルを使う前に確認があります。", "使用武器油前会请你确认。", "سيُطلب منك التأكيد قبل استخدام أي زيت.", "Θα ζητηθεί επιβεβαίωση πριν χρησιμοποιηθεί λάδι.");
    public string OilChanged => Translate("Your weapon or oils changed. Review the plan again.", "武器かオイルが変わりました。計画を確認し直してください。", "武器或武器油已变化，请重新检查计划。", "تغير سلاحك أو زيوتك. راجع الخطة مجددًا.", "Το όπλο ή τα λάδια άλλαξαν. Ελέγξτε ξανά το σχέδιο.");
    /// <summary>
    /// The custom format +0;-0;0 has three sections for positive, negative and zero values, so
    /// current and target always show their sign: 3 prints as +3, -2 as -2, and 0 as 0 with no
    /// sign. The maximum has no format and prints as a plain number. All five strings are built on
    /// each call; the Japanese form names the weapon before the oil, while English names the oil
    /// first.
    /// </summary>
    public string OilConfirmation(string weapon, string oil, int current, int target, int maximum) => Translate(
        $"Apply {oil} to {weapon} to raise it from {current:+0;-0;0} to {target:+0;-0;0}, using at most {maximum} oils?",
        $"{weapon}に{oil}を使い、{current:+0;-0;0}から{target:+0;-0;0}まで上げますか？（最大{maximum}個使用）",
        $"要对{weapon}使用{oil}，将其从{current:+0;-0;0}提升到{target:+0;-0;0}吗？（最多使用{maximum}瓶）",
        $"هل تريد استخدام {oil} على {weapon} لرفعه من {current:+0;-0;0} إلى {target:+0;-0;0}، بحد أقصى {maximum} زيوت؟",
        $"Εφαρμογή {oil} στο {weapon} για αύξηση από {current:+0;-0;0} σε {target:+0;-0;0}, με έως {maximum} λάδια;");
    /// <summary>
    /// Maps an oil run's stop reason to a status line, with None meaning the run is still going.
    /// Unlike GemRunStatus, WeaponChanged takes the place of an unavailable item and this switch
    /// has no critical-failure arm. Any value without an arm throws ArgumentOutOfRangeException.
    /// </summary>
    public string OilStatus(WeaponOilStopReason reason) => reason switch
    {
        WeaponOilStopReason.None => Translate("Applying oils...", "オイルを使用中...", "正在使用武器油...", "جارٍ استخدام الزيوت...", "Εφαρμογή λαδιών..."),
        WeaponOilStopReason.TargetReached => Translate("Target value reached.", "目標値に達しました。", "已达到目标值。", "تم بلوغ القيمة المستهدفة.", "Η τιμή-στόχος επιτεύχθηκε."),
        WeaponOilStopReason.LimitReached => Translate("Oil limit reached.", "使用上限に達しました。", "已达到武器油使用上限。", "تم بلوغ حد الزيوت.", "Συμπληρώθηκε το όριο λαδιών."),
        WeaponOilStopReason.NoOils => Translate("No oils left.", "オイルがなくなりました。", "武器油已用完。", "لم تبقَ زيوت.", "Δεν έμειναν λάδια."),
        WeaponOilStopReason.WeaponChanged => Translate("Your equipped weapon changed.", "装備中の武器が変わりました。", "已装备的武器发生了变化。", "تغير سلاحك المجهز.", "Το εξοπλισμένο όπλο άλλαξε."),
        WeaponOilStopReason.Rejected => Translate("The server rejected the oil.", "サーバーがオイルの使用を拒否しました。", "服务器拒绝了武器油的使用。", "رفض الخادم استخدام الزيت.", "Ο διακομιστής απέρριψε το λάδι."),
        WeaponOilStopReason.Cancelled => Translate("Stopped.", "中止しました。", "已停止。", "تم الإيقاف.", "Διακόπηκε."),
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };
}
