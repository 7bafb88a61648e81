/*
 * Turns game enums and numbers into interface text for the record's current Locale: names for item
 * kinds, classes, item restrictions, stats and elements, plus durations, death-screen wording and
 * character-selection status text. Most labels go through Translate, which picks one of five
 * strings by the Locale value and throws InvalidOperationException for any other locale. Each enum
 * switch throws ArgumentOutOfRangeException for values it does not list. Some labels are borrowed
 * from slot names or other members of the record, so one rename changes every place that shares
 * it. The static stat formatters ignore Locale and format digits with the thread's current
 * culture.
 */
using System.Runtime.CompilerServices;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// Several item kinds reuse the label of their equipment slot, so renaming a slot also renames
    /// the item kind. Both armour kinds are shown with the Armour slot label. Enum values not
    /// listed here throw ArgumentOutOfRangeException, so each new ItemType needs a case.
    /// </summary>
    public string ItemTypeName(ItemType type) => type switch
    {
        ItemType.None => Translate("None", "なし", "无", "لا شيء", "Κανένα"),
        ItemType.Weapon => EquipmentSlotName(EquipmentSlot.Weapon),
        ItemType.MaleArmour => EquipmentSlotName(EquipmentSlot.Armour),
        ItemType.FemaleArmour => EquipmentSlotName(EquipmentSlot.Armour),
        ItemType.Helmet => EquipmentSlotName(EquipmentSlot.Helmet),
        ItemType.Necklace => EquipmentSlotName(EquipmentSlot.Necklace),
        ItemType.Bracelet => Translate("Bracelet", "腕輪", "手镯", "سوار", "Βραχιόλι"),
        ItemType.Ring => Translate("Ring", "指輪", "戒指", "خاتم", "Δαχτυλίδι"),
        ItemType.Amulet => EquipmentSlotName(EquipmentSlot.Amulet),
        ItemType.Belt => EquipmentSlotName(EquipmentSlot.Belt),
        ItemType.Boots => EquipmentSlotName(EquipmentSlot.Boots),
        ItemType.Trinket => Translate("Trinket", "小物", "饰物", "حلية", "Μπιχλιμπίδι"),
        ItemType.Light => EquipmentSlotName(EquipmentSlot.Light),
        ItemType.Stone => EquipmentSlotName(EquipmentSlot.Stone),
        ItemType.Poison => EquipmentSlotName(EquipmentSlot.Poison),
        ItemType.Artifact => Translate("Artifact", "遺物", "神器", "أثر", "Τεχνούργημα"),
        ItemType.Soul => Translate("Soul", "魂", "灵魂", "روح", "Ψυχή"),
        ItemType.Consumable => Translate("Consumable", "消耗品", "消耗品", "مستهلك", "Αναλώσιμο"),
        ItemType.Book => Translate("Book", "書物", "书籍", "كتاب", "Βιβλίο"),
        ItemType.Scroll => Translate("Scroll", "巻物", "卷轴", "لفافة", "Πάπυρος"),
        ItemType.Gem => Translate("Gem", "宝石", "宝石", "جوهرة", "Πετράδι"),
        ItemType.Material => Translate("Material", "素材", "材料", "مادة", "Υλικό"),
        ItemType.Ore => Translate("Ore", "鉱石", "矿石", "خام", "Μετάλλευμα"),
        ItemType.Meat => Translate("Meat", "肉", "肉", "لحم", "Κρέας"),
        ItemType.Collectable => Translate("Collectable", "収集品", "收藏品", "مقتنى", "Συλλεκτικό"),
        ItemType.DarkStone => Translate("Dark Stone", "暗黒石", "暗黑石", "حجر الظلام", "Σκοτεινός λίθος"),
        ItemType.HorseArmour => Translate("Horse Armour", "馬鎧", "马甲", "درع الحصان", "Πανοπλία αλόγου"),
        ItemType.Flower => Translate("Flower", "花", "花", "زهرة", "Λουλούδι"),
        ItemType.Emblem => EquipmentSlotName(EquipmentSlot.Emblem),
        ItemType.Pickaxe => "Pickaxe",
        ItemType.CompanionBag => CompanionBag,
        ItemType.CompanionHead => CompanionEquipmentSlotName(CompanionEquipmentSlot.Head),
        ItemType.CompanionBack => CompanionEquipmentSlotName(CompanionEquipmentSlot.Back),
        ItemType.Shield => Translate("Shield", "盾", "盾牌", "درع", "Ασπίδα"),
        ItemType.System => Translate("System Item", "システム品", "系统物品", "عنصر النظام", "Αντικείμενο συστήματος"),
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Takes a single CharacterClass value, unlike ItemClassNames, which takes flags. Any value
    /// other than the four listed classes throws. The strings are the same as in ItemClassNames, so
    /// a change to one must be copied to the other.
    /// </summary>
    public string ClassName(CharacterClass value) => value switch
    {
        CharacterClass.Warrior => Translate("Warrior", "戦士", "战士", "محارب", "Πολεμιστής"),
        CharacterClass.Wizard => Translate("Wizard", "魔法使い", "法师", "ساحر", "Μάγος"),
        CharacterClass.Taoist => Translate("Taoist", "道士", "道士", "طاوي", "Ταοϊστής"),
        CharacterClass.Assassin => Translate("Assassin", "暗殺者", "刺客", "قاتل", "Δολοφόνος"),
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Builds a list of allowed classes from a flags value, always in the order Warrior, Wizard,
    /// Taoist, Assassin. For example, Warrior|Taoist in en-GB becomes "Warrior / Taoist". Set bits
    /// other than these four are ignored.
    /// </summary>
    public string ItemClassNames(CharacterClassFlags classes)
    {
        // The list starts empty, so when none of the four flags is set, the method returns an
        // empty string.
        List<string> names = [];
        // Each class gets its own independent if, so several flags can each add a name.
        if (classes.HasFlag(CharacterClassFlags.Warrior)) names.Add(Translate("Warrior", "戦士", "战士", "محارب", "Πολεμιστής"));
        if (classes.HasFlag(CharacterClassFlags.Wizard)) names.Add(Translate("Wizard", "魔法使い", "法师", "ساحر", "Μάγος"));
        if (classes.HasFlag(CharacterClassFlags.Taoist)) names.Add(Translate("Taoist", "道士", "道士", "طاوي", "Ταοϊστής"));
        if (classes.HasFlag(CharacterClassFlags.Assassin)) names.Add(Translate("Assassin", "暗殺者", "刺客", "قاتل", "Δολοφόνος"));
        // The " / " separator is the same in every locale. Join places it only between names, so a
        // single class has no separator.
        return string.Join(" / ", names);
    }

    /// <summary>
    /// The value must be exactly one of the listed members. Any other value throws
    /// ArgumentOutOfRangeException. The CannotRefine text is one fixed English string, returned
    /// unchanged for every locale.
    /// </summary>
    public string ItemRestrictionName(ItemRestrictions restriction) => restriction switch
    {
        ItemRestrictions.CannotSell => Translate("Cannot be sold", "売却不可", "不可出售", "لا يمكن بيعه", "Δεν πωλείται"),
        ItemRestrictions.CannotRepair => Translate("Cannot be repaired", "修理不可", "不可修理", "لا يمكن إصلاحه", "Δεν επισκευάζεται"),
        ItemRestrictions.CannotStore => Translate("Cannot be stored", "保管不可", "不可存放", "لا يمكن تخزينه", "Δεν αποθηκεύεται"),
        ItemRestrictions.CannotTrade => Translate("Cannot be traded", "取引不可", "不可交易", "لا يمكن تداوله", "Δεν ανταλλάσσεται"),
        ItemRestrictions.CannotDrop => Translate("Cannot be dropped", "廃棄不可", "不可丢弃", "لا يمكن إسقاطه", "Δεν απορρίπτεται"),
        ItemRestrictions.CannotRemove => Translate("Cannot be removed", "取り外し不可", "不可卸下", "لا يمكن نزعه", "Δεν αφαιρείται"),
        ItemRestrictions.CannotMarket => Translate("Cannot be listed", "出品不可", "不可上架", "لا يمكن عرضه", "Δεν καταχωρίζεται"),
        ItemRestrictions.BreaksOnDeath => Translate("Breaks on death", "死亡時に破損", "死亡时损坏", "ينكسر عند الموت", "Σπάει στον θάνατο"),
        ItemRestrictions.CannotRefine => "Cannot be refined or dismantled",
        _ => throw new ArgumentOutOfRangeException(nameof(restriction)),
    };

    /// <summary>
    /// Each Min/Max pair maps to one short label such as "AC", so a caller showing a range uses one
    /// label for both ends. HP, MP and several other labels are fixed English strings for every
    /// locale. Light reuses the Light equipment slot label. The elemental stats go through
    /// ElementalStatName. Any unlisted StatType throws.
    /// </summary>
    public string StatName(StatType type) => type switch
    {
        StatType.Health => "HP",
        StatType.Mana => "MP",
        StatType.MinAC or StatType.MaxAC => "AC",
        StatType.MinAMC or StatType.MaxAMC => "AMC",
        StatType.MinDC or StatType.MaxDC => "DC",
        StatType.MinMC or StatType.MaxMC => "MC",
        StatType.MinSC or StatType.MaxSC => "SC",
        StatType.Accuracy => Translate("Accuracy", "命中", "准确", "الدقة", "Ακρίβεια"),
        StatType.Agility => Translate("Agility", "敏捷", "敏捷", "الرشاقة", "Ευκινησία"),
        StatType.CompanionInventorySize => CompanionInventorySlots,
        StatType.InventorySlots => Translate("Inventory slots", "所持枠", "背包栏位", "خانات الحقيبة", "Θέσεις αποθήκης"),
        StatType.AttackSpeed => Translate("Attack speed", "攻撃速度", "攻击速度", "سرعة الهجوم", "Ταχύτητα επίθεσης"),
        StatType.MiningSpeed => "Mining speed",
        StatType.GemDurability => "Gem durability",
        StatType.PoisonResistance => "Poison resistance",
        StatType.MagicResistance => "Magic resistance",
        StatType.SlowAttack => "Slowing attack",
        StatType.PoisonAttack => "Poison attack",
        StatType.CompanionHunger => CompanionHunger,
        StatType.CompanionExperienceRate => Translate("Companion experience rate", "仲間の経験値速度", "伙伴经验速度", "معدل خبرة الرفيق", "Ρυθμός εμπειρίας συντρόφου"),
        StatType.Comfort => Translate("Comfort", "快適さ", "舒适度", "الراحة", "Άνεση"),
        StatType.ExperienceRate => Translate("Experience rate", "経験値速度", "经验速度", "معدل الخبرة", "Ρυθμός εμπειρίας"),
        StatType.DropRate => Translate("Drop rate", "ドロップ率", "掉落率", "معدل الغنائم", "Πιθανότητα αντικειμένων"),
        StatType.SkillExperienceRate => "Skill experience rate",
        StatType.CompanionExperienceRateBonus => "Companion experience bonus",
        StatType.BestiaryKnowledgeRate => "Bestiary Knowledge rate",
        StatType.GoldRate => Translate("Gold rate", "ゴールド率", "金币率", "معدل الذهب", "Ποσοστό χρυσού"),
        StatType.CriticalChance => Translate("Critical chance", "会心率", "暴击率", "فرصة الضربة الحرجة", "Πιθανότητα κρίσιμου χτυπήματος"),
        StatType.Luck => Translate("Luck", "運", "幸运", "الحظ", "Τύχη"),
        StatType.Carry => Translate("Carry", "積載量", "负重", "الحمولة", "Φορτίο"),
        StatType.Weight => Translate("Weight", "重量", "重量", "الوزن", "Βάρος"),
        StatType.Bless => Translate("Bless", "祝福", "祝福", "البركة", "Ευλογία"),
        StatType.Light => EquipmentSlotName(EquipmentSlot.Light),
        StatType.RFChargeRate => Translate("Cooldown", "再使用時間", "冷却时间", "وقت الانتظار", "Χρόνος αναμονής"),
        StatType.PickupRadius => Translate("Pickup radius", "取得範囲", "拾取范围", "نطاق الالتقاط", "Ακτίνα συλλογής"),
        StatType.DurationMilliseconds => Translate("Duration", "持続時間", "持续时间", "المدة", "Διάρκεια"),
        StatType.FragmentStrength => Translate("Strength", "強度", "强度", "القوة", "Αντοχή"),
        StatType.PKPoints => Translate("PK points", "PKポイント", "PK点数", "نقاط PK", "Πόντοι PK"),
        StatType.RefineDurability => "Refined durability",
        StatType.RefinedCapChanceIncrease => "Maximum refine chance",
        StatType.ItemFragmentDrop => "Fragment chance bonus",
        StatType.RefineAffinity => "Refined element",
        StatType.FireAttack => ElementalStatName(CombatElement.Fire, true),
        StatType.IceAttack => ElementalStatName(CombatElement.Ice, true),
        StatType.LightningAttack => ElementalStatName(CombatElement.Lightning, true),
        StatType.WindAttack => ElementalStatName(CombatElement.Wind, true),
        StatType.HolyAttack => ElementalStatName(CombatElement.Holy, true),
        StatType.DarkAttack => ElementalStatName(CombatElement.Dark, true),
        StatType.PhantomAttack => ElementalStatName(CombatElement.Phantom, true),
        StatType.FireResistance => ElementalStatName(CombatElement.Fire, false),
        StatType.IceResistance => ElementalStatName(CombatElement.Ice, false),
        StatType.LightningResistance => ElementalStatName(CombatElement.Lightning, false),
        StatType.WindResistance => ElementalStatName(CombatElement.Wind, false),
        StatType.HolyResistance => ElementalStatName(CombatElement.Holy, false),
        StatType.DarkResistance => ElementalStatName(CombatElement.Dark, false),
        StatType.PhantomResistance => ElementalStatName(CombatElement.Phantom, false),
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Static and independent of Locale: N0 and P0 use the current culture's separators.
    /// AttackSpeed is first converted by CombatRules.GetPlayerAttackSpeedBonusPercent. The listed
    /// rate stats show the raw amount with a percent sign, so 25 becomes "25%". For MiningSpeed, if
    /// SwingMilliseconds returned 1000, then 1500 / 1000 - 1 = 0.5 and P0 shows 50% followed by "
    /// faster". A result of 1500 shows 0%. Every other stat is a plain N0 number.
    /// </summary>
    public static string FormatStatValue(StatType type, int amount) => type switch
    {
        StatType.AttackSpeed => $"{CombatRules.GetPlayerAttackSpeedBonusPercent(amount):N0}%",
        StatType.DropRate or StatType.GoldRate or StatType.CriticalChance or StatType.ExperienceRate
            or StatType.SkillExperienceRate or StatType.CompanionExperienceRateBonus or StatType.BestiaryKnowledgeRate => $"{amount:N0}%",
        StatType.MiningSpeed => $"{1500d / MiningRules.SwingMilliseconds(amount) - 1d:P0} faster",
        _ => amount.ToString("N0"),
    };

    /// <summary>
    /// Shows a change with an explicit sign using the custom format "+#;-#;0": 3 becomes "+3", -2
    /// becomes "-2" and 0 becomes "0". This format adds no group separators. AttackSpeed multiplies
    /// by 5 first, so 3 becomes "+15%". The checked context throws OverflowException if amount * 5
    /// leaves the int range. MiningSpeed has no sign and reuses the value text from
    /// FormatStatValue.
    /// </summary>
    public static string FormatStatModifier(StatType type, int amount) => type switch
    {
        StatType.AttackSpeed => $"{checked(amount * 5):+#;-#;0}%",
        StatType.DropRate or StatType.GoldRate or StatType.CriticalChance or StatType.ExperienceRate
            or StatType.SkillExperienceRate or StatType.CompanionExperienceRateBonus or StatType.BestiaryKnowledgeRate => $"{amount:+#;-#;0}%",
        StatType.MiningSpeed => FormatStatValue(type, amount),
        _ => amount.ToString("+#;-#;0"),
    };

    /// <summary>
    /// Picks the largest unit that divides the time exactly, checking days, then hours, then
    /// minutes. Otherwise it falls back to whole seconds. In en-GB, 7,200,000 ms is a whole number
    /// of hours but not of days, so it becomes "2 Hours". 90,000 ms is not a whole number of
    /// minutes, so it becomes "90 Seconds".
    /// </summary>
    public string FormatDuration(int milliseconds)
    {
        // Widening to long before Math.Abs means int.MinValue can be negated without Math.Abs
        // throwing OverflowException.
        long amount = Math.Abs((long)milliseconds);
        // The sign is kept apart and put back in front at the end. This way each unit test works
        // on a positive amount, and -60,000 ms becomes "-1 Minute".
        string signature = milliseconds < 0 ? "-" : string.Empty;
        string value;
        // The amount >= unit check stops zero from matching the day branch, since 0 % 86,400,000
        // is 0. Zero falls through to seconds and becomes "0 Seconds".
        if (amount >= 86400000L && amount % 86400000L == 0)
        {
            value = FormatDurationUnit(amount / 86400000L, DurationUnit.Day);
        }
        else if (amount >= 3600000L && amount % 3600000L == 0)
        {
            value = FormatDurationUnit(amount / 3600000L, DurationUnit.Hour);
        }
        else if (amount >= 60000L && amount % 60000L == 0)
        {
            value = FormatDurationUnit(amount / 60000L, DurationUnit.Minute);
        }
        else
        {
            // Leftover times are rounded to the nearest second, with halves rounded up: 1,500 ms
            // becomes 2 seconds and 400 ms becomes 0 seconds.
            value = FormatDurationUnit((long)Math.Round(amount / 1000d, MidpointRounding.AwayFromZero), DurationUnit.Second);
        }
        // The minus sign goes before the number in every locale, including ar-SA.
        return signature + value;
    }

    /// <summary>
    /// Writes the number with N0 in the current culture, then adds a unit word for the Locale.
    /// en-GB, ar-SA and el-GR put a space between them. ja-JP and zh-CN do not. Any other locale
    /// throws InvalidOperationException.
    /// </summary>
    private string FormatDurationUnit(long amount, DurationUnit unit)
    {
        string text;
        // The switch uses exact string matches, so the Locale strings must match Translate's cases
        // character for character.
        switch (Locale)
        {
            case "en-GB":
                {
                    // The constructor's numbers give the handler a sizing hint: one literal
                    // character (the space) and two formatted parts.
                    DefaultInterpolatedStringHandler en = new(1, 2);
                    en.AppendFormatted(amount, "N0");
                    en.AppendLiteral(" ");
                    string singular = unit switch
                    {
                        DurationUnit.Second => "Second",
                        DurationUnit.Minute => "Minute",
                        DurationUnit.Hour => "Hour",
                        DurationUnit.Day => "Day",
                        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
                    };
                    string plural = unit switch
                    {
                        DurationUnit.Second => "Seconds",
                        DurationUnit.Minute => "Minutes",
                        DurationUnit.Hour => "Hours",
                        DurationUnit.Day => "Days",
                        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
                    };
                    // Only an amount of exactly 1 takes the singular, so 0 and 2 both use the
                    // plural: "0 Seconds", "1 Second".
                    en.AppendFormatted(amount == 1 ? singular : plural);
                    // ToStringAndClear builds the string and returns the handler's pooled buffer,
                    // so the handler must not be used again afterwards.
                    text = en.ToStringAndClear();
                    break;
                }
            case "ja-JP":
                {
                    // The literal length is 0 because the unit word follows the number directly,
                    // with no space.
                    DefaultInterpolatedStringHandler ja = new(0, 2);
                    ja.AppendFormatted(amount, "N0");
                    ja.AppendFormatted(unit switch
                    {
                        DurationUnit.Second => "秒",
                        DurationUnit.Minute => "分",
                        DurationUnit.Hour => "時間",
                        DurationUnit.Day => "日",
                        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
                    });
                    text = ja.ToStringAndClear();
                    break;
                }
            case "zh-CN":
                {
                    DefaultInterpolatedStringHandler zh = new(0, 2);
                    zh.AppendFormatted(amount, "N0");
                    zh.AppendFormatted(unit switch
                    {
                        DurationUnit.Second => "秒",
                        DurationUnit.Minute => "分钟",
                        DurationUnit.Hour => "小时",
                        DurationUnit.Day => "天",
                        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
                    });
                    text = zh.ToStringAndClear();
                    break;
                }
            case "ar-SA":
                {
                    // Same layout as en-GB: the number, one space, then the unit word.
                    DefaultInterpolatedStringHandler ar = new(1, 2);
                    ar.AppendFormatted(amount, "N0");
                    ar.AppendLiteral(" ");
                    // As in the other branches, only an amount of exactly 1 takes the singular
                    // word. Every other count uses the second form.
                    string arUnit = unit switch
                    {
                        DurationUnit.Second => amount == 1 ? "ثانية" : "ثوانٍ",
                        DurationUnit.Minute => amount == 1 ? "دقيقة" : "دقائق",
                        DurationUnit.Hour => amount == 1 ? "ساعة" : "ساعات",
                        DurationUnit.Day => amount == 1 ? "يوم" : "أيام",
                        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
                    };
                    ar.AppendFormatted(arUnit);
                    text = ar.ToStringAndClear();
                    break;
                }
            case "el-GR":
                {
                    DefaultInterpolatedStringHandler el = new(1, 2);
                    el.AppendFormatted(amount, "N0");
                    el.AppendLiteral(" ");
                    string elUnit = unit switch
                    {
                        DurationUnit.Second => amount == 1 ? "δευτερόλεπτο" : "δευτερόλεπτα",
                        DurationUnit.Minute => amount == 1 ? "λεπτό" : "λεπτά",
                        DurationUnit.Hour => amount == 1 ? "ώρα" : "ώρες",
                        DurationUnit.Day => amount == 1 ? "ημέρα" : "ημέρες",
                        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
                    };
                    el.AppendFormatted(elUnit);
                    text = el.ToStringAndClear();
                    break;
                }
            // Any Locale outside the five above throws here, before any unit text is built.
            default:
                throw new InvalidOperationException("The interface language locale is unsupported.");
        }
        return text;
    }

    /// <summary>
    /// Static, so it always returns the English element name, whatever the Locale.
    /// ElementDisplayName gives the translated name.
    /// </summary>
    public static string ElementName(CombatElement element) => element switch
    {
        CombatElement.Fire => "Fire",
        CombatElement.Ice => "Ice",
        CombatElement.Lightning => "Lightning",
        CombatElement.Wind => "Wind",
        CombatElement.Holy => "Holy",
        CombatElement.Dark => "Dark",
        CombatElement.Phantom => "Phantom",
        _ => throw new ArgumentOutOfRangeException(nameof(element)),
    };

    /// <summary>
    /// The translated element name for the current Locale. Any unlisted CombatElement throws.
    /// </summary>
    public string ElementDisplayName(CombatElement element) => element switch
    {
        CombatElement.Fire => Translate("Fire", "火", "火", "نار", "Φωτιά"),
        CombatElement.Ice => Translate("Ice", "氷", "冰", "جليد", "Πάγος"),
        CombatElement.Lightning => Translate("Lightning", "雷", "雷", "برق", "Αστραπή"),
        CombatElement.Wind => Translate("Wind", "風", "风", "ريح", "Άνεμος"),
        CombatElement.Holy => Translate("Holy", "聖", "圣", "مقدس", "Ιερό"),
        CombatElement.Dark => Translate("Dark", "闇", "暗", "ظلام", "Σκότος"),
        CombatElement.Phantom => Translate("Phantom", "幻", "幻", "طيف", "Φάντασμα"),
        _ => throw new ArgumentOutOfRangeException(nameof(element)),
    };

    /// <summary>
    /// Joins the English element word from ElementName, a space, and the translated word for Attack
    /// or Resistance. In ja-JP the element word therefore stays in English, followed by the
    /// Japanese word for Attack.
    /// </summary>
    private string ElementalStatName(CombatElement element, bool attack)
        => ElementName(element) + " " + (attack
            ? Translate("Attack", "攻撃", "攻击", "هجوم", "Επίθεση")
            : Translate("Resistance", "耐性", "抗性", "مقاومة", "Αντίσταση"));

    /// <summary>
    /// The argument order is English, Japanese, Chinese, Arabic, Greek, matching en-GB, ja-JP,
    /// zh-CN, ar-SA, el-GR. Swapping two arguments at a call site shows the wrong language, and the
    /// compiler cannot catch it.
    /// </summary>
    private string Translate(string english, string japanese, string chinese, string arabic, string greek) => Locale switch
    {
        "en-GB" => english,
        "ja-JP" => japanese,
        "zh-CN" => chinese,
        "ar-SA" => arabic,
        "el-GR" => greek,
        _ => throw new InvalidOperationException("The interface language locale is unsupported."),
    };

    /// <summary>
    /// Uses its own locale switch rather than Translate, but with the same five locales and the
    /// same exception for any other.
    /// </summary>
    public string DeathTitle => Locale switch
    {
        "en-GB" => "You Died",
        "ja-JP" => "死亡しました",
        "zh-CN" => "你已死亡",
        "ar-SA" => "لقد مت",
        "el-GR" => "Πέθανες",
        _ => throw new InvalidOperationException("The interface language locale is unsupported."),
    };

    public string Respawn => Locale switch
    {
        "en-GB" => "Respawn",
        "ja-JP" => "復活",
        "zh-CN" => "复活",
        "ar-SA" => "إحياء",
        "el-GR" => "Αναβίωση",
        _ => throw new InvalidOperationException("The interface language locale is unsupported."),
    };

    /// <summary>
    /// The seconds count goes into the text without N0 or a singular/plural choice, so 1 gives the
    /// same wording pattern as 30.
    /// </summary>
    public string AutoRespawn(int seconds) => Locale switch
    {
        "en-GB" => $"Automatic respawn in {seconds} seconds.",
        "ja-JP" => $"{seconds} 秒後に自動で復活します。",
        "zh-CN" => $"将在 {seconds} 秒后自动复活。",
        "ar-SA" => $"إحياء تلقائي خلال {seconds} ثانية.",
        "el-GR" => $"Αυτόματη αναβίωση σε {seconds} δευτερόλεπτα.",
        _ => throw new InvalidOperationException("The interface language locale is unsupported."),
    };

    /// <summary>
    /// Maps each ClientLanguage to the record's matching static member. An unlisted language throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static InterfaceLanguage From(ClientLanguage language) => language switch
    {
        ClientLanguage.English => English,
        ClientLanguage.Japanese => Japanese,
        ClientLanguage.SimplifiedChinese => SimplifiedChinese,
        ClientLanguage.Arabic => Arabic,
        ClientLanguage.Greek => Greek,
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    /// <summary>
    /// Maps a selection status to text held in other members of this record. CharacterInUse shows
    /// the takeover title, StartPointUnavailable reads through the CharacterCreationWindow member,
    /// and None shows the general character-selection label.
    /// </summary>
    public string Get(SelectionStatus status) => status switch
    {
        SelectionStatus.EnteringGame => EnteringGame,
        SelectionStatus.CharacterUnavailable => CharacterUnavailable,
        SelectionStatus.CharacterInUse => CharacterTakeoverTitle,
        SelectionStatus.ActionsDisabled => CharacterActionsDisabled,
        SelectionStatus.StartPointUnavailable => CharacterCreationWindow.StartPointUnavailable,
        SelectionStatus.None => CharacterSelection,
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    /// <summary>
    /// Computed on every read through Translate, so the text follows the current Locale and throws
    /// the same way for an unsupported one.
    /// </summary>
    public string SavedAccounts => Translate("Saved accounts", "保存したアカウント", "已保存的账号", "الحسابات المحفوظة", "Αποθηκευμένοι λογαριασμοί");
    public string ForgetAccount => Translate("Forget", "削除", "忘记", "نسيان", "Αφαίρεση");
}
