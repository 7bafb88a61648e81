/*
 * Supplies the bestiary window's text: tab names, hunting-record labels, trait names, descriptions
 * of what each knowledge grade reveals, and empty-state messages, plus a few map window labels.
 * Every member passes Translate five parallel translations in the same language order as the rest
 * of the record. Grade names come from the single switch in BestiaryKnowledgeGrade.
 * BestiaryGradeRequired reuses it inside its sentence, so a grade is always named the same way in
 * both places.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// The four tab names of a monster's page.
    /// </summary>
    public string BestiaryOverview => Translate("Overview", "概要", "概览", "نظرة عامة", "Επισκόπηση");
    public string BestiaryStats => Translate("Stats", "能力値", "属性", "الإحصاءات", "Στατιστικά");
    public string BestiaryDrops => Translate("Drops", "ドロップ", "掉落", "الغنائم", "Λάφυρα");
    public string BestiarySpawns => Translate("Spawns", "出現地", "刷新点", "أماكن الظهور", "Εμφανίσεις");
    public string BestiaryHuntingRecord => Translate("Hunting Record", "狩猟記録", "狩猎记录", "سجل الصيد", "Αρχείο κυνηγιού");
    /// <summary>
    /// Marks the hunting record as shared across the account rather than per character.
    /// </summary>
    public string BestiaryAccountWide => Translate("Account-wide", "アカウント共通", "全账号共享", "على مستوى الحساب", "Για όλο τον λογαριασμό");
    /// <summary>
    /// Labels for the counters in the hunting record.
    /// </summary>
    public string BestiaryKills => Translate("Kills", "討伐数", "击杀", "القتلى", "Εξοντώσεις");
    public string BestiaryAssists => Translate("Assists", "アシスト", "助攻", "المساعدات", "Συνδρομές");
    public string BestiaryDeaths => Translate("Deaths", "死亡数", "死亡", "الوفيات", "Θάνατοι");
    public string BestiaryDamageDealt => Translate("Damage dealt", "与ダメージ", "造成伤害", "الضرر المُلحق", "Ζημιά που προκλήθηκε");
    public string BestiaryDamageTaken => Translate("Damage taken", "被ダメージ", "承受伤害", "الضرر المتلقى", "Ζημιά που δέχτηκε");
    public string BestiaryExperienceGained => Translate("Experience gained", "獲得経験値", "获得经验", "الخبرة المكتسبة", "Εμπειρία που κερδήθηκε");
    public string BestiaryMonsterProfile => Translate("Monster Profile", "モンスター情報", "怪物档案", "ملف الوحش", "Προφίλ τέρατος");
    public string BestiaryKnownFacts => Translate("Known facts", "判明している情報", "已知信息", "المعلومات المعروفة", "Γνωστά στοιχεία");
    public string BestiaryBaseExperience => Translate("Base experience", "基本経験値", "基础经验", "الخبرة الأساسية", "Βασική εμπειρία");
    public string BestiaryTraits => Translate("Traits", "特性", "特性", "السمات", "Χαρακτηριστικά");
    /// <summary>
    /// Trait labels. Ordinary and Boss name the monster's rank, and the rest name single
    /// properties.
    /// </summary>
    public string BestiaryOrdinary => Translate("Ordinary", "通常", "普通", "عادي", "Συνηθισμένο");
    public string BestiaryBoss => Translate("Boss", "ボス", "首领", "زعيم", "Αρχηγός");
    public string BestiaryUndead => Translate("Undead", "アンデッド", "不死", "من الموتى الأحياء", "Απέθαντο");
    public string BestiaryCannotPush => Translate("Cannot be pushed", "押しのけ不可", "无法推动", "لا يمكن دفعه", "Δεν σπρώχνεται");
    public string BestiaryCanTame => Translate("Can be tamed", "テイム可能", "可驯服", "يمكن ترويضه", "Εξημερώνεται");
    public string BestiaryCannotStun => Translate("Cannot be stunned", "気絶しない", "无法眩晕", "لا يمكن صعقه", "Δεν ζαλίζεται");
    public string BestiaryKnowledgeUnlocks => Translate("Knowledge Unlocks", "知識で解放される情報", "知识解锁", "ما تفتحه المعرفة", "Ξεκλειδώματα γνώσης");
    public string BestiaryNoNumericProgress => Translate("Knowledge grows as you hunt; progress is not shown as a number.", "知識は狩りで深まります。進捗は数値では表示されません。", "知识随狩猎增长，进度不以数字显示。", "تنمو المعرفة بالصيد؛ ولا يُعرض التقدم كرقم.", "Η γνώση αυξάνεται με το κυνήγι· η πρόοδος δεν εμφανίζεται αριθμητικά.");
    /// <summary>
    /// The four unlock lines rise through the grades in order. Basic reveals stats, Advanced
    /// reveals drops and loot filters, Expert reveals spawn places, and Master reveals drop
    /// chances, quantities and spawn timing.
    /// </summary>
    public string BestiaryBasicUnlock => Translate("Reveals the monster's stats.", "モンスターの能力値が判明します。", "揭示怪物的属性。", "يكشف إحصاءات الوحش.", "Αποκαλύπτει τα στατιστικά του τέρατος.");
    public string BestiaryAdvancedUnlock => Translate("Reveals the items it drops and lets you set loot filters for them.", "ドロップするアイテムが判明し、ドロップフィルターを設定できます。", "揭示掉落物品，并可为其设置拾取过滤。", "يكشف العناصر التي يسقطها ويتيح ضبط مرشحات الغنائم لها.", "Αποκαλύπτει τα λάφυρα και επιτρέπει φίλτρα λαφύρων για αυτά.");
    public string BestiaryExpertUnlock => Translate("Reveals where the monster spawns.", "モンスターの出現場所が判明します。", "揭示怪物的刷新地点。", "يكشف أماكن ظهور الوحش.", "Αποκαλύπτει πού εμφανίζεται το τέρας.");
    public string BestiaryMasterUnlock => Translate("Reveals drop chances and quantities, and spawn counts and intervals.", "ドロップ率と個数、出現数と出現間隔が判明します。", "揭示掉落几率与数量，以及刷新数量与间隔。", "يكشف فرص الغنائم وكمياتها وأعداد الظهور وفتراته.", "Αποκαλύπτει πιθανότητες και ποσότητες λαφύρων, αριθμό και διάστημα εμφανίσεων.");
    public string BestiaryDropChance => Translate("Chance", "確率", "几率", "الفرصة", "Πιθανότητα");
    public string BestiaryDropQuantity => Translate("Quantity", "個数", "数量", "الكمية", "Ποσότητα");
    /// <summary>
    /// Shown in place of the Chance and Quantity values until Master knowledge is reached.
    /// </summary>
    public string BestiaryMasterDropDetailsRequired => Translate("Master knowledge reveals chance and quantity.", "確率と個数はマスター知識で判明します。", "达到大师知识后可见几率与数量。", "تكشف معرفة الخبير الأعلى الفرصة والكمية.", "Η γνώση Μετρ αποκαλύπτει πιθανότητα και ποσότητα.");
    /// <summary>
    /// Empty-state lines for a monster with no drops or no known spawn locations.
    /// </summary>
    public string BestiaryNoDrops => Translate("This monster drops nothing.", "このモンスターは何もドロップしません。", "该怪物没有掉落。", "هذا الوحش لا يسقط شيئًا.", "Αυτό το τέρας δεν αφήνει λάφυρα.");
    public string BestiaryNoSpawns => Translate("No known spawn locations.", "判明している出現場所はありません。", "没有已知的刷新地点。", "لا توجد أماكن ظهور معروفة.", "Δεν υπάρχουν γνωστά σημεία εμφάνισης.");
    /// <summary>
    /// Filter options: the first two cover every grade and every type, and the last two pick one
    /// rank.
    /// </summary>
    public string BestiaryAllGrades => Translate("All grades", "すべての段階", "全部等级", "كل الدرجات", "Όλοι οι βαθμοί");
    public string BestiaryAllTypes => Translate("All types", "すべての種類", "全部类型", "كل الأنواع", "Όλοι οι τύποι");
    public string BestiaryOrdinaryMonsters => Translate("Ordinary monsters", "通常モンスター", "普通怪物", "الوحوش العادية", "Συνηθισμένα τέρατα");
    public string BestiaryBosses => Translate("Bosses", "ボス", "首领", "الزعماء", "Αρχηγοί");

    /// <summary>
    /// Names all six grades, from None to Details, and None reads as "Unknown". Any other value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public string BestiaryKnowledgeGrade(KnowledgeGrade grade) => grade switch
    {
        KnowledgeGrade.None => Translate("Unknown", "未知", "未知", "مجهول", "Άγνωστο"),
        KnowledgeGrade.Basic => Translate("Basic", "初級", "初级", "أساسي", "Βασικό"),
        KnowledgeGrade.Advanced => Translate("Advanced", "中級", "中级", "متقدم", "Προχωρημένο"),
        KnowledgeGrade.Expert => Translate("Expert", "上級", "高级", "خبير", "Ειδικό"),
        KnowledgeGrade.Master => Translate("Master", "マスター", "大师", "متمكن", "Μετρ"),
        KnowledgeGrade.Details => Translate("Full details", "全情報", "全部信息", "كل التفاصيل", "Πλήρη στοιχεία"),
        _ => throw new ArgumentOutOfRangeException(nameof(grade)),
    };

    /// <summary>
    /// Each sentence embeds BestiaryKnowledgeGrade(grade), which is already translated for this
    /// record. The sentence Translate picks and the grade name therefore share a language; Expert
    /// in English gives "Requires Expert knowledge.".
    /// </summary>
    public string BestiaryGradeRequired(KnowledgeGrade grade) => Translate($"Requires {BestiaryKnowledgeGrade(grade)} knowledge.", $"{BestiaryKnowledgeGrade(grade)}の知識が必要です。", $"需要{BestiaryKnowledgeGrade(grade)}知识。", $"يتطلب معرفة بدرجة {BestiaryKnowledgeGrade(grade)}.", $"Απαιτείται γνώση βαθμού {BestiaryKnowledgeGrade(grade)}.");
    /// <summary>
    /// Fallback for a map with no known name, showing its id instead: 42 gives "Unknown area (42)".
    /// </summary>
    public string BestiaryUnknownArea(long mapId) => Translate($"Unknown area ({mapId})", $"未知の地域 ({mapId})", $"未知区域（{mapId}）", $"منطقة مجهولة ({mapId})", $"Άγνωστη περιοχή ({mapId})");

    /// <summary>
    /// Map window labels. MapTitle also labels the game menu's map button.
    /// </summary>
    public string MapTitle => Translate("Map", "マップ", "地图", "الخريطة", "Χάρτης");
    public string MapMonsters => Translate("Monsters", "モンスター", "怪物", "الوحوش", "Τέρατα");
    public string MapProfile => Translate("Edition", "エディション", "版本", "الإصدار", "Έκδοση");
    public string MapLocation => Translate("Location", "位置", "位置", "الموقع", "Τοποθεσία");
    public string MapDuration => Translate("Respawn", "再出現", "刷新间隔", "إعادة الظهور", "Επανεμφάνιση");
}
