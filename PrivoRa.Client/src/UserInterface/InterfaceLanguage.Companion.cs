/*
 * Supplies the localized text for the companion screens: menu entries, the owned list, adoption,
 * appearance unlocking, companion details, gear slot names and the bonus reroll dialog. Every
 * member is expression-bodied, so its text is built again on each access by calling Translate with
 * five renderings in a fixed order: English, Japanese, Simplified Chinese, Arabic, Greek. That is
 * the order of the five shared instances declared with Locale. Adding a language therefore means
 * adding one argument to every call here. Callers read a property from whichever instance is
 * current, and that instance decides the language.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// MenuCompanion and CompanionTitle differ only in number in English, Arabic and Greek. Their
    /// Japanese and Chinese texts are identical, so in those languages the two members cannot be
    /// told apart by their output.
    /// </summary>
    public string MenuCompanion => Translate("Companion", "仲間", "伙伴", "الرفيق", "Σύντροφος");
    public string CompanionTitle => Translate("Companions", "仲間", "伙伴", "الرفاق", "Σύντροφοι");
    public string CompanionOwnedList => Translate("My Companions", "所持している仲間", "我的伙伴", "رفاقي", "Οι σύντροφοί μου");
    /// <summary>
    /// The empty-list message points to a name field and an adopt button below it. It reads
    /// correctly only when it is shown above the CompanionName and CompanionAdopt controls.
    /// </summary>
    public string CompanionNoneOwned => Translate("You have no companions yet. Name one below and adopt it.", "まだ仲間がいません。下で名前を付けて迎え入れましょう。", "你还没有伙伴。在下方起名并领养一个吧。", "ليس لديك رفاق بعد. سمِّ رفيقًا بالأسفل وتبنَّه.", "Δεν έχετε ακόμη συντρόφους. Δώστε όνομα παρακάτω και υιοθετήστε έναν.");
    public string CompanionName => Translate("New companion's name", "新しい仲間の名前", "新伙伴的名字", "اسم الرفيق الجديد", "Όνομα νέου συντρόφου");
    public string CompanionAdopt => Translate("Adopt", "迎え入れる", "领养", "تبنٍّ", "Υιοθεσία");
    public string CompanionCollectionFull => Translate("Collection full", "これ以上迎え入れられません", "伙伴已满", "المجموعة ممتلئة", "Η συλλογή είναι πλήρης");
    /// <summary>
    /// CompanionSelected, CompanionAssignedTo and CompanionAvailable are the status words for one
    /// companion. CompanionAssignedTo is a bare prefix with no placeholder, so any character name
    /// must be joined after it by the caller. Its Japanese and Chinese texts already end in a
    /// colon, while English, Arabic and Greek have none.
    /// </summary>
    public string CompanionSelected => Translate("Active", "同行中", "出战中", "نشط", "Ενεργός");
    public string CompanionAssignedTo => Translate("With", "同行:", "随行:", "مع", "Με");
    public string CompanionAvailable => Translate("Available", "待機中", "空闲", "متاح", "Διαθέσιμος");
    /// <summary>
    /// These texts match the general Level property among the dialog texts, but the two are
    /// separate members and change independently.
    /// </summary>
    public string CompanionLevel => Translate("Level", "レベル", "等级", "المستوى", "Επίπεδο");
    public string CompanionSelectPrompt => Translate("Select a companion from the list to see its details.", "一覧から仲間を選ぶと詳細が表示されます。", "从列表中选择伙伴以查看详情。", "اختر رفيقًا من القائمة لعرض تفاصيله.", "Επιλέξτε σύντροφο από τη λίστα για να δείτε λεπτομέρειες.");
    public string CompanionChooseAppearance => Translate("Appearance", "外見", "外观", "المظهر", "Εμφάνιση");
    public string CompanionCurrentAppearance => Translate("Current", "使用中", "当前外观", "الحالي", "Τρέχουσα");
    public string CompanionUseAppearance => Translate("Use Appearance", "この外見にする", "使用此外观", "استخدام المظهر", "Χρήση εμφάνισης");
    public string CompanionOwned => Translate("Owned", "所持", "已拥有", "مملوك", "Αποκτημένη");
    /// <summary>
    /// CompanionOwned, CompanionLocked and CompanionUnlock are short state and action labels for
    /// one appearance in the appearance list.
    /// </summary>
    public string CompanionLocked => Translate("Locked", "未解放", "未解锁", "مقفل", "Κλειδωμένο");
    public string CompanionUnlock => Translate("Unlock", "解放", "解锁", "فتح", "Ξεκλείδωμα");
    public string CompanionAppearanceFree => Translate("Unlocked appearances can be switched for free.", "解放済みの外見は無料で変更できます。", "已解锁的外观可免费切换。", "يمكن تبديل المظاهر المفتوحة مجانًا.", "Οι ξεκλειδωμένες εμφανίσεις αλλάζουν δωρεάν.");
    /// <summary>
    /// CompanionAppearanceUnlockOnce and CompanionPreviousRequired describe unlocks as shared by
    /// all companions and taken in sequence. These members only return text and enforce neither
    /// rule.
    /// </summary>
    public string CompanionAppearanceUnlockOnce => Translate("Unlock once to use it with every companion.", "一度解放すると、すべての仲間で使えます。", "解锁一次即可用于所有伙伴。", "افتحه مرة واحدة لاستخدامه مع كل رفاقك.", "Ξεκλειδώστε μία φορά για χρήση σε όλους τους συντρόφους.");
    public string CompanionPreviousRequired => Translate("Unlock the previous appearance first.", "先に前の外見を解放してください。", "请先解锁上一个外观。", "افتح المظهر السابق أولًا.", "Ξεκλειδώστε πρώτα την προηγούμενη εμφάνιση.");
    /// <summary>
    /// CompanionInsufficientGold through CompanionBagNotEmpty read as refusal messages for
    /// companion actions. Each is a full sentence ending in its own language's full stop.
    /// </summary>
    public string CompanionInsufficientGold => Translate("You do not have enough Gold.", "ゴールドが足りません。", "金币不足。", "ليس لديك ذهب كافٍ.", "Δεν έχετε αρκετό χρυσό.");
    public string CompanionUnavailable => Translate("That is not possible right now.", "現在は実行できません。", "当前无法执行。", "لا يمكن ذلك الآن.", "Δεν είναι δυνατό αυτή τη στιγμή.");
    public string CompanionAlreadyInUse => Translate("That companion is with another character.", "その仲間は別のキャラクターと同行中です。", "该伙伴正在随行其他角色。", "هذا الرفيق مع شخصية أخرى.", "Αυτός ο σύντροφος είναι με άλλον χαρακτήρα.");
    public string CompanionBagNotEmpty => Translate("Empty the companion bag first.", "先に仲間のバッグを空にしてください。", "请先清空伙伴背包。", "أفرغ حقيبة الرفيق أولًا.", "Αδειάστε πρώτα την τσάντα του συντρόφου.");
    public string CompanionExperience => Translate("Experience", "経験値", "经验", "الخبرة", "Εμπειρία");
    public string CompanionMaxLevel => Translate("Maximum level", "最大レベル", "已满级", "المستوى الأقصى", "Μέγιστο επίπεδο");
    /// <summary>
    /// The English label is Hunger, but the Japanese and Chinese words name fullness. A value shown
    /// beside this label therefore reads in opposite senses across languages; the number itself
    /// comes from the caller.
    /// </summary>
    public string CompanionHunger => Translate("Hunger", "満腹度", "饱食度", "الجوع", "Πείνα");
    public string CompanionInventorySlots => Translate("Companion bag slots", "仲間のバッグ枠", "伙伴背包栏位", "خانات حقيبة الرفيق", "Θέσεις τσάντας συντρόφου");
    public string CompanionLevelBonuses => Translate("Level Bonuses", "レベルボーナス", "等级加成", "مكافآت المستوى", "Μπόνους επιπέδου");
    public string CompanionRerollBonuses => Translate("Reroll Bonuses", "ボーナス再抽選", "重置加成", "إعادة سحب المكافآت", "Νέα κλήρωση μπόνους");
    public string CompanionSelect => Translate("Take Along", "同行させる", "设为随行", "اصطحاب", "Συνοδεία");
    public string CompanionClearSelection => Translate("Leave Behind", "同行を解除", "取消随行", "ترك الرفيق", "Αποχώρηση συντρόφου");
    public string CompanionEquipment => Translate("Companion Equipment", "仲間の装備", "伙伴装备", "عتاد الرفيق", "Εξοπλισμός συντρόφου");
    public string CompanionBag => Translate("Companion Bag", "仲間のバッグ", "伙伴背包", "حقيبة الرفيق", "Τσάντα συντρόφου");
    /// <summary>
    /// CompanionAutoFeedHelp refers to the food slot whose name CompanionEquipmentSlotName returns
    /// for CompanionEquipmentSlot.Food. The two wordings should change together in every language.
    /// </summary>
    public string CompanionAutoFeedHelp => Translate("Food in the food slot is eaten automatically when your companion gets hungry.", "食べ物スロットの食べ物は、仲間がお腹を空かせると自動で食べられます。", "伙伴饥饿时会自动食用食物栏中的食物。", "يأكل رفيقك الطعام من خانة الطعام تلقائيًا عندما يجوع.", "Ο σύντροφος τρώει αυτόματα από τη θέση τροφής όταν πεινάει.");
    public string CompanionBagHelp => Translate("Your companion carries these items for you. Drag items in or out.", "仲間があなたの代わりにアイテムを運びます。ドラッグで出し入れできます。", "伙伴会替你携带这些物品。可拖动放入或取出。", "يحمل رفيقك هذه العناصر عنك. اسحب العناصر إليها أو منها.", "Ο σύντροφος κουβαλά αυτά τα αντικείμενα. Σύρετέ τα μέσα ή έξω.");

    /// <summary>
    /// Names the four companion gear slots; any other value throws.
    /// </summary>
    public string CompanionEquipmentSlotName(CompanionEquipmentSlot slot) => slot switch
    {
        CompanionEquipmentSlot.Bag => Translate("Bag", "バッグ", "背包", "حقيبة", "Τσάντα"),
        CompanionEquipmentSlot.Head => Translate("Head", "頭", "头部", "الرأس", "Κεφάλι"),
        CompanionEquipmentSlot.Back => Translate("Back", "背中", "背部", "الظهر", "Πλάτη"),
        CompanionEquipmentSlot.Food => Translate("Food", "食べ物", "食物", "الطعام", "Τροφή"),
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary>
    /// CompanionRerollTitle and CompanionRerollBonuses are separate members whose Japanese and
    /// Greek texts are identical. Editing one does not change the other.
    /// </summary>
    public string CompanionRerollTitle => Translate("Bonus Reroll", "ボーナス再抽選", "加成重置", "إعادة سحب المكافأة", "Νέα κλήρωση μπόνους");
    public string CompanionChooseBonusLevel => Translate("Choose the level bonus to reroll.", "再抽選するレベルボーナスを選んでください。", "选择要重置的等级加成。", "اختر مكافأة المستوى التي تريد إعادة سحبها.", "Επιλέξτε το μπόνους επιπέδου για νέα κλήρωση.");
    /// <summary>
    /// Each reroll mode has a short label and a one-line description: Manual pairs with
    /// CompanionManualBehaviour, and Automatic pairs with CompanionAutomaticBehaviour.
    /// </summary>
    public string CompanionManualReroll => Translate("Manual", "手動", "手动", "يدوي", "Χειροκίνητα");
    public string CompanionAutomaticReroll => Translate("Automatic", "自動", "自动", "تلقائي", "Αυτόματα");
    public string CompanionManualBehaviour => Translate("Each roll waits for you to keep or discard it.", "抽選ごとに、残すか破棄するかを選べます。", "每次重置后由你决定保留或放弃。", "كل سحبة تنتظر قرارك بالاحتفاظ بها أو تجاهلها.", "Κάθε κλήρωση περιμένει να την κρατήσετε ή να την απορρίψετε.");
    public string CompanionAutomaticBehaviour => Translate("Rolls repeatedly until the target bonus is reached.", "目標のボーナスが出るまで繰り返し抽選します。", "自动重复重置，直到达到目标加成。", "يعيد السحب تلقائيًا حتى الوصول إلى المكافأة المستهدفة.", "Κληρώνει επανειλημμένα μέχρι να επιτευχθεί ο στόχος.");
    /// <summary>
    /// CompanionAutoCurrentHint, CompanionRerollAutoApplied and CompanionRerollAutoDiscarded state
    /// the automatic rule as the text gives it. A roll replaces the current bonus only when it
    /// meets the target; otherwise it is thrown away. The matching manual outcomes are
    /// CompanionRerollAccepted and CompanionRerollDiscarded.
    /// </summary>
    public string CompanionAutoCurrentHint => Translate("Replaced only when the target is reached.", "目標に達した時だけ置き換わります。", "仅在达到目标时替换。", "يُستبدل فقط عند بلوغ الهدف.", "Αντικαθίσταται μόνο όταν επιτευχθεί ο στόχος.");
    public string CompanionCurrentBonus => Translate("Current Bonus", "現在のボーナス", "当前加成", "المكافأة الحالية", "Τρέχον μπόνους");
    public string CompanionNewBonus => Translate("New Bonus", "新しいボーナス", "新加成", "المكافأة الجديدة", "Νέο μπόνους");
    public string CompanionRerollNoRoll => Translate("No roll yet.", "まだ抽選していません。", "尚未重置。", "لم يتم السحب بعد.", "Δεν έχει γίνει κλήρωση ακόμη.");
    public string CompanionRerollAutoApplied => Translate("Target reached: the new bonus was kept.", "目標達成：新しいボーナスを採用しました。", "已达成目标：已保留新加成。", "تم بلوغ الهدف: احتُفظ بالمكافأة الجديدة.", "Ο στόχος επιτεύχθηκε: το νέο μπόνους κρατήθηκε.");
    public string CompanionRerollAutoDiscarded => Translate("Below the target: the roll was discarded.", "目標未満のため破棄しました。", "未达到目标：已放弃本次结果。", "أقل من الهدف: تم تجاهل السحبة.", "Κάτω από τον στόχο: η κλήρωση απορρίφθηκε.");
    public string CompanionRerollPending => Translate("Keep the new bonus or the current one?", "新しいボーナスと現在のボーナス、どちらを残しますか？", "保留新加成还是当前加成？", "هل تحتفظ بالمكافأة الجديدة أم الحالية؟", "Κρατάτε το νέο μπόνους ή το τρέχον;");
    public string CompanionRerollCurrentBetter => Translate("The current bonus is better.", "現在のボーナスの方が優れています。", "当前加成更好。", "المكافأة الحالية أفضل.", "Το τρέχον μπόνους είναι καλύτερο.");
    public string CompanionRerollAccepted => Translate("The new bonus was kept.", "新しいボーナスを採用しました。", "已保留新加成。", "تم الاحتفاظ بالمكافأة الجديدة.", "Το νέο μπόνους κρατήθηκε.");
    /// <summary>
    /// The name CompanionRerollDiscarded refers to the new roll being discarded. Its text therefore
    /// reports that the current bonus was kept, the same outcome that CompanionKeepCurrent names as
    /// an action.
    /// </summary>
    public string CompanionRerollDiscarded => Translate("The current bonus was kept.", "現在のボーナスを残しました。", "已保留当前加成。", "تم الاحتفاظ بالمكافأة الحالية.", "Το τρέχον μπόνους κρατήθηκε.");
    public string CompanionAutoTarget => Translate("Automatic Target", "自動抽選の目標", "自动目标", "هدف السحب التلقائي", "Στόχος αυτόματης κλήρωσης");
    public string CompanionManualTitle => Translate("Manual Reroll", "手動抽選", "手动重置", "إعادة السحب اليدوية", "Χειροκίνητη κλήρωση");
    public string CompanionManualHelp => Translate("Roll once, compare the new bonus with the current one, then choose which to keep.", "1回抽選して新旧のボーナスを比べ、残す方を選びます。", "重置一次，比较新旧加成后选择保留哪一个。", "اسحب مرة، وقارن المكافأة الجديدة بالحالية، ثم اختر ما تحتفظ به.", "Κάντε μία κλήρωση, συγκρίνετε το νέο μπόνους με το τρέχον και επιλέξτε ποιο θα κρατήσετε.");
    public string CompanionRerollTarget => Translate("Target stat", "目標の能力値", "目标属性", "الإحصائية المستهدفة", "Στατιστικό στόχος");
    public string CompanionRerollMinimum => Translate("Minimum", "最小値", "最小值", "الحد الأدنى", "Ελάχιστο");
    public string CompanionRerollChoose => Translate("Choose a stat", "能力値を選択", "选择属性", "اختر إحصائية", "Επιλέξτε στατιστικό");
    public string CompanionNoDefinitions => Translate("No appearances", "外見がありません", "没有外观", "لا توجد مظاهر", "Καμία εμφάνιση");
    /// <summary>
    /// CompanionTargetRange fixes the lower bound at 1 and inserts maximum as a plain integer in
    /// each text. For maximum 50 the English text is "Enter a minimum from 1 to 50." and the
    /// Japanese is "最小値は1～50で入力してください。". The method only builds the message and checks nothing.
    /// </summary>
    public string CompanionTargetRange(int maximum) => Translate($"Enter a minimum from 1 to {maximum}.", $"最小値は1～{maximum}で入力してください。", $"请输入1到{maximum}之间的最小值。", $"أدخل حدًا أدنى من 1 إلى {maximum}.", $"Εισαγάγετε ελάχιστο από 1 έως {maximum}.");
    public string CompanionRerollUnavailable => Translate("Take this companion along to reroll its bonuses.", "ボーナスを再抽選するには、この仲間を同行させてください。", "需将该伙伴设为随行才能重置加成。", "اصطحب هذا الرفيق لإعادة سحب مكافآته.", "Πάρτε μαζί αυτόν τον σύντροφο για νέα κλήρωση μπόνους.");
    public string CompanionRerollLoading => Translate("Loading reroll state...", "再抽選の状態を読み込み中...", "正在加载重置状态...", "جارٍ تحميل حالة إعادة السحب...", "Φόρτωση κατάστασης κλήρωσης...");
    public string CompanionRerollRunning => Translate("Rerolling automatically...", "自動で再抽選中...", "正在自动重置...", "جارٍ إعادة السحب تلقائيًا...", "Αυτόματη κλήρωση σε εξέλιξη...");
    public string CompanionRerollPaused => Translate("Automatic reroll paused.", "自動再抽選を一時停止しました。", "自动重置已暂停。", "تم إيقاف إعادة السحب التلقائية مؤقتًا.", "Η αυτόματη κλήρωση τέθηκε σε παύση.");
    public string CompanionRerollComplete => Translate("Automatic reroll complete: target reached.", "自動再抽選完了：目標に達しました。", "自动重置完成：已达到目标。", "اكتملت إعادة السحب التلقائية: تم بلوغ الهدف.", "Η αυτόματη κλήρωση ολοκληρώθηκε: ο στόχος επιτεύχθηκε.");
    /// <summary>
    /// CompanionRerollInvalidTarget states that the target must beat the current bonus. It belongs
    /// with the CompanionRerollTarget and CompanionRerollMinimum inputs above.
    /// </summary>
    public string CompanionRerollInvalidTarget => Translate("The target must be better than the current bonus.", "目標は現在のボーナスより良いものにしてください。", "目标必须优于当前加成。", "يجب أن يكون الهدف أفضل من المكافأة الحالية.", "Ο στόχος πρέπει να είναι καλύτερος από το τρέχον μπόνους.");
    public string CompanionRerollStopped => Translate("Automatic reroll stopped.", "自動再抽選を停止しました。", "自动重置已停止。", "توقفت إعادة السحب التلقائية.", "Η αυτόματη κλήρωση σταμάτησε.");
    /// <summary>
    /// CompanionRerollNoElixir, CompanionMatchingElixirs and CompanionRerollCost all speak of
    /// matching elixirs, one used per roll. Their wording should stay consistent across all five
    /// languages.
    /// </summary>
    public string CompanionRerollNoElixir => Translate("You have no matching elixir.", "対応するエリクサーがありません。", "没有匹配的灵药。", "ليس لديك إكسير مطابق.", "Δεν έχετε κατάλληλο ελιξίριο.");
    public string CompanionRerollReady => Translate("Ready to reroll.", "再抽選できます。", "可以重置。", "جاهز لإعادة السحب.", "Έτοιμο για κλήρωση.");
    public string CompanionRerollStale => Translate("The companion changed. Please try again.", "仲間の状態が変わりました。もう一度お試しください。", "伙伴状态已变化，请重试。", "تغيرت حالة الرفيق. حاول مجددًا.", "Ο σύντροφος άλλαξε. Δοκιμάστε ξανά.");
    public string CompanionRerollLocked => Translate("Your companion has not reached this level yet.", "仲間がまだこのレベルに達していません。", "伙伴尚未达到该等级。", "لم يبلغ رفيقك هذا المستوى بعد.", "Ο σύντροφος δεν έχει φτάσει ακόμη αυτό το επίπεδο.");
    public string CompanionKeepNew => Translate("Keep New Bonus", "新しいボーナスを残す", "保留新加成", "الاحتفاظ بالمكافأة الجديدة", "Διατήρηση νέου μπόνους");
    public string CompanionKeepCurrent => Translate("Keep Current Bonus", "現在のボーナスを残す", "保留当前加成", "الاحتفاظ بالمكافأة الحالية", "Διατήρηση τρέχοντος μπόνους");
    public string CompanionRerollStop => Translate("Stop", "停止", "停止", "إيقاف", "Διακοπή");
    public string CompanionRerollResume => Translate("Resume", "再開", "继续", "استئناف", "Συνέχεια");
    public string CompanionRerollResumeLast => Translate("Resume Last Run", "前回の続きから", "继续上次", "استئناف آخر تشغيل", "Συνέχεια τελευταίας");
    public string CompanionRerollNew => Translate("Start New", "新しく開始", "重新开始", "بدء جديد", "Νέα έναρξη");
    public string CompanionRerollStart => Translate("Start Automatic Reroll", "自動再抽選を開始", "开始自动重置", "بدء إعادة السحب التلقائية", "Έναρξη αυτόματης κλήρωσης");
    public string CompanionRerollOnce => Translate("Reroll Once", "1回抽選", "重置一次", "سحب مرة واحدة", "Μία κλήρωση");
    public string CompanionMatchingElixirs => Translate("Matching elixirs", "対応エリクサー", "匹配灵药", "الإكسيرات المطابقة", "Κατάλληλα ελιξίρια");
    /// <summary>
    /// CompanionRerollsUsed is only a label. The roll count shown beside it is supplied by the
    /// caller.
    /// </summary>
    public string CompanionRerollsUsed => Translate("Rolls used", "抽選回数", "已重置次数", "السحبات المستخدمة", "Κληρώσεις");
    public string CompanionRerollCost => Translate("Each roll uses one matching elixir.", "1回の抽選で対応エリクサーを1個使います。", "每次重置消耗一个匹配的灵药。", "تستهلك كل سحبة إكسيرًا مطابقًا واحدًا.", "Κάθε κλήρωση καταναλώνει ένα κατάλληλο ελιξίριο.");
}
