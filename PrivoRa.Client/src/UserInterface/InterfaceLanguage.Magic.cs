/*
 * Supplies the skill window's labels, the wording of each way a skill trains, the shortcut and
 * automatic-use settings, and the messages shown when a skill cannot be used. Most members are
 * fixed wordings handed to Translate in the shared five-language order. The members that take
 * parameters insert levels, counts, names or percentages into each language's own word order.
 * MagicAutoUseTrigger picks one of three wordings from percent and zeroSupported. MagicOnCooldown
 * turns milliseconds into whole seconds before wording its message.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string MagicTitle => Translate("Skills", "スキル", "技能", "المهارات", "Δεξιότητες");
    public string MagicAvailable => Translate("Available Skills", "習得可能なスキル", "可用技能", "المهارات المتاحة", "Διαθέσιμες δεξιότητες");
    /// <summary>
    /// MagicNoCategoryDefinitions words an empty tab such as Passive or Neutral. MagicNoDefinitions
    /// words a class that has no skills at all.
    /// </summary>
    public string MagicPassiveTab => Translate("Passive", "パッシブ", "被动", "سلبية", "Παθητικές");
    public string MagicNeutralTab => Translate("Neutral", "無属性", "无属性", "محايدة", "Ουδέτερες");
    public string MagicNoDefinitions => Translate("Your class has no skills yet.", "この職業にはまだスキルがありません。", "你的职业暂无技能。", "لا توجد مهارات لفئتك بعد.", "Η κλάση σας δεν έχει ακόμη δεξιότητες.");
    public string MagicNoCategoryDefinitions => Translate("No skills in this category.", "このカテゴリーにスキルはありません。", "该分类下没有技能。", "لا توجد مهارات في هذه الفئة.", "Καμία δεξιότητα σε αυτή την κατηγορία.");
    public string MagicSelectPrompt => Translate("Select a skill to see its details.", "スキルを選ぶと詳細が表示されます。", "选择技能以查看详情。", "اختر مهارة لعرض تفاصيلها.", "Επιλέξτε δεξιότητα για λεπτομέρειες.");
    public string MagicLevel(int level) => Translate($"Level {level}", $"レベル {level}", $"等级 {level}", $"المستوى {level}", $"Επίπεδο {level}");
    /// <summary>
    /// MagicLearnAt, MagicRequiredLevel and MagicNextLevelRequirement word a character level.
    /// MagicCurrentLevel words the skill's own level, so callers must pass the matching kind of
    /// level.
    /// </summary>
    public string MagicLearnAt(int level) => Translate($"Learn at level {level}", $"レベル{level}で習得", $"{level}级可学习", $"تُتعلم عند المستوى {level}", $"Μαθαίνεται στο επίπεδο {level}");
    public string MagicNotLearned => Translate("Not learned", "未習得", "未学习", "غير مُتعلمة", "Δεν έχει μαθευτεί");
    public string MagicLearned => Translate("Learned", "習得済み", "已学习", "مُتعلمة", "Έχει μαθευτεί");
    public string MagicActive => Translate("Active", "発動中", "生效中", "مفعّلة", "Ενεργή");
    public string MagicRequiredLevel(int level) => Translate($"Required level: {level}", $"必要レベル：{level}", $"需要等级：{level}", $"المستوى المطلوب: {level}", $"Απαιτούμενο επίπεδο: {level}");
    /// <summary>
    /// The name is inserted as given. The Japanese and Chinese wordings wrap it in their own
    /// brackets, 「」 and 《》, so the caller passes the bare name.
    /// </summary>
    public string MagicBookInstruction(string name, int level) => Translate($"Read the {name} book at level {level} or higher to learn this skill.", $"レベル{level}以上で「{name}」の書を読むと習得できます。", $"达到{level}级后阅读《{name}》技能书即可学习。", $"اقرأ كتاب {name} عند المستوى {level} أو أعلى لتتعلم هذه المهارة.", $"Διαβάστε το βιβλίο {name} στο επίπεδο {level} ή ανώτερο για να μάθετε τη δεξιότητα.");
    public string MagicCurrentLevel(int level) => Translate($"Skill level {level}", $"スキルレベル {level}", $"技能等级 {level}", $"مستوى المهارة {level}", $"Επίπεδο δεξιότητας {level}");
    /// <summary>
    /// Both values are long and formatted with N0 under the current culture. With an English
    /// culture, 12345 and 50000 read "Training 12,345 / 50,000".
    /// </summary>
    public string MagicExperience(long experience, long required) => Translate($"Training {experience:N0} / {required:N0}", $"熟練度 {experience:N0} / {required:N0}", $"熟练度 {experience:N0} / {required:N0}", $"التدريب {experience:N0} / {required:N0}", $"Εξάσκηση {experience:N0} / {required:N0}");
    public string MagicMaximumLevel => Translate("Maximum skill level", "最大スキルレベル", "技能已满级", "أقصى مستوى للمهارة", "Μέγιστο επίπεδο δεξιότητας");
    public string MagicNextLevelRequirement(int level) => Translate($"Next skill level requires character level {level}.", $"次のスキルレベルにはキャラクターレベル{level}が必要です。", $"下一技能等级需要角色等级{level}。", $"يتطلب مستوى المهارة التالي مستوى الشخصية {level}.", $"Το επόμενο επίπεδο απαιτεί επίπεδο χαρακτήρα {level}.");
    /// <summary>
    /// Each training text below words one rule by which a skill gains training. The caller chooses
    /// which one a skill shows, and MagicTrainingUnavailable covers a skill that does not train.
    /// </summary>
    public string MagicChargeTraining => Translate("Trains when a charged attack lands.", "チャージ攻撃が命中すると熟練度が上がります。", "蓄力攻击命中时提升熟练度。", "تتدرب عندما تصيب هجمة مشحونة.", "Εξασκείται όταν πετυχαίνει φορτισμένη επίθεση.");
    public string MagicFencingTraining => Translate("Trains when normal attacks hit the monster in front of you.", "正面のモンスターに通常攻撃を当てると熟練度が上がります。", "普通攻击命中正前方怪物时提升熟练度。", "تتدرب عندما تصيب الهجمات العادية الوحش أمامك.", "Εξασκείται όταν οι κανονικές επιθέσεις χτυπούν το τέρας μπροστά σας.");
    public string MagicSlayingTraining => Translate("Trains when your enhanced attacks hit monsters.", "強化攻撃がモンスターに命中すると熟練度が上がります。", "强化攻击命中怪物时提升熟练度。", "تتدرب عندما تصيب هجماتك المعززة الوحوش.", "Εξασκείται όταν οι ενισχυμένες επιθέσεις χτυπούν τέρατα.");
    public string MagicPotionTraining => Translate("Trains when you drink potions.", "ポーションを使うと熟練度が上がります。", "使用药水时提升熟练度。", "تتدرب عندما تشرب الجرعات.", "Εξασκείται όταν πίνετε φίλτρα.");
    public string MagicAttackModeTraining => Translate("Trains while the effect is active and you damage monsters.", "効果中にモンスターへダメージを与えると熟練度が上がります。", "效果生效期间对怪物造成伤害时提升熟练度。", "تتدرب أثناء نشاط التأثير عند إلحاق ضرر بالوحوش.", "Εξασκείται όσο είναι ενεργή και τραυματίζετε τέρατα.");
    public string MagicPassiveAttackTraining => Translate("Trains passively when your attacks damage monsters.", "攻撃でモンスターにダメージを与えると自動で熟練度が上がります。", "攻击伤害怪物时被动提升熟练度。", "تتدرب تلقائيًا عندما تضر هجماتك الوحوش.", "Εξασκείται παθητικά όταν οι επιθέσεις σας τραυματίζουν τέρατα.");
    public string MagicDashTraining => Translate("Trains when you dash.", "ダッシュすると熟練度が上がります。", "冲刺时提升熟练度。", "تتدرب عند الاندفاع.", "Εξασκείται όταν εφορμάτε.");
    public string MagicKillTraining => Translate("Trains when it defeats monsters.", "モンスターを倒すと熟練度が上がります。", "击杀怪物时提升熟练度。", "تتدرب عندما تقضي على الوحوش.", "Εξασκείται όταν νικά τέρατα.");
    public string MagicPetTraining => Translate("Trains when your pets fight monsters.", "ペットがモンスターと戦うと熟練度が上がります。", "宠物与怪物战斗时提升熟练度。", "تتدرب عندما تقاتل رفاقك المستدعاة الوحوش.", "Εξασκείται όταν τα κατοικίδιά σας πολεμούν τέρατα.");
    public string MagicCastTraining => Translate("Trains each time you cast it successfully.", "使用に成功するたびに熟練度が上がります。", "每次成功施放时提升熟练度。", "تتدرب في كل مرة تُلقيها بنجاح.", "Εξασκείται σε κάθε επιτυχή χρήση.");
    public string MagicTrainingUnavailable => Translate("This skill does not train.", "このスキルは熟練度が上がりません。", "该技能无法提升熟练度。", "هذه المهارة لا تتدرب.", "Αυτή η δεξιότητα δεν εξασκείται.");
    public string MagicShortcut => Translate("Shortcut", "ショートカット", "快捷键", "الاختصار", "Συντόμευση");
    public string MagicPressShortcut => Translate("Press a key...", "キーを押してください...", "请按键...", "اضغط على مفتاح...", "Πατήστε ένα πλήκτρο...");
    public string MagicUnassigned => Translate("Not set", "未設定", "未设置", "غير معيّن", "Χωρίς ρύθμιση");
    /// <summary>
    /// The window highlights the key names Ctrl, Esc and Backspace, so every language keeps them
    /// literally.
    /// </summary>
    public string MagicShortcutInputNote => Translate("Hold Ctrl for Ctrl+key. Esc cancels, Backspace clears.", "Ctrlを押しながらでCtrl+キー。Escで取消、Backspaceで解除。", "按住Ctrl可设为Ctrl+键。Esc取消，Backspace清除。", "اضغط Ctrl مع مفتاح لـ Ctrl+مفتاح. Esc للإلغاء وBackspace للمسح.", "Κρατήστε Ctrl για Ctrl+πλήκτρο. Esc για ακύρωση, Backspace για εκκαθάριση.");
    public string MagicAutoUse => Translate("Automatic use", "自動使用", "自动使用", "الاستخدام التلقائي", "Αυτόματη χρήση");
    /// <summary>
    /// MagicOn and MagicOff word the two states of the MagicAutoUse setting.
    /// </summary>
    public string MagicOn => Translate("On", "オン", "开", "تشغيل", "Ναι");
    public string MagicOff => Translate("Off", "オフ", "关", "إيقاف", "Όχι");
    public string MagicAutoUseNote => Translate("Used automatically whenever it is ready.", "使用可能になると自動で使います。", "就绪时自动使用。", "تُستخدم تلقائيًا كلما كانت جاهزة.", "Χρησιμοποιείται αυτόματα όποτε είναι έτοιμη.");
    /// <summary>
    /// At 0% the magic is used at once when the zero trigger is supported, and not automatically
    /// otherwise.
    /// </summary>
    public string MagicAutoUseTrigger(int percent, bool zeroSupported) => percent > 0
        ? Translate($"Use when health is below {percent}%", $"HPが{percent}%未満で使用", $"生命低于{percent}%时使用", $"تُستخدم عندما تقل الصحة عن {percent}%", $"Χρήση όταν η υγεία πέσει κάτω από {percent}%")
        : zeroSupported
            ? Translate("0%: use immediately", "0%：すぐに使用", "0%：立即使用", "0%: الاستخدام فورًا", "0%: άμεση χρήση")
            : Translate("0%: not used automatically", "0%：自動使用しない", "0%：不自动使用", "0%: لا تُستخدم تلقائيًا", "0%: χωρίς αυτόματη χρήση");

    public string MagicUnavailable => Translate("You cannot use that skill now.", "今はそのスキルを使えません。", "现在无法使用该技能。", "لا يمكنك استخدام هذه المهارة الآن.", "Δεν μπορείτε να χρησιμοποιήσετε αυτή τη δεξιότητα τώρα.");
    /// <summary>
    /// The skill name Cloak stays literal in every language instead of being translated.
    /// </summary>
    public string MagicCloakCombatUnavailable => Translate("You cannot use Cloak while in combat.", "戦闘中はCloakを使えません。", "战斗中无法使用Cloak。", "لا يمكنك استخدام Cloak أثناء القتال.", "Δεν μπορείτε να χρησιμοποιήσετε το Cloak σε μάχη.");
    public string MagicInvalidTarget => Translate("Invalid target.", "対象が無効です。", "目标无效。", "هدف غير صالح.", "Μη έγκυρος στόχος.");
    public string MagicInsufficientMana => Translate("Not enough mana.", "MPが足りません。", "法力不足。", "المانا غير كافية.", "Δεν υπάρχει αρκετή μάνα.");
    public string MagicInsufficientHealth => Translate("Not enough health.", "HPが足りません。", "生命不足。", "الصحة غير كافية.", "Δεν υπάρχει αρκετή υγεία.");
    /// <summary>
    /// The examples in the message (amulets, poison) are part of the wording in every language.
    /// </summary>
    public string MagicMissingMaterial => Translate("You lack the required item, such as amulets or poison.", "必要なアイテム（符や毒など）がありません。", "缺少所需物品（如符或毒药）。", "ينقصك العنصر المطلوب، مثل التعاويذ أو السم.", "Σας λείπει το απαιτούμενο αντικείμενο, όπως φυλαχτά ή δηλητήριο.");
    /// <summary>
    /// Remaining time is rounded up to whole seconds, so 1 ms still reads as one second.
    /// </summary>
    public string MagicOnCooldown(int milliseconds)
    {
        // Negative input is clamped to zero. The arithmetic is done in long so that adding 999
        // cannot overflow near int.MaxValue. The sum is then divided by 1000, rounding up: 1 ms
        // gives 1, 1000 gives 1, 1001 gives 2, and 0 or -50 gives 0. The largest result, 2147484,
        // fits back into int.
        int seconds = (int)((Math.Max(0L, milliseconds) + 999L) / 1000L);
        return Translate($"Skill not ready ({seconds}s left).", $"スキルはまだ使えません（残り{seconds}秒）。", $"技能冷却中（剩余{seconds}秒）。", $"المهارة غير جاهزة (متبقٍ {seconds}ث).", $"Η δεξιότητα δεν είναι έτοιμη (απομένουν {seconds}δ).");
    }
    public string MagicDescriptionTitle => Translate("Description", "説明", "说明", "الوصف", "Περιγραφή");
}
