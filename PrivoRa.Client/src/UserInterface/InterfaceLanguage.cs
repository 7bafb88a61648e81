/*
 * Supplies the player-facing text for rankings, observation, guilds, groups, support tickets, the
 * game menu, trading, inspection, Hermit allocation and the bestiary. Apart from the throwing
 * arms, nearly every member hands Translate five renderings in a fixed order (English, Japanese,
 * Chinese, Arabic, Greek) and returns its result. The exceptions are the Health and Mana arms of
 * HermitNextReward and the abbreviations in HermitAllocationName. Properties are
 * expression-bodied, so their text is rebuilt on every read instead of being stored. Enum-taking
 * methods map each listed value to its text and throw ArgumentOutOfRangeException for anything
 * else. Numbers and names are spliced into all five strings before Translate runs, so every
 * language shows the same values.
 */
using System;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.UserInterface;

internal sealed partial record InterfaceLanguage
{
    public string RankingLoading => Translate("Loading rankings...", "ランキングを読み込み中...", "正在加载排名...", "جارٍ تحميل التصنيفات...", "Φόρτωση κατάταξης...");
    public string RankingPrevious => Translate("Previous", "前へ", "上一页", "السابق", "Προηγούμενο");
    public string RankingNext => Translate("Next", "次へ", "下一页", "التالي", "Επόμενο");
    /// <summary>
    /// The page number is inserted exactly as passed, with no offset added, so page 3 yields "Page
    /// 3" in the English slot.
    /// </summary>
    public string RankingPage(int page) => Translate($"Page {page}", $"ページ {page}", $"第 {page} 页", $"الصفحة {page}", $"Σελίδα {page}");
    public string RankingRank => Translate("Rank", "順位", "排名", "الترتيب", "Θέση");
    public string RankingExperience => Translate("Experience", "経験値", "经验", "الخبرة", "Εμπειρία");
    /// <summary>
    /// The "60s" window appears only as label text in each language; changing the window length
    /// means editing all five strings.
    /// </summary>
    public string RankingRecentDamage => Translate("Damage (60s)", "ダメージ (60秒)", "伤害 (60秒)", "الضرر (60ث)", "Ζημιά (60δ)");
    public string RankingObserve => Translate("Observe", "観戦", "观察", "مشاهدة", "Παρακολούθηση");
    public string StopWatching => Translate("Stop Watching", "観戦を終了", "停止观看", "إيقاف المشاهدة", "Διακοπή παρακολούθησης");
    public string ObservableLabel => Translate("Observable", "観戦許可", "允许观察", "قابل للمشاهدة", "Παρατηρήσιμος");
    public string ObservablePermission => Translate("Allow Observation", "観戦を許可", "允许观察", "السماح بالمشاهدة", "Να επιτρέπεται παρακολούθηση");
    /// <summary>
    /// ObservableReward builds its own on/off words, so editing these two properties does not
    /// change that line.
    /// </summary>
    public string ObservableOn => Translate("On", "オン", "开", "تشغيل", "Ναι");
    public string ObservableOff => Translate("Off", "オフ", "关", "إيقاف", "Όχι");
    public string ObservableInGameOnly => Translate("Available while playing", "プレイ中のみ利用可能", "仅游戏中可用", "متاح أثناء اللعب", "Διαθέσιμο κατά το παιχνίδι");
    public string ObservableSafeZoneOnly => Translate("Change in a safe zone", "安全地帯で変更", "请在安全区更改", "غيّره في منطقة آمنة", "Αλλαγή σε ασφαλή ζώνη");
    public string ObservablePreferenceReady => Translate("Controls who may watch you", "観戦できる相手を制御", "控制谁可以观看您", "يتحكم بمن يمكنه مشاهدتك", "Ελέγχει ποιος μπορεί να σας παρακολουθεί");
    public string ObservationDisabled => Translate("Observation is disabled", "観戦は無効です", "观察功能已禁用", "المشاهدة معطلة", "Η παρακολούθηση είναι απενεργοποιημένη");
    /// <summary>
    /// Each of the three percentages is written after a literal "+", whatever its sign. For
    /// example, (true, 10, 5, 0) gives "Observation On: EXP +10%, Items +5%, Gold +0%" in the
    /// English slot.
    /// </summary>
    public string ObservableReward(bool observable, int experience, int drop, int gold)
    {
        // All five variants are interpolated before Translate is called, so each one carries the
        // same flag and numbers; the flag chooses only the on/off word inside each language.
        var en = $"Observation {(observable ? "On" : "Off")}: EXP +{experience}%, Items +{drop}%, Gold +{gold}%";
        var ja = $"観戦 {(observable ? "オン" : "オフ")}: EXP +{experience}%、アイテム +{drop}%、ゴールド +{gold}%";
        var zh = $"观察{(observable ? "开启" : "关闭")}：经验 +{experience}%，物品 +{drop}%，金币 +{gold}%";
        var ar = $"المشاهدة {(observable ? "مفعّلة" : "متوقفة")}: الخبرة +{experience}%، العناصر +{drop}%، الذهب +{gold}%";
        var el = $"Παρακολούθηση {(observable ? "ενεργή" : "ανενεργή")}: EXP +{experience}%, αντικείμενα +{drop}%, χρυσός +{gold}%";
        // The locals are passed in the same positional order as every other member.
        return Translate(en, ja, zh, ar, el);
    }

