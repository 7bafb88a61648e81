/*
 * Supplies the settings window text and the key binding editor text, including a name for every
 * shortcut group and action. SettingsWindow passes its translated labels positionally to the
 * SettingsWindowText constructor, so the argument order must match that constructor's parameter
 * order. GetKeyBindingName gives numbered names to the belt slots and maps every other action
 * through a switch. Each Translate call gets English, Japanese, Chinese, Arabic and Greek wordings
 * in that order, and the switches throw ArgumentOutOfRangeException for unlisted values.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    /// <summary>
    /// A new instance on every read, worded in the current language.
    /// </summary>
    public SettingsWindowText SettingsWindow => new(
        Translate("Settings", "設定", "设置", "الإعدادات", "Ρυθμίσεις"),
        Translate("General", "一般", "常规", "عام", "Γενικά"),
        Translate("Sound", "サウンド", "声音", "الصوت", "Ήχος"),
        Translate("Game", "ゲーム", "游戏", "اللعبة", "Παιχνίδι"),
        Translate("Display", "画面", "显示", "العرض", "Οθόνη"),
        Translate("Interface", "インターフェース", "界面", "الواجهة", "Διεπαφή"),
        Translate("Playback", "再生", "播放", "التشغيل", "Αναπαραγωγή"),
        Translate("Effects", "効果音", "音效", "المؤثرات", "Εφέ"),
        Translate("Movement", "移動", "移动", "الحركة", "Κίνηση"),
        Translate("Name Labels", "名前表示", "名称显示", "تسميات الأسماء", "Ετικέτες ονομάτων"),
        Translate("Display mode", "表示モード", "显示模式", "وضع العرض", "Λειτουργία οθόνης"),
        Translate("Resolution", "解像度", "分辨率", "الدقة", "Ανάλυση"),
        Translate("Windowed", "ウィンドウ", "窗口化", "نافذة", "Σε παράθυρο"),
        Translate("Borderless fullscreen", "ボーダーレス全画面", "无边框全屏", "ملء الشاشة بلا حدود", "Πλήρης οθόνη χωρίς πλαίσιο"),
        Translate("Scene scaling", "画面の拡大縮小", "画面缩放", "تحجيم المشهد", "Κλιμάκωση σκηνής"),
        Translate("Preserve aspect ratio", "縦横比を維持", "保持宽高比", "الحفاظ على نسبة العرض إلى الارتفاع", "Διατήρηση αναλογίας"),
        Translate("Stretch to fill", "引き伸ばして表示", "拉伸填充", "تمديد لملء الشاشة", "Επέκταση για πλήρωση"),
        Translate("Music", "音楽", "音乐", "الموسيقى", "Μουσική"),
        Translate("System sounds", "システム音", "系统音效", "أصوات النظام", "Ήχοι συστήματος"),
        Translate("Monster effects", "モンスター効果音", "怪物音效", "مؤثرات الوحوش", "Εφέ τεράτων"),
        Translate("Player effects", "プレイヤー効果音", "玩家音效", "مؤثرات اللاعبين", "Εφέ παικτών"),
        Translate("Play sound in background", "バックグラウンドでも音を再生", "后台时播放声音", "تشغيل الصوت في الخلفية", "Ήχος στο παρασκήνιο"),
        Translate("Smooth movement", "なめらかな移動", "平滑移动", "حركة سلسة", "Ομαλή κίνηση"),
        Translate("Door re-entry protection", "ドア再進入防止", "传送门防重入", "الحماية من إعادة دخول الباب", "Προστασία επανεισόδου από πόρτα"),
        Translate("Always show monster names", "モンスター名を常に表示", "始终显示怪物名称", "إظهار أسماء الوحوش دائمًا", "Πάντα εμφάνιση ονομάτων τεράτων"),
        Translate("Always show player names", "プレイヤー名を常に表示", "始终显示玩家名称", "إظهار أسماء اللاعبين دائمًا", "Πάντα εμφάνιση ονομάτων παικτών"),
        Translate("Always show NPC names", "NPC名を常に表示", "始终显示NPC名称", "إظهار أسماء الشخصيات غير القابلة للعب دائمًا", "Πάντα εμφάνιση ονομάτων NPC"),
        Translate("Always show floor item names", "落ちているアイテム名を常に表示", "始终显示地面物品名称", "إظهار أسماء العناصر الأرضية دائمًا", "Πάντα εμφάνιση ονομάτων αντικειμένων εδάφους"),
        Translate("On", "オン", "开", "تشغيل", "Ναι"),
        Translate("Off", "オフ", "关", "إيقاف", "Όχι"),
        Translate("Language", "言語", "语言", "اللغة", "Γλώσσα"),
        Translate("Frame rate", "フレームレート", "帧率", "معدل الإطارات", "Ρυθμός καρέ"),
        Translate("VSync", "垂直同期", "垂直同步", "المزامنة العمودية", "Κατακόρυφος συγχρονισμός"),
        Translate("Unlimited", "無制限", "无限制", "غير محدود", "Απεριόριστο"),
        Translate("Restore Defaults", "初期設定に戻す", "恢复默认", "استعادة الافتراضيات", "Επαναφορά προεπιλογών"),
        Translate("Apply", "適用", "应用", "تطبيق", "Εφαρμογή"),
        Translate("Cancel", "キャンセル", "取消", "إلغاء", "Ακύρωση"),
        Translate("Download All", "すべてダウンロード", "全部下载", "تنزيل الكل", "Λήψη όλων"));

    /// <summary>
    /// A separate property rather than one of the SettingsWindowText arguments, so it is read on
    /// its own.
    /// </summary>
    public string SendDiagnosticReports => Translate("Send diagnostic reports", "診断レポートを送信", "发送诊断报告", "إرسال تقارير التشخيص", "Αποστολή αναφορών διάγνωσης");

    /// <summary>
    /// KeyBindingsOpen and KeyBindingsTitle share the same wording but are two properties, so the
    /// label that opens the editor and the editor's title can differ.
    /// </summary>
    public string KeyBindingsOpen => Translate("Key Bindings", "キー設定", "按键设置", "تعيينات المفاتيح", "Αντιστοιχίσεις πλήκτρων");
    public string KeyBindingsTitle => Translate("Key Bindings", "キー設定", "按键设置", "تعيينات المفاتيح", "Αντιστοιχίσεις πλήκτρων");
    /// <summary>
    /// The prompt shown while waiting for a key press; KeyBindingsUnsupported is the text for a
    /// pressed key that cannot be assigned.
    /// </summary>
    public string KeyBindingsPressKey => Translate("Press a key...", "キーを押してください...", "请按下按键...", "اضغط على مفتاح...", "Πατήστε ένα πλήκτρο...");
    public string KeyBindingsUnbound => Translate("Not set", "未設定", "未设置", "غير معيّن", "Χωρίς ρύθμιση");
    public string KeyBindingsUnsupported => Translate("That key cannot be assigned.", "そのキーは割り当てられません。", "该按键无法设置。", "لا يمكن تعيين هذا المفتاح.", "Αυτό το πλήκτρο δεν μπορεί να αντιστοιχιστεί.");
    /// <summary>
    /// Same English word as MarketplaceClear but with a different Japanese wording, so the two
    /// cannot be merged into one property.
    /// </summary>
    public string KeyBindingsClear => Translate("Clear", "解除", "清除", "مسح", "Εκκαθάριση");
    public string KeyBindingsReset => Translate("Reset", "リセット", "重置", "إعادة تعيين", "Επαναφορά");
    public string KeyBindingsResetAll => Translate("Reset All", "すべてリセット", "全部重置", "إعادة تعيين الكل", "Επαναφορά όλων");
    public string KeyBindingsSave => Translate("Save", "保存", "保存", "حفظ", "Αποθήκευση");
    /// <summary>
    /// Same wording as the Cancel label passed to SettingsWindowText, but kept separate for the key
    /// binding editor.
    /// </summary>
    public string KeyBindingsCancel => Translate("Cancel", "キャンセル", "取消", "إلغاء", "Ακύρωση");

    /// <summary>
    /// The key is shown as the catalog formats it, and the action by its translated name.
    /// </summary>
    public string GetKeyBindingsConflict(string key, string action) => Translate($"{key} is already used by {action}.", $"{key}は既に「{action}」に割り当てられています。", $"{key}已被“{action}”使用。", $"المفتاح {key} مستخدم بالفعل لـ {action}.", $"Το {key} χρησιμοποιείται ήδη για: {action}.");

    /// <summary>
    /// Four groups each get a label. Any other ClientShortcutGroup value throws
    /// ArgumentOutOfRangeException, so a new group needs an arm here before it can be shown.
    /// </summary>
    public string GetKeyBindingsGroup(ClientShortcutGroup group) => group switch
    {
        ClientShortcutGroup.Menus => Translate("Windows", "ウィンドウ", "窗口", "النوافذ", "Παράθυρα"),
        ClientShortcutGroup.Gameplay => Translate("Gameplay", "ゲームプレイ", "游戏操作", "اللعب", "Παιχνίδι"),
        ClientShortcutGroup.Belt => Translate("Belt", "ベルト", "快捷栏", "الحزام", "Ζώνη"),
        ClientShortcutGroup.System => Translate("System", "システム", "系统", "النظام", "Σύστημα"),
        _ => throw new ArgumentOutOfRangeException(nameof(group)),
    };

    /// <summary>
    /// Belt slots are numbered from 1 by their offset from BeltSlot1.
    /// </summary>
    public string GetKeyBindingName(ClientShortcutAction action)
    {
        // The comparison works on the enum's underlying numbers, so it relies on BeltSlot1 through
        // BeltSlot10 being declared with consecutive ascending values. Any action whose value lies
        // between those two would also be named as a belt slot.
        if (action >= ClientShortcutAction.BeltSlot1 && action <= ClientShortcutAction.BeltSlot10)
        {
            // Subtracting two enum values gives the difference of their underlying numbers, and
            // adding 1 makes the slot number 1-based. For example, BeltSlot3 minus BeltSlot1 is 2,
            // plus 1 gives slot 3; BeltSlot10 gives 10 when the slots are consecutive.
            int slot = action - ClientShortcutAction.BeltSlot1 + 1;
            // The slot number is printed without grouping; the Japanese and Chinese wordings
            // attach it with no space.
            return Translate($"Belt slot {slot}", $"ベルト{slot}", $"快捷栏{slot}", $"خانة الحزام {slot}", $"Θέση ζώνης {slot}");
        }
        // Actions outside the belt range map one by one. PatchNotes, Settings, MenuExitGame,
        // Rankings, HideInterface and Screenshot reuse other members of this record, so those
        // binding names follow whatever those members return. Any unlisted action throws
        // ArgumentOutOfRangeException, so a new ClientShortcutAction needs an arm here or a value
        // inside the belt range.
        return action switch
        {
            ClientShortcutAction.Inventory => Translate("Inventory", "持ち物", "背包", "الحقيبة", "Σακίδιο"),
            ClientShortcutAction.Character => Translate("Character", "キャラクター", "角色", "الشخصية", "Χαρακτήρας"),
            ClientShortcutAction.Magic => Translate("Skills", "スキル", "技能", "المهارات", "Δεξιότητες"),
            ClientShortcutAction.Belt => Translate("Belt", "ベルト", "快捷栏", "الحزام", "Ζώνη"),
            ClientShortcutAction.Storage => Translate("Storage", "倉庫", "仓库", "المخزن", "Αποθήκη"),
            ClientShortcutAction.Mount => Translate("Mount", "騎乗動物", "坐骑", "المطية", "Υποζύγιο"),
            ClientShortcutAction.DropFilter => Translate("Loot Filter", "ドロップフィルター", "拾取过滤", "مرشح الغنائم", "Φίλτρο λαφύρων"),
            ClientShortcutAction.Map => Translate("Map", "マップ", "地图", "الخريطة", "Χάρτης"),
            ClientShortcutAction.Bestiary => Translate("Bestiary", "モンスター図鑑", "怪物图鉴", "دليل الوحوش", "Θηριολογία"),
            ClientShortcutAction.Marketplace => Translate("Marketplace", "マーケット", "市场", "السوق", "Αγορά"),
            ClientShortcutAction.Trade => Translate("Trade", "取引", "交易", "التجارة", "Ανταλλαγή"),
            ClientShortcutAction.Group => Translate("Group", "グループ", "队伍", "المجموعة", "Ομάδα"),
            ClientShortcutAction.Guild => Translate("Guild", "ギルド", "行会", "النقابة", "Συντεχνία"),
            ClientShortcutAction.AutoSettings => Translate("Automatic Play Settings", "自動プレイ設定", "自动设置", "إعدادات اللعب التلقائي", "Ρυθμίσεις αυτόματου παιχνιδιού"),
            ClientShortcutAction.Tickets => Translate("Support Tickets", "サポートチケット", "客服工单", "تذاكر الدعم", "Αιτήματα υποστήριξης"),
            ClientShortcutAction.PatchNotes => PatchNotes,
            ClientShortcutAction.Settings => Settings,
            ClientShortcutAction.Menu => Translate("Menu", "メニュー", "菜单", "القائمة", "Μενού"),
            ClientShortcutAction.AutoHunting => Translate("Automatic hunting", "自動狩り", "自动狩猎", "الصيد التلقائي", "Αυτόματο κυνήγι"),
            ClientShortcutAction.AttackMode => Translate("Change attack mode", "攻撃モード切替", "切换攻击模式", "تغيير وضع الهجوم", "Αλλαγή τρόπου επίθεσης"),
            ClientShortcutAction.PetMode => Translate("Change pet mode", "ペットモード切替", "切换宠物模式", "تغيير وضع الرفيق", "Αλλαγή λειτουργίας κατοικιδίου"),
            ClientShortcutAction.RadarExpand => Translate("Expand radar", "レーダー拡大", "展开雷达", "توسيع الرادار", "Επέκταση ραντάρ"),
            ClientShortcutAction.PickUp => Translate("Pick up", "拾う", "拾取", "التقاط", "Συλλογή"),
            ClientShortcutAction.CharacterSelect => Translate("Character selection", "キャラクター選択", "角色选择", "اختيار الشخصية", "Επιλογή χαρακτήρα"),
            ClientShortcutAction.ExitGame => MenuExitGame,
            ClientShortcutAction.Mailbox => Translate("Mailbox", "メールボックス", "邮箱", "صندوق البريد", "Γραμματοκιβώτιο"),
            ClientShortcutAction.MountToggle => Translate("Mount / dismount", "騎乗 / 降りる", "上马 / 下马", "ركوب / ترجل", "Ίππευση / αφίππευση"),
            ClientShortcutAction.AutoRun => Translate("Auto run", "自動走行", "自动奔跑", "الجري التلقائي", "Αυτόματο τρέξιμο"),
            ClientShortcutAction.Companion => Translate("Companion", "仲間", "伙伴", "الرفيق", "Σύντροφος"),
            ClientShortcutAction.Rankings => Rankings,
            ClientShortcutAction.GameStore => Translate("Game Store", "ゲームストア", "游戏商城", "متجر اللعبة", "Κατάστημα παιχνιδιού"),
            ClientShortcutAction.HideInterface => HideInterface,
            ClientShortcutAction.Screenshot => Screenshot,
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }
}
