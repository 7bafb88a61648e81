/*
 * Supplies the text for the automatic-play settings, the messages shown when automatic play stops,
 * combat miss and block words, and the announcements of attack and pet mode changes. Each member
 * hands Translate the same text in five languages in a fixed order: English, Japanese, Chinese,
 * Arabic and Greek. Translate then chooses among them for the record's language. Members that take
 * an argument build all five sentences around it, placing it wherever each language's word order
 * needs it.
 */
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// Also the label of the automatic-play button in the game menu.
    /// </summary>
    public string MenuAutoSettings => Translate("Automatic Play", "自動プレイ", "自动挂机", "اللعب التلقائي", "Αυτόματο παιχνίδι");
    public string AutoPotionTab => Translate("Potions", "ポーション", "药水", "الجرعات", "Φίλτρα");
    /// <summary>
    /// Tab names of the settings window. AutoPotionTab above shares the set even though its name
    /// lacks the AutoSettings prefix.
    /// </summary>
    public string AutoSettingsHuntingTab => Translate("Hunting", "狩り", "狩猎", "الصيد", "Κυνήγι");
    public string AutoSettingsTownTab => Translate("Town", "町", "城镇", "المدينة", "Πόλη");
    public string AutoPotionEnabled => Translate("Drink potions automatically", "ポーションを自動で使用", "自动喝药", "شرب الجرعات تلقائيًا", "Αυτόματη χρήση φίλτρων");
    public string AutoPotionStyle => Translate("Potion choice", "使うポーション", "药水选择", "اختيار الجرعة", "Επιλογή φίλτρου");
    /// <summary>
    /// The three potion choices shown under AutoPotionStyle.
    /// </summary>
    public string AutoPotionStyleBestFit => Translate("Best fit", "最適なもの", "最合适", "الأنسب", "Η καταλληλότερη");
    public string AutoPotionStyleSmallestFirst => Translate("Smallest first", "小さい順", "从小到大", "الأصغر أولًا", "Πρώτα η μικρότερη");
    public string AutoPotionStyleLargestFirst => Translate("Largest first", "大きい順", "从大到小", "الأكبر أولًا", "Πρώτα η μεγαλύτερη");
    /// <summary>
    /// These labels carry no number; the threshold value is shown next to them by the caller.
    /// </summary>
    public string AutoPotionHealth => Translate("Health below", "HPがこれ未満", "生命低于", "الصحة أقل من", "Υγεία κάτω από");
    public string AutoPotionMana => Translate("Mana below", "MPがこれ未満", "法力低于", "المانا أقل من", "Μάνα κάτω από");
    public string AutoCombatStyleHeading => Translate("Combat Style", "戦闘スタイル", "战斗方式", "أسلوب القتال", "Τρόπος μάχης");
    public string AutoCombatStyleMelee => Translate("Melee attacks", "近接攻撃", "近战攻击", "هجمات قريبة", "Επιθέσεις σώμα με σώμα");
    public string AutoCombatStyleRangedOnly => Translate("Ranged only", "遠距離のみ", "仅远程", "عن بعد فقط", "Μόνο από απόσταση");
    public string AutoKiting => Translate("Kiting", "引き撃ち", "风筝走位", "الكر والفر", "Κράτηση απόστασης");
    public string AutoDeathRecoveryHeading => Translate("After Death", "死亡後", "死亡后", "بعد الموت", "Μετά τον θάνατο");
    public string AutoReturnOnDeath => Translate("Return to the hunting ground", "狩り場に戻る", "返回狩猎地点", "العودة إلى مكان الصيد", "Επιστροφή στο σημείο κυνηγιού");
    public string AutoReturnMaximumAttempts => Translate("Maximum attempts", "最大試行回数", "最大尝试次数", "أقصى عدد محاولات", "Μέγιστες προσπάθειες");
    public string AutoIgnoreHarvest => Translate("Do not harvest corpses", "死体から採取しない", "不采集尸体", "عدم جمع الجثث", "Χωρίς συλλογή από πτώματα");
    public string AutoFollowGroupLeader => Translate("Follow the group leader", "グループリーダーについて行く", "跟随队长", "اتباع قائد المجموعة", "Ακολουθία αρχηγού ομάδας");
    public string AutoIgnoreLowLevelTownMonsters => Translate("Ignore weak monsters near town", "町の近くの弱いモンスターを無視", "忽略城镇附近的低级怪物", "تجاهل الوحوش الضعيفة قرب المدينة", "Αγνόηση αδύναμων τεράτων κοντά στην πόλη");
    public string AutoAmulet => Translate("Equip amulets automatically", "符を自動で装備", "自动装备符", "تجهيز التعاويذ تلقائيًا", "Αυτόματος εξοπλισμός φυλαχτών");
    /// <summary>
    /// Headings and options for town visits. The AutoTownNo… and AutoTownBrokenEquipment lines
    /// phrase each reason to return as a short condition.
    /// </summary>
    public string AutoTownServicesHeading => Translate("In Town", "町での行動", "回城服务", "في المدينة", "Στην πόλη");
    public string AutoTownSell => Translate("Sell items", "アイテムを売る", "出售物品", "بيع العناصر", "Πώληση αντικειμένων");
    public string AutoTownRepair => Translate("Repair equipment", "装備を修理", "修理装备", "إصلاح العتاد", "Επισκευή εξοπλισμού");
    public string AutoTownBuy => Translate("Buy supplies", "補給品を買う", "购买补给", "شراء المؤن", "Αγορά εφοδίων");
    public string AutoTownReturnHeading => Translate("Return to Town When", "町に戻る条件", "回城条件", "العودة إلى المدينة عند", "Επιστροφή στην πόλη όταν");
    public string AutoTownNoHealthPotions => Translate("Out of health potions", "HP回復薬が切れた", "生命药水用完", "نفاد جرعات الصحة", "Τελειώσουν τα φίλτρα υγείας");
    public string AutoTownNoManaPotions => Translate("Out of mana potions", "MP回復薬が切れた", "法力药水用完", "نفاد جرعات المانا", "Τελειώσουν τα φίλτρα μάνας");
    public string AutoTownBrokenEquipment => Translate("Equipment is broken", "装備が壊れた", "装备损坏", "تلف العتاد", "Σπάσει ο εξοπλισμός");
    public string AutoTownNoPoison => Translate("Out of poison", "毒が切れた", "毒药用完", "نفاد السم", "Τελειώσει το δηλητήριο");
    public string AutoTownNoAmulets => Translate("Out of amulets", "符が切れた", "符用完", "نفاد التعاويذ", "Τελειώσουν τα φυλαχτά");
    public string AutoTownNoFreeSlots => Translate("Inventory is full", "持ち物がいっぱい", "背包已满", "امتلاء الحقيبة", "Γεμίσει το σακίδιο");
    /// <summary>
    /// The trigger text is inserted unchanged in every language, so it keeps the caller's
    /// capitalisation. The Japanese sentence wraps it in corner brackets.
    /// </summary>
    public string AutoTownUnresolved(string trigger) => Translate($"Automatic play stopped: {trigger}, even after visiting town.", $"自動プレイを停止しました：町に寄っても「{trigger}」が解消されません。", $"自动挂机已停止：回城后仍然{trigger}。", $"توقف اللعب التلقائي: {trigger} حتى بعد زيارة المدينة.", $"Το αυτόματο παιχνίδι σταμάτησε: {trigger}, ακόμη και μετά την πόλη.");
    public string AutoTownUnreachable => Translate("Automatic play stopped: the town cannot be reached.", "自動プレイを停止しました：町にたどり着けません。", "自动挂机已停止：无法到达城镇。", "توقف اللعب التلقائي: لا يمكن الوصول إلى المدينة.", "Το αυτόματο παιχνίδι σταμάτησε: η πόλη δεν είναι προσβάσιμη.");
    public string AutoReturnUnreachable => Translate("Automatic play stopped: the hunting ground cannot be reached.", "自動プレイを停止しました：狩り場にたどり着けません。", "自动挂机已停止：无法到达狩猎地点。", "توقف اللعب التلقائي: لا يمكن الوصول إلى مكان الصيد.", "Το αυτόματο παιχνίδι σταμάτησε: το σημείο κυνηγιού δεν είναι προσβάσιμο.");
    /// <summary>
    /// The count is placed into every language by string interpolation. For example, 3 gives
    /// "Automatic play stopped after 3 attempts to return." in English.
    /// </summary>
    public string AutoReturnAttemptsExhausted(int attempts) => Translate($"Automatic play stopped after {attempts} attempts to return.", $"{attempts}回戻ろうとしたため、自動プレイを停止しました。", $"尝试返回{attempts}次后，自动挂机已停止。", $"توقف اللعب التلقائي بعد {attempts} محاولات للعودة.", $"Το αυτόματο παιχνίδι σταμάτησε μετά από {attempts} προσπάθειες επιστροφής.");
    /// <summary>
    /// The style name is embedded as given. The Japanese, Chinese and Greek sentences put it inside
    /// their own quotation marks, while English and Arabic leave it bare.
    /// </summary>
    public string AutoCombatCloseRangeWarning(string style) => Translate($"{style} is on, but your automatic attack skills only reach close range.", $"「{style}」が有効ですが、自動攻撃スキルは近距離にしか届きません。", $"已开启“{style}”，但你的自动攻击技能只能近距离命中。", $"{style} مفعّل، لكن مهارات هجومك التلقائية لا تصل إلا إلى مدى قريب.", $"Το «{style}» είναι ενεργό, αλλά οι αυτόματες επιθέσεις σας φτάνουν μόνο από κοντά.");

    public string CombatMiss => Translate("Miss", "ミス", "未命中", "خطأ", "Αστοχία");
    public string CombatBlock => Translate("Block", "ブロック", "格挡", "صد", "Απόκρουση");

    /// <summary>
    /// The prefix and the mode name are translated separately and joined. For example,
    /// AttackMode.Guild in English gives "Attack mode: Guild". Any value without an arm throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public string AttackModeChanged(AttackMode mode) => Translate("Attack mode: ", "攻撃モード：", "攻击模式：", "وضع الهجوم: ", "Τρόπος επίθεσης: ") + mode switch
    {
        AttackMode.Peace => Translate("Peace", "平和", "和平", "سلام", "Ειρήνη"),
        AttackMode.Group => Translate("Group", "グループ", "组队", "المجموعة", "Ομάδα"),
        AttackMode.Guild => Translate("Guild", "ギルド", "行会", "النقابة", "Συντεχνία"),
        AttackMode.RedBrown => Translate("Red and brown names", "赤・茶色の名前", "红名与褐名", "الأسماء الحمراء والبنية", "Κόκκινα και καφέ ονόματα"),
        AttackMode.All => Translate("All", "全体", "全体", "الكل", "Όλοι"),
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Built the same way as AttackModeChanged: PetMode.Assist in English gives "Pet mode: Assist",
    /// and any value without an arm throws.
    /// </summary>
    public string PetModeChanged(PetMode mode) => Translate("Pet mode: ", "ペットモード：", "宠物模式：", "وضع الرفيق: ", "Λειτουργία κατοικιδίου: ") + mode switch
    {
        PetMode.Attack => Translate("Attack", "攻撃", "攻击", "هجوم", "Επίθεση"),
        PetMode.Assist => Translate("Assist", "援護", "协助", "مساعدة", "Υποστήριξη"),
        PetMode.Rest => Translate("Rest", "休息", "休息", "راحة", "Ξεκούραση"),
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };
}