    public string GuildLeaderTag => Translate("Leader", "リーダー", "会长", "القائد", "Αρχηγός");
    public string GuildCreatedLabel => Translate("Created", "作成日", "创建于", "أنشئت", "Δημιουργήθηκε");
    public string GuildLeftNotice => Translate("You have left the guild.", "ギルドを脱退しました。", "您已退出行会。", "لقد غادرت النقابة.", "Αποχωρήσατε από τη συντεχνία.");
    public string GuildKickedNotice => Translate("You were kicked from the guild.", "ギルドから除名されました。", "您已被踢出行会。", "تم طردك من النقابة.", "Αποβληθήκατε από τη συντεχνία.");
    public string GuildDisbandedNotice => Translate("The guild was disbanded.", "ギルドは解散されました。", "行会已解散。", "تم حل النقابة.", "Η συντεχνία διαλύθηκε.");
    public string GuildInviteTitle => Translate("Guild Invitation", "ギルド招待", "行会邀请", "دعوة نقابة", "Πρόσκληση συντεχνίας");
    /// <summary>
    /// Word order differs per language, so the names are placed separately in each string instead
    /// of sharing one template. A null guild or inviter becomes empty text under both concatenation
    /// and interpolation, so nothing throws here.
    /// </summary>
    public string GuildInviteText(string guild, string inviter) => Translate(inviter + " invites you to join " + guild + ".", inviter + "が" + guild + "に招待しています。", inviter + "邀请您加入" + guild + "。", inviter + " يدعوك للانضمام إلى " + guild + ".", $"Ο {inviter} σας προσκαλεί στη συντεχνία {guild}.");
    public string GuildAddMember => Translate("Add Member", "メンバー追加", "添加成员", "إضافة عضو", "Προσθήκη μέλους");
    public string GuildColumnName => Translate("Name", "名前", "名称", "الاسم", "Όνομα");
    public string GuildColumnClass => Translate("Class", "職業", "职业", "الفئة", "Κλάση");
    public string GuildColumnLevel => Translate("Level", "レベル", "等级", "المستوى", "Επίπεδο");
    public string GuildColumnTitle => Translate("Title", "肩書き", "头衔", "اللقب", "Τίτλος");
    public string GuildColumnStatus => Translate("Status", "状態", "状态", "الحالة", "Κατάσταση");
    public string GuildTitleInvalid => Translate("The guild title is invalid.", "肩書きが無効です。", "头衔无效。", "اللقب غير صالح.", "Ο τίτλος δεν είναι έγκυρος.");
    public string GuildSelectMemberPrompt => Translate("Select a member.", "メンバーを選択してください。", "请选择一位成员。", "اختر عضوًا.", "Επιλέξτε ένα μέλος.");
    /// <summary>
    /// Both numbers are shown as given, with no check that used stays within capacity. For example,
    /// (12, 40) gives "Storage 12/40".
    /// </summary>
    public string GuildStorageLabel(int used, int capacity) => Translate($"Storage {used}/{capacity}", $"倉庫 {used}/{capacity}", $"仓库 {used}/{capacity}", $"المخزن {used}/{capacity}", $"Αποθήκη {used}/{capacity}");
    public string GuildStorageNoAccess => Translate("You cannot store or take items.", "アイテムの出し入れはできません。", "您无法存取物品。", "لا يمكنك تخزين أو أخذ العناصر.", "Δεν μπορείτε να αποθηκεύσετε ή να πάρετε αντικείμενα.");

    /// <summary>
    /// Only the six listed permission values have text. Any other value, such as one cast from an
    /// unlisted integer, throws ArgumentOutOfRangeException, so each new permission needs its own
    /// arm.
    /// </summary>
    public string GuildPermissionName(GuildPermissions permission) => permission switch
    {
        GuildPermissions.EditNotice => Translate("Edit notice", "お知らせ編集", "编辑公告", "تعديل الإعلان", "Επεξεργασία ανακοίνωσης"),
        GuildPermissions.AddMember => Translate("Invite members", "メンバー招待", "邀请成员", "دعوة الأعضاء", "Πρόσκληση μελών"),
        GuildPermissions.RemoveMember => Translate("Kick members", "メンバー除名", "踢出成员", "طرد الأعضاء", "Αποβολή μελών"),
        GuildPermissions.EditMember => Translate("Edit members", "メンバー編集", "编辑成员", "تعديل الأعضاء", "Επεξεργασία μελών"),
        GuildPermissions.StoreItem => Translate("Store items", "アイテム預入", "存入物品", "تخزين العناصر", "Αποθήκευση αντικειμένων"),
        GuildPermissions.TakeItem => Translate("Take items", "アイテム引出", "取出物品", "أخذ العناصر", "Λήψη αντικειμένων"),
        _ => throw new ArgumentOutOfRangeException(nameof(permission)),
    };

    /// <summary>
    /// The count and limit are shown unformatted as "count/limit"; for example, (3, 5) gives
    /// "Members 3/5".
    /// </summary>
    public string GroupMembersLabel(int count, int limit) => Translate($"Members {count}/{limit}", $"メンバー {count}/{limit}", $"成员 {count}/{limit}", $"الأعضاء {count}/{limit}", $"Μέλη {count}/{limit}");
    public string GroupInvitePrompt => Translate("Invite a player to form a group.", "プレイヤーを招待してグループを作りましょう。", "邀请玩家组成队伍。", "ادعُ لاعبًا لتكوين مجموعة.", "Προσκαλέστε έναν παίκτη για να σχηματίσετε ομάδα.");
    public string GroupAllowInvites => Translate("Allow group invites", "グループ招待を許可", "允许队伍邀请", "السماح بدعوات المجموعة", "Να επιτρέπονται προσκλήσεις ομάδας");
    /// <summary>
    /// The flag chooses between two complete Translate calls, so each state keeps its own wording
    /// per language rather than reusing ObservableOn or ObservableOff.
    /// </summary>
    public string GroupInvitesLabel(bool allowed) => allowed
        ? Translate("Invites: On", "招待：許可", "邀请：开", "الدعوات: مفعلة", "Προσκλήσεις: Ναι")
        : Translate("Invites: Off", "招待：拒否", "邀请：关", "الدعوات: معطلة", "Προσκλήσεις: Όχι");
    public string GroupRowHint => Translate("Right-click inspects · middle-click travels", "右クリック：詳細 ・ 中クリック：移動", "右键查看 · 中键前往", "زر أيمن: فحص · زر أوسط: انتقال", "Δεξί κλικ: εξέταση · μεσαίο κλικ: μετάβαση");
    public string GroupLeave => Translate("Leave Group", "グループを脱退", "退出队伍", "مغادرة المجموعة", "Αποχώρηση από την ομάδα");
    public string GroupInviteTitle => Translate("Group Invitation", "グループ招待", "队伍邀请", "دعوة مجموعة", "Πρόσκληση ομάδας");
    /// <summary>
    /// The inviter name is concatenated into each language's own word order; the Greek form uses a
    /// masculine article and possessive whatever the inviter.
    /// </summary>
    public string GroupInviteText(string inviter) => Translate(inviter + " invites you to join their group.", inviter + "がグループに招待しています。", inviter + "邀请您加入队伍。", inviter + " يدعوك للانضمام إلى مجموعته.", "Ο " + inviter + " σας προσκαλεί στην ομάδα του.");

    /// <summary>
    /// Six categories are mapped; an unlisted value throws ArgumentOutOfRangeException.
    /// </summary>
    public string TicketCategoryName(TicketCategory category) => category switch
    {
        TicketCategory.Bug => Translate("Bug", "バグ", "错误", "خلل", "Σφάλμα"),
        TicketCategory.GeneralIssue => Translate("General Issue", "一般的な問題", "一般问题", "مشكلة عامة", "Γενικό ζήτημα"),
        TicketCategory.Refund => Translate("Refund", "返金", "退款", "استرداد", "Επιστροφή χρημάτων"),
        TicketCategory.LostItem => Translate("Lost Item", "紛失アイテム", "丢失物品", "عنصر مفقود", "Χαμένο αντικείμενο"),
        TicketCategory.ReportPlayer => Translate("Report Player", "プレイヤー報告", "举报玩家", "الإبلاغ عن لاعب", "Αναφορά παίκτη"),
        TicketCategory.Other => Translate("Other", "その他", "其他", "أخرى", "Άλλο"),
        _ => throw new ArgumentOutOfRangeException(nameof(category)),
    };

    /// <summary>
    /// Six ticket states are mapped; any value outside them throws ArgumentOutOfRangeException.
    /// </summary>
    public string TicketStatusName(TicketStatus status) => status switch
    {
        TicketStatus.Open => Translate("Open", "受付中", "开启", "مفتوحة", "Ανοικτό"),
        TicketStatus.GMReplied => Translate("GM Replied", "GM返信済み", "GM已回复", "رد مدير اللعبة", "Απάντησε GM"),
        TicketStatus.PlayerReplied => Translate("Player Replied", "プレイヤー返信済み", "玩家已回复", "رد اللاعب", "Απάντησε παίκτης"),
        TicketStatus.InProgress => Translate("In Progress", "対応中", "处理中", "قيد المعالجة", "Σε εξέλιξη"),
        TicketStatus.Resolved => Translate("Resolved", "解決済み", "已解决", "محلولة", "Επιλύθηκε"),
        TicketStatus.Closed => Translate("Closed", "クローズ", "已关闭", "مغلقة", "Έκλεισε"),
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    public string MenuExitGame => Translate("Exit Game", "ゲーム終了", "退出游戏", "الخروج من اللعبة", "Έξοδος από το παιχνίδι");
    public string HideInterface => Translate("Hide interface", "UIを非表示", "隐藏界面", "إخفاء الواجهة", "Απόκρυψη διεπαφής");
    public string Screenshot => Translate("Take screenshot", "スクリーンショットを撮影", "截图", "التقاط لقطة شاشة", "Λήψη στιγμιότυπου");
    /// <summary>
    /// The path is appended verbatim after each language's prefix, with no shortening or escaping.
    /// </summary>
    public string ScreenshotSaved(string path) => Translate("Screenshot saved: " + path, "スクリーンショットを保存しました: " + path, "截图已保存：" + path, "تم حفظ لقطة الشاشة: " + path, "Το στιγμιότυπο αποθηκεύτηκε: " + path);
    /// <summary>
    /// The message names the Pictures folder in every language, so it describes only saving into
    /// that folder.
    /// </summary>
    public string ScreenshotFailed => Translate("The screenshot could not be saved. Check that your Pictures folder is writable and has free space.", "スクリーンショットを保存できませんでした。ピクチャフォルダーへの書き込み権限と空き容量を確認してください。", "无法保存截图。请检查图片文件夹是否可写且有足够空间。", "تعذر حفظ لقطة الشاشة. تحقق من إمكانية الكتابة في مجلد الصور ومن توفر مساحة خالية.", "Δεν ήταν δυνατή η αποθήκευση του στιγμιότυπου. Ελέγξτε ότι ο φάκελος Εικόνες είναι εγγράψιμος και έχει ελεύθερο χώρο.");
    public string MenuUnavailable => Translate("Not available yet", "まだ利用できません", "尚不可用", "غير متاح بعد", "Δεν είναι ακόμη διαθέσιμο");
    public string PlayerMenuInspect => Translate("Inspect", "調べる", "查看", "فحص", "Επιθεώρηση");
    public string PlayerMenuWhisper => Translate("Whisper", "ささやく", "私聊", "همس", "Ψίθυρος");
    public string PlayerMenuInviteToGuild => Translate("Invite to Guild", "ギルドに招待", "邀请加入行会", "دعوة إلى النقابة", "Πρόσκληση σε συντεχνία");
    public string PlayerMenuInviteToGroup => Translate("Invite to Group", "グループに招待", "邀请加入队伍", "دعوة إلى المجموعة", "Πρόσκληση σε ομάδα");
    public string PlayerMenuTrade => Translate("Trade", "取引", "交易", "تجارة", "Ανταλλαγή");
    public string PlayerMenuAddFriend => Translate("Add Friend", "フレンド追加", "添加好友", "إضافة صديق", "Προσθήκη φίλου");
    public string TradeTitle => Translate("Trade", "取引", "交易", "التجارة", "Ανταλλαγή");
    public string TradeAllowRequests => Translate("Allow Trade Requests", "取引リクエストを許可", "允许交易请求", "السماح بطلبات التجارة", "Να επιτρέπονται αιτήματα ανταλλαγής");
    public string TradeIdleHint => Translate("Right-click a visible player, then choose Trade.", "画面内のプレイヤーを右クリックし、「取引」を選びます。", "右键点击视野内的玩家，然后选择“交易”。", "انقر بزر الفأرة الأيمن على لاعب ظاهر، ثم اختر التجارة.", "Κάντε δεξί κλικ σε έναν ορατό παίκτη και επιλέξτε Ανταλλαγή.");
    public string TradeIdleStatus => Translate("No trade is active.", "取引は進行していません。", "当前没有交易。", "لا توجد تجارة نشطة.", "Δεν υπάρχει ενεργή ανταλλαγή.");
    public string TradeInvitationTitle => Translate("Trade Invitation", "取引の招待", "交易邀请", "دعوة تجارة", "Πρόσκληση ανταλλαγής");
    /// <summary>
    /// The Arabic string puts the verb before the inviter's name, unlike the English pattern.
    /// </summary>
    public string TradeInvitationText(string inviter) => Translate(inviter + " wants to trade with you.", inviter + "が取引を希望しています。", inviter + "想与您交易。", "يريد " + inviter + " التجارة معك.", "Ο παίκτης " + inviter + " θέλει να ανταλλάξει μαζί σας.");
    public string TradeConfirm => Translate("Confirm", "確定", "确认", "تأكيد", "Επιβεβαίωση");
    public string TradeConfirmed => Translate("Confirmed", "確定済み", "已确认", "تم التأكيد", "Επιβεβαιώθηκε");
    public string TradeEditing => Translate("Editing offer", "提示を編集中", "正在编辑报价", "تعديل العرض", "Επεξεργασία προσφοράς");
    public string TradeAmountTitle => Translate("Trade Amount", "取引数量", "交易数量", "كمية التجارة", "Ποσότητα ανταλλαγής");
    /// <summary>
    /// The item name is inserted as given, with no plural form, in every language.
    /// </summary>
    public string TradeAmountPrompt(string itemName) => Translate("How many " + itemName + " do you want to offer?", itemName + "をいくつ提示しますか？", "您想提供多少个" + itemName + "？", "كم من " + itemName + " تريد عرضه؟", "Πόσα " + itemName + " θέλετε να προσφέρετε;");
    public string TradeOfferAction => Translate("Offer", "提示", "提供", "عرض", "Προσφορά");
    /// <summary>
    /// Nine close reasons are mapped, Completed included, so the same method words both successful
    /// and failed endings; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public string TradeClosedReason(TradeCloseReason reason) => reason switch
    {
        TradeCloseReason.Cancelled => Translate("The trade was cancelled.", "取引はキャンセルされました。", "交易已取消。", "تم إلغاء التجارة.", "Η ανταλλαγή ακυρώθηκε."),
        TradeCloseReason.Declined => Translate("The trade invitation was declined.", "取引の招待は拒否されました。", "交易邀请已被拒绝。", "تم رفض دعوة التجارة.", "Η πρόσκληση ανταλλαγής απορρίφθηκε."),
        TradeCloseReason.Expired => Translate("The trade invitation expired.", "取引の招待は期限切れです。", "交易邀请已过期。", "انتهت صلاحية دعوة التجارة.", "Η πρόσκληση ανταλλαγής έληξε."),
        TradeCloseReason.PartnerUnavailable => Translate("The other player is unavailable.", "相手のプレイヤーは利用できません。", "对方玩家不可用。", "اللاعب الآخر غير متاح.", "Ο άλλος παίκτης δεν είναι διαθέσιμος."),
        TradeCloseReason.OutOfRange => Translate("Trade ended because you can no longer see each other.", "お互いが見えなくなったため、取引が終了しました。", "由于双方已不在彼此视野内，交易已结束。", "انتهت التجارة لأنكما لم تعودا تريان بعضكما.", "Η ανταλλαγή έληξε επειδή δεν βλέπετε πλέον ο ένας τον άλλον."),
        TradeCloseReason.InventoryFull => Translate("The trade could not fit in an inventory.", "取引アイテムを持ち物に収められません。", "交易物品无法放入物品栏。", "تعذر استيعاب عناصر التجارة في الحقيبة.", "Τα αντικείμενα δεν χωρούν σε μία αποθήκη."),
        TradeCloseReason.GoldUnavailable => Translate("The offered Gold is no longer available.", "提示したGoldが不足しています。", "提供的金币已不足。", "الذهب المعروض لم يعد متاحًا.", "Το προσφερόμενο Gold δεν είναι πλέον διαθέσιμο."),
        TradeCloseReason.OfferInvalid => Translate("The trade offer is no longer valid.", "取引の提示が無効になりました。", "交易报价已失效。", "عرض التجارة لم يعد صالحًا.", "Η προσφορά ανταλλαγής δεν είναι πλέον έγκυρη."),
        TradeCloseReason.Completed => Translate("Trade completed.", "取引が完了しました。", "交易完成。", "اكتملت التجارة.", "Η ανταλλαγή ολοκληρώθηκε."),
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };
    public string InspectTitle => Translate("Inspect", "調べる", "查看", "فحص", "Επιθεώρηση");
    public string InspectNoGuild => Translate("No guild", "ギルドなし", "无行会", "بلا نقابة", "Χωρίς συντεχνία");
    public string StatsTitle => Translate("Stats", "能力値", "属性", "الإحصاءات", "Στατιστικά");
    public string HermitTitle => Translate("Hermit", "ハーミット", "修行", "الناسك", "Ερημίτης");
    public string HermitBonusTitle => Translate("Hermit bonuses", "ハーミットボーナス", "修行加成", "مكافآت الناسك", "Μπόνους Ερημίτη");
    public string HermitElement => Translate("Element", "属性", "元素", "العنصر", "Στοιχείο");
    /// <summary>
    /// The level 40 is part of the text in all five strings and is not read from any value here.
    /// </summary>
    public string HermitUnlocksAtLevel40 => Translate("Unlocks at level 40.", "レベル40で解放されます。", "达到40级后解锁。", "يُفتح عند المستوى 40.", "Ξεκλειδώνει στο επίπεδο 40.");
    public string HermitNoPoints => Translate("No Hermit points available.", "使用可能なハーミットポイントがありません。", "没有可用的修行点数。", "لا توجد نقاط ناسك متاحة.", "Δεν υπάρχουν διαθέσιμοι πόντοι Ερημίτη.");
    /// <summary>
    /// The count of seven elements is written literally here and again in the Element arm of
    /// HermitNextReward; the two must agree.
    /// </summary>
    public string HermitElementRandomNotice => Translate("Element rolls: all 7 equally; duplicates possible.", "属性抽選：7属性は同確率、重複あり。", "元素抽取：7种元素等概率，可重复。", "رميات العنصر: 7 عناصر بالتساوي وقد تتكرر.", "Στοιχειακές ζαριές: 7 ισότιμα, με επαναλήψεις.");
    public string HermitConfirmEachAllocation => Translate("Confirm each allocation", "割り振りごとに確認", "每次分配前确认", "تأكيد كل تخصيص", "Επιβεβαίωση κάθε κατανομής");
    public string HermitConfirmationTitle => Translate("Confirm Hermit allocation", "ハーミット割り振りの確認", "确认修行分配", "تأكيد تخصيص الناسك", "Επιβεβαίωση κατανομής Ερημίτη");
    /// <summary>
    /// The N0 format groups thousands using the current culture, not the language Translate picks.
    /// For example, under an English culture 1234 spent and 5 unspent gives "Spent: 1,234
    /// Unspent: 5".
    /// </summary>
    public string HermitPointBalance(int spent, int unspent) => Translate($"Spent: {spent:N0}    Unspent: {unspent:N0}", $"使用済み: {spent:N0}    未使用: {unspent:N0}", $"已用：{spent:N0}    未用：{unspent:N0}", $"المصروف: {spent:N0}    المتاح: {unspent:N0}", $"Ξοδεμένα: {spent:N0}    Διαθέσιμα: {unspent:N0}");
    /// <summary>
    /// HermitAllocationName is called once per language; an unlisted type throws
    /// ArgumentOutOfRangeException before Translate is reached.
    /// </summary>
    public string HermitConfirmationPrompt(HermitAllocationType type) => Translate("Spend one point on " + HermitAllocationName(type) + "?", HermitAllocationName(type) + "に1ポイント使いますか？", "要为" + HermitAllocationName(type) + "花费1点吗？", "هل تريد إنفاق نقطة على " + HermitAllocationName(type) + "؟", "Να ξοδευτεί ένας πόντος σε " + HermitAllocationName(type) + ";");
    /// <summary>
    /// Types are grouped by what a point raises. AC and AMC raise both minimum and maximum, while
    /// DC, MC and SC raise only the maximum. For example, (DC, 2) gives "+2 maximum DC" in the
    /// English slot and (AC, 1) gives "+1 minimum and maximum AC".
    /// </summary>
    public string HermitNextReward(HermitAllocationType type, int amount) => type switch
    {
        HermitAllocationType.AC or HermitAllocationType.AMC => Translate($"+{amount:N0} minimum and maximum {HermitAllocationName(type)}", $"{HermitAllocationName(type)} 最小・最大 +{amount:N0}", $"{HermitAllocationName(type)} 最小值和最大值 +{amount:N0}", $"+{amount:N0} للحدين الأدنى والأقصى لـ {HermitAllocationName(type)}", $"+{amount:N0} ελάχιστο και μέγιστο {HermitAllocationName(type)}"),
        HermitAllocationType.DC or HermitAllocationType.MC or HermitAllocationType.SC => Translate($"+{amount:N0} maximum {HermitAllocationName(type)}", $"{HermitAllocationName(type)} 最大 +{amount:N0}", $"{HermitAllocationName(type)} 最大值 +{amount:N0}", $"+{amount:N0} للحد الأقصى لـ {HermitAllocationName(type)}", $"+{amount:N0} μέγιστο {HermitAllocationName(type)}"),
        HermitAllocationType.Health or HermitAllocationType.Mana => $"+{amount:N0} {HermitAllocationName(type)}",
        HermitAllocationType.Element => Translate($"{amount:N0} × random +1 (all 7)", $"{amount:N0} × ランダム +1（全7属性）", $"{amount:N0} × 随机 +1（全部7种）", $"{amount:N0} × \u200F+1 عشوائي (كل العناصر السبعة)", $"{amount:N0} × τυχαίο +1 (και στα 7)"),
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };
    /// <summary>
    /// Returns the stat abbreviations unchanged for every language. Element alone is localized,
    /// through the HermitElement property, so prompts that include this name translate it only for
    /// that type.
    /// </summary>
    private string HermitAllocationName(HermitAllocationType type) => type switch
    {
        HermitAllocationType.AC => "AC",
        HermitAllocationType.AMC => "AMC",
        HermitAllocationType.Health => "HP",
        HermitAllocationType.Mana => "MP",
        HermitAllocationType.DC => "DC",
        HermitAllocationType.MC => "MC",
        HermitAllocationType.SC => "SC",
        HermitAllocationType.Element => HermitElement,
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };
    public string BestiaryTitle => Translate("Bestiary", "モンスター図鑑", "怪物图鉴", "دليل الوحوش", "Θηριολογία");
    public string BestiaryAutoTarget => Translate("Auto target", "自動対象", "自动目标", "الاستهداف التلقائي", "Αυτόματος στόχος");
    /// <summary>
    /// Three target modes are mapped; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public string BestiaryAutoTargetMode(MonsterAutoTargetMode mode) => mode switch
    {
        MonsterAutoTargetMode.Normal => Translate("Normal", "通常", "普通", "عادي", "Κανονικό"),
        MonsterAutoTargetMode.Avoid => Translate("Avoid", "回避", "避开", "تجنّب", "Αποφυγή"),
        MonsterAutoTargetMode.Ignore => Translate("Ignore", "無視", "忽略", "تجاهل", "Αγνόηση"),
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };
    public string BestiaryAllProfiles => Translate("All", "すべて", "全部", "الكل", "Όλα");
    public string BestiarySearch => Translate("Search", "検索", "搜索", "بحث", "Αναζήτηση");
    /// <summary>
    /// The count uses N0, so digit grouping follows the current culture; for example, 1500 gives
    /// "Unknown Monsters (1,500)" under an English culture.
    /// </summary>
    public string BestiaryUnknownMonsters(int count) => Translate($"Unknown Monsters ({count:N0})", $"未確認モンスター ({count:N0})", $"未知怪物（{count:N0}）", $"وحوش مجهولة ({count:N0})", $"Άγνωστα τέρατα ({count:N0})");
    public string BestiaryUnknownDescription => Translate("Defeat these monsters to discover their names and reveal their records.", "これらのモンスターを倒すと、名前と記録が明らかになります。", "击败这些怪物以发现它们的名称并显示记录。", "اهزم هذه الوحوش لاكتشاف أسمائها وكشف سجلاتها.", "Νικήστε αυτά τα τέρατα για να ανακαλύψετε τα ονόματά τους και να αποκαλυφθούν οι καταγραφές τους.");
    public string BestiaryNoMatches => Translate("No matching monsters.", "一致するモンスターはいません。", "没有匹配的怪物。", "لا توجد وحوش مطابقة.", "Δεν βρέθηκαν τέρατα.");
    /// <summary>
    /// Shown when no monster is selected, as opposed to BestiaryNoMatches, which covers a search
    /// that finds nothing.
    /// </summary>
    public string BestiaryNoSelection => Translate("Select a monster to view its record.", "モンスターを選択して記録を表示します。", "选择怪物以查看记录。", "اختر وحشاً لعرض سجله.", "Επιλέξτε ένα τέρας για να δείτε την καταγραφή του.");
    public string BestiaryKnowledge => Translate("Knowledge", "知識", "知识", "المعرفة", "Γνώση");
}
