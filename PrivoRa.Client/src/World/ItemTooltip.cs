/*
 * Builds and draws a hover tooltip for one inventory item. Each time the item, the language or the
 * item-set data changes, the item is turned into a TooltipPresentation of localized rows. Each
 * Draw call then places a fixed-width panel beside the pointer, measures labels and the
 * description if they are flagged dirty, and renders the text through a texture cache. GetHeight
 * must add the same section order and gaps that DrawContent walks, because the footer is anchored
 * to the panel's bottom edge rather than following the content. The text styles belong to this
 * object: they are replaced together on a language change and released with the cache in Dispose.
 */
using System.Numerics;
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Holds at most one item at a time. Set, SetLanguage and RefreshItemSet rebuild its presentation
/// and mark measurements dirty, and Draw does nothing while no item is set.
/// </summary>
internal sealed class ItemTooltip : IDisposable
{
    /// <summary>
    /// Fixed panel width. Rows and dividers use the panel width minus 40 (two Paddings), which is
    /// 312, and EnsureMeasurements derives the label column limits from this value.
    /// </summary>
    private const float Width = 352;
    private const float Padding = 20;
    /// <summary>
    /// Vertical offset of the first divider, below the name, the subtitles and the icon frame (the
    /// frame ends at 58 + 80 = 138 from the top).
    /// </summary>
    private const float HeaderHeight = 150;
    private const float IconSize = 80;
    /// <summary>
    /// Height of a durability block: a 19-high text row, plus a 6-high bar drawn 20 below the row
    /// top, so the bar ends at 26 and leaves 8 to spare.
    /// </summary>
    private const float DurabilityHeight = 34;
    /// <summary>
    /// Footer space below the footer divider for the value row only. GetFooterHeight adds one more
    /// row when a cooldown is shown.
    /// </summary>
    private const float ValueFooterHeight = 52;
    private const float ValueIconWidth = 18;
    private const float ValueIconHeight = 14;
    private const float ValueIconGap = 5;
    private const float SectionHeadingHeight = 22;
    private const float RowHeight = 19;
    private const float SectionGap = 5;
    private const float PointerGap = 12;
    /// <summary>
    /// Lower bound for the shared label column. EnsureMeasurements clamps the measured width
    /// between this and 352 − 40 − 6 − 120 = 186, so the value column keeps at least
    /// MinimumValueWidth.
    /// </summary>
    private const float MinimumLabelWidth = 92;
    private const float MinimumValueWidth = 120;
    private const float LabelMeasurementPadding = 2;
    private const float ColumnGap = 6;
    /// <summary>
    /// Width reserved for a stat's own value. Any added value in parentheses takes the rest of the
    /// value column.
    /// </summary>
    private const float AttributeValueWidth = 76;
    private readonly ItemTextureCatalog _textures;
    /// <summary>
    /// Called by ItemSetId during CreatePresentation, and its result is baked into the
    /// presentation, so RefreshItemSet is needed for a changed result to show.
    /// </summary>
    private readonly Func<long, ItemSetDefinition?> _findItemSet;
    /// <summary>
    /// Holds the rendered text content. It is invalidated whenever the item, the language or the
    /// set data changes.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _nameStyle;
    /// <summary>
    /// Used instead of the 22-point name style when the name does not fit its slot on one line.
    /// </summary>
    private UiTextStyle _compactNameStyle;
    private UiTextStyle _subtitleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _valueStyle;
    private UiTextStyle _descriptionStyle;
    private ItemTooltipItem? _item;
    private TooltipPresentation? _presentation;
    /// <summary>
    /// Wrapped height of a book description, set by EnsureMeasurements and read by both GetHeight
    /// and DrawContent.
    /// </summary>
    private float _descriptionHeight;
    /// <summary>
    /// Width of the label column shared by every row and by the gold icon position. It matches the
    /// current presentation only after EnsureMeasurements has run.
    /// </summary>
    private float _labelWidth = MinimumLabelWidth;
    /// <summary>
    /// Set by every change of text or styles, so the next Draw measures again before laying out.
    /// </summary>
    private bool _measurementsDirty = true;

    /// <summary>
    /// Builds the styles from the starting language. No item is shown until Set is called.
    /// </summary>
    public ItemTooltip(UiRasterizer renderer, InterfaceLanguage language, ItemTextureCatalog textures,
        Func<long, ItemSetDefinition?> findItemSet)
    {
        _language = language;
        _textures = textures;
        _findItemSet = findItemSet;
        (_nameStyle, _compactNameStyle, _subtitleStyle, _sectionStyle, _labelStyle, _valueStyle, _descriptionStyle) = CreateStyles(renderer, language);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // New styles are created before the old ones are disposed, so an exception while creating
        // them leaves the current styles in place.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_nameStyle, _compactNameStyle, _subtitleStyle, _sectionStyle, _labelStyle, _valueStyle, _descriptionStyle) = styles;
        _language = language;
        // The rows hold already-localized strings, so the presentation is rebuilt in the new
        // language.
        _presentation = _item is { } item ? CreatePresentation(item) : null;
        _measurementsDirty = true;
        _cache.Invalidate();
    }

    public void Set(ItemTooltipItem? item)
    {
        // Setting an equal item again keeps the existing presentation, measurements and cache.
        if (_item == item)
        {
            return;
        }

        _item = item;
        _presentation = item is { } value ? CreatePresentation(value) : null;
        _measurementsDirty = true;
        _cache.Invalidate();
    }

    /// <summary>
    /// Rebuilds the presentation for the same item, so the set name and bonus rows reflect the
    /// current result of the item-set lookup.
    /// </summary>
    public void RefreshItemSet()
    {
        _presentation = _item is { } item ? CreatePresentation(item) : null;
        _measurementsDirty = true;
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette,
        PointF pointer)
    {
        if (_presentation is not { } presentation)
        {
            return;
        }

        palette = InterfacePalette.Ametrine;
        // Must run before GetHeight and any layout, because both read _descriptionHeight and
        // _labelWidth.
        EnsureMeasurements(graphicsDevice.Ui, presentation);
        // The height is capped to the viewport, so a tooltip taller than the viewport is shortened
        // to fit.
        var height = MathF.Min(viewport.Bounds.Height,
            GetHeight(presentation, _descriptionHeight));
        // The preferred spot is 12 to the right of and below the pointer.
        var x = pointer.X + PointerGap;
        var y = pointer.Y + PointerGap;

        // Flips the panel to the pointer's left when it would pass the right edge. For example,
        // with pointer X 1200 and right edge 1280, 1212 + 352 > 1280, so x becomes 1200 − 12 − 352
        // = 836.
        if (x + Width > viewport.Bounds.Right)
        {
            x = pointer.X - PointerGap - Width;
        }

        // Flips the panel above the pointer when it would pass the bottom edge, using the capped
        // height.
        if (y + height > viewport.Bounds.Bottom)
        {
            y = pointer.Y - PointerGap - height;
        }

        // Clamping keeps the panel inside the viewport after any flip. Math.Clamp needs a viewport
        // at least Width wide, because otherwise its upper bound falls below its lower one.
        var bounds = new RectangleF(
            Math.Clamp(x, viewport.Bounds.Left, viewport.Bounds.Right - Width),
            Math.Clamp(y, viewport.Bounds.Top, viewport.Bounds.Bottom - height),
            Width, height);

        // The frame is drawn first, so the cached content and the icons land on top of it.
        graphicsDevice.WindowSkin.Draw(viewport, bounds, 60, true);
        // DrawContent runs inside the cache callback at the viewport scale and draws every text,
        // frame, divider and bar.
        graphicsDevice.DrawUiCache(_cache, bounds, viewport.Scale.Factor,
            renderer => DrawContent(renderer, bounds, palette, presentation));
        // The item and gold icons are textures drawn on the device after the cache, so they are
        // not part of the cached image.
        DrawIcon(graphicsDevice, viewport, bounds, presentation.Item.Definition);
        DrawValueIcon(graphicsDevice, viewport, bounds,
            presentation.Item.Definition.Profile);
    }

    public void Dispose()
    {
        DisposeStyles();
        _cache.Dispose();
    }

    /// <summary>
    /// Walks the panel from top to bottom and advances top by the same amounts GetHeight adds, so
    /// any new or resized section needs a matching change there.
    /// </summary>
    private void DrawContent(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette,
        TooltipPresentation presentation)
    {
        var item = presentation.Item;
        var definition = item.Definition;
        var rarity = definition.Rarity;
        var rarityColour = ItemPresentation.GetRarityColour(rarity);
        var iconBounds = GetIconBounds(bounds);
        renderer.FillRounded(iconBounds, 2,
            new Color4(0, 0, 0, 0.32f));
        renderer.OutlineRounded(iconBounds, 2, palette.FieldBorder, 1);

        var contentLeft = iconBounds.Right + 10;
        var nameX = bounds.Left + 62;
        var nameWidth = bounds.Right - Padding - nameX;
        // A name wider than its slot at 22 points switches to the 15-point style. Both styles are
        // NoWrap, so the name stays on one line.
        var nameStyle = MeasureText(renderer, definition.Name, _nameStyle) <= nameWidth
            ? _nameStyle     : _compactNameStyle;
        renderer.Text(definition.Name,
            new RectangleF(nameX, bounds.Top + 17, nameWidth, 30),
            nameStyle, rarityColour);
        // Items usable by both profiles show only the type. Otherwise the profile name is appended
        // after a bullet.
        renderer.Text(definition.BothProfiles
            ? _language.ItemTypeName(definition.Type)
            : _language.ItemTypeName(definition.Type) + "  •  " +
              _language.ItemProfileName(definition.Profile),
            new RectangleF(contentLeft, iconBounds.Top + PointerGap,
                bounds.Right - Padding - contentLeft, 36), _subtitleStyle,
            palette.Text);
        renderer.Text(_language.ItemRarityName(rarity),
            new RectangleF(contentLeft, iconBounds.Top + 48,
                bounds.Right - Padding - contentLeft, Padding), _subtitleStyle,
            palette.MutedText);

        // Sections start at a fixed offset below the header, however tall the header text is.
        var top = bounds.Top + HeaderHeight;
        DrawDivider(renderer, bounds, top, palette.FieldBorder);
        top += SectionGap;

        if (presentation.Description is { } description)
        {
            // The description gets a second gap before its heading. Together with the gap after
            // the text, this makes the SectionGap * 2 counted in GetHeight.
            top += SectionGap;
            DrawSectionHeading(renderer, bounds, top, palette, _language.MagicDescriptionTitle);
            top += SectionHeadingHeight;
            renderer.Text(description,
                new RectangleF(bounds.Left + Padding, top, bounds.Width - 40,
                    _descriptionHeight), _descriptionStyle, palette.Text);
            top += _descriptionHeight + SectionGap;
        }
        // presentation.Details holds the rows CreatePresentation collects as extra (timers, gem
        // and weapon info, set, amount), drawn with no heading.
        top = DrawDetailRows(renderer, bounds, top, palette, presentation.Details);

        // DrawCondition draws nothing for poison, and GetConditionHeight returns 0 for it, so no
        // space is reserved.
        if (definition.BaseDurability > 0)
        {
            DrawCondition(renderer, bounds, top, palette, item);
            top += GetConditionHeight(definition);
        }

        top = DrawAttributeSection(renderer, bounds, top, palette,
            _language.ItemAttributesTitle, presentation.Stats);
        // Requirements holds the level and class rows CreatePresentation collects in its details
        // list.
        top = DrawDetailSection(renderer, bounds, top, palette,
            _language.ItemRequirementsTitle, presentation.Requirements);
        // Restrictions are drawn in the warning colour. The returned top is not needed, because
        // the footer is placed from the bottom edge.
        DrawTextSection(renderer, bounds, top, palette, _language.ItemRestrictionsTitle,
            presentation.Restrictions, ItemPresentation.Warning);

        // An explicit Price on the item is shown first. Without one, the value is derived from the
        // item instance.
        DrawFooter(renderer, bounds, palette, presentation.Cooldown,
            item.Price ?? GetInstanceValue(item));
    }

    private void DrawIcon(GraphicsDevice graphicsDevice, UiViewport viewport,
        RectangleF bounds, ItemDefinition definition)
    {
        if (!_textures.TryGet(definition, out var texture))
        {
            return;
        }

        var iconBounds = GetIconBounds(bounds);
        // The scale fits the texture into the 80-square frame minus 4 on each side, capped at 2×.
        // For example, a 32×32 texture gives min(2, 72/32 = 2.25) = 2, so it is drawn 64 square
        // and centred.
        var scale = MathF.Min(2, MathF.Min(
            (iconBounds.Width - 8) / texture.Width,
            (iconBounds.Height - 8) / texture.Height));
        graphicsDevice.DrawTexture(texture, new RectangleF(
                iconBounds.Left + (iconBounds.Width - texture.Width * scale) / 2,
                iconBounds.Top + (iconBounds.Height - texture.Height * scale) / 2,
                texture.Width * scale, texture.Height * scale), viewport,
            TextureBlend.Alpha);
    }

    private void DrawValueIcon(GraphicsDevice graphicsDevice, UiViewport viewport,
        RectangleF bounds, MirProfile profile)
    {
        if (!_textures.TryGet(profile, ItemPresentation.GetGoldIconIndex(profile),
                out var texture))
        {
            return;
        }

        var iconBounds = GetValueIconBounds(bounds);
        // The scale never enlarges (capped at 1) and shrinks the texture to fit 18×14. For
        // example, 24×16 gives min(0.75, 0.875) = 0.75, so it is drawn 18×12 and centred.
        var scale = MathF.Min(1, MathF.Min(iconBounds.Width / texture.Width,
            iconBounds.Height / texture.Height));
        graphicsDevice.DrawTexture(texture, new RectangleF(
                iconBounds.Left + (iconBounds.Width - texture.Width * scale) / 2,
                iconBounds.Top + (iconBounds.Height - texture.Height * scale) / 2,
                texture.Width * scale, texture.Height * scale), viewport,
            TextureBlend.Alpha);
    }

    /// <summary>
    /// Draws each row at RowHeight with no heading and returns the top below the last row. An empty
    /// list returns top unchanged.
    /// </summary>
    private float DrawDetailRows(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, IReadOnlyList<TooltipDetailRow> rows)
    {
        foreach (var row in rows)
        {
            DrawCompactRow(renderer, bounds, top, palette, row.Label, row.Value);
            top += RowHeight;
        }

        return top;
    }

    private void DrawCondition(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, ItemTooltipItem item)
    {
        var definition = item.Definition;
        // Poison may have durability but gets no condition row.
        if (definition.Type == ItemType.Poison)
        {
            return;
        }

        // Ore shows quality instead of durability. Both numbers go through FormatQuality, so they
        // read in thousands once they reach 1000.
        if (definition.Type == ItemType.Ore)
        {
            DrawCompactRow(renderer, bounds, top, palette, _language.ItemQualityLabel,
                FormatQuality(item.CurrentDurability) + " / " +
                FormatQuality(WeaponRefineRules.MaximumDurability(
                    definition, item.EnhancementStats)));
            return;
        }

        var durabilityMaximum = WeaponRefineRules.MaximumDurability(definition,
            item.EnhancementStats);
        // The fill is the share of maximum durability left, and it is 0 when the maximum is 0 so
        // there is no division by zero. For example, 7500 of 15000 gives 0.5.
        var fill = Math.Clamp(
            durabilityMaximum == 0
                ? 0
                : item.CurrentDurability / (float)durabilityMaximum, 0, 1);
        DrawCompactRow(renderer, bounds, top, palette, _language.ItemDurabilityLabel,
            $"{item.CurrentDurability:N0} / {durabilityMaximum:N0}");
        // The bar sits 20 below the row top, under the text row, and spans the 312-wide row.
        var barBounds = new RectangleF(bounds.Left + Padding, top + Padding,
            bounds.Width - 40, 6);
        // Track first, then the fill, then the outline, so the border stays visible over the fill.
        renderer.FillRounded(barBounds, 3, palette.Field);
        renderer.FillRounded(new RectangleF(barBounds.Left, barBounds.Top,
            barBounds.Width * ItemPresentation.GetDurabilityFill(fill), barBounds.Height),
            3, ItemPresentation.GetDurabilityColour(fill));
        renderer.OutlineRounded(barBounds, 3, palette.FieldBorder, 1);
    }

    private float DrawAttributeSection(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, string title, IReadOnlyList<TooltipStatRow> rows)
    {
        // An empty section adds neither heading nor space, matching GetSectionHeight.
        if (rows.Count == 0)
        {
            return top;
        }

        top += SectionGap;
        DrawSectionHeading(renderer, bounds, top, palette, title);
        top += SectionHeadingHeight;

        foreach (var row in rows)
        {
            DrawStatRow(renderer, bounds, top, palette, row);
            top += RowHeight;
        }

        return top;
    }

    private void DrawStatRow(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, TooltipStatRow row)
    {
        var (label, value) = GetRowBounds(bounds, top);
        renderer.Text(row.Label, label, _labelStyle, palette.MutedText);
        // The stat value takes at most 76 of the value column at its reading start. With the
        // minimum label width of 92 in left-to-right, the value column starts 118 from the panel's
        // left, the base value ends at 194, and the added value fills 194 to 332.
        var valueLanguage = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(value.Left, value.Top,
                Math.Min(AttributeValueWidth, value.Width), value.Height)
            : new RectangleF(Math.Max(value.Left, value.Right - AttributeValueWidth),
                value.Top, Math.Min(AttributeValueWidth, value.Width), value.Height);
        renderer.Text(row.Value, valueLanguage, _valueStyle, palette.Text);

        // Rows without an added value stop after the base value.
        if (row.AddedValue is null)
        {
            return;
        }

        // Right-to-left mirrors the layout: the added value takes the space left of the stat
        // value.
        var addedValue = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(valueLanguage.Right, value.Top, value.Right - valueLanguage.Right,
                value.Height)
            : new RectangleF(value.Left, value.Top, valueLanguage.Left - value.Left,
                value.Height);
        renderer.Text(row.AddedValue, addedValue, _valueStyle, ItemPresentation.AddedStat);
    }

    private float DrawDetailSection(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, string title, IReadOnlyList<TooltipDetailRow> rows)
    {
        if (rows.Count == 0)
        {
            return top;
        }

        top += SectionGap;
        DrawSectionHeading(renderer, bounds, top, palette, title);
        top += SectionHeadingHeight;

        foreach (var row in rows)
        {
            DrawCompactRow(renderer, bounds, top, palette, row.Label, row.Value);
            top += RowHeight;
        }

        return top;
    }

    private void DrawCompactRow(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, string label, string value)
    {
        var (labelBounds, valueBounds) = GetRowBounds(bounds, top);
        renderer.Text(label, labelBounds, _labelStyle, palette.MutedText);
        renderer.Text(value, valueBounds, _valueStyle, palette.Text);
    }

    private void DrawFooter(UiRasterizer renderer, RectangleF bounds,
        InterfacePalette palette, TooltipStatRow? cooldown, long value)
    {
        // The footer is anchored to the bottom edge, not to where the content ended. Its divider
        // sits at the footer top, and rows start 7 below it.
        var top = bounds.Bottom - GetFooterHeight(cooldown);
        DrawDivider(renderer, bounds, top, palette.FieldBorder);
        top += SectionGap + 2;

        if (cooldown is { } cooldownRow)
        {
            DrawStatRow(renderer, bounds, top, palette, cooldownRow);
            top += RowHeight;
        }

        // Only the label rectangle is used. The value text starts after the gold icon rather than
        // at the value column start.
        var (label, _) = GetRowBounds(bounds, top);
        var valueIcon = GetValueIconBounds(bounds);
        // In left-to-right the text starts 5 after the icon and runs to the right padding. In
        // right-to-left it ends 5 before the icon.
        var valueText = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(valueIcon.Right + ValueIconGap, label.Top,
                bounds.Right - Padding - valueIcon.Right - ValueIconGap, label.Height)
            : new RectangleF(bounds.Left + Padding, label.Top,
                valueIcon.Left - ValueIconGap - (bounds.Left + Padding), label.Height);
        renderer.Text(_language.ItemValueLabel, label, _labelStyle, palette.MutedText);
        renderer.Text(value.ToString("N0"),
            valueText, _valueStyle, palette.Text);
    }

    private float DrawTextSection(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, string title, IReadOnlyList<string> rows, Color4 colour)
    {
        if (rows.Count == 0)
        {
            return top;
        }

        top += SectionGap;
        DrawSectionHeading(renderer, bounds, top, palette, title);
        top += SectionHeadingHeight;

        foreach (var row in rows)
        {
            // Each restriction line spans the full row, with a bullet and no label column.
            renderer.Text("•  " + row, new RectangleF(bounds.Left + Padding, top, bounds.Width - 40,
                RowHeight), _labelStyle, colour);
            top += RowHeight;
        }

        return top;
    }

    private void DrawSectionHeading(UiRasterizer renderer, RectangleF bounds, float top,
        InterfacePalette palette, string title)
    {
        // A 14-long, 1-high rule near the middle of the 22-high heading comes before the title.
        // The title is indented by a second Padding to clear it.
        renderer.Fill(new RectangleF(bounds.Left + Padding, top + 10, ValueIconHeight, 1),
            palette.Border);
        renderer.Text(title, new RectangleF(bounds.Left + Padding + Padding, top,
            bounds.Width - 40 - Padding, SectionHeadingHeight), _sectionStyle, palette.MutedText);
    }

    /// <summary>
    /// Converts the item into localized rows. Rows that depend on the clock, such as the refine
    /// cooldown, reflect the time of building, not of drawing.
    /// </summary>
    private TooltipPresentation CreatePresentation(ItemTooltipItem item)
    {
        // The copied definition carries the affinity after refinement, and every check below reads
        // this copy.
        var definition = item.Definition with
        {
            Affinity = WeaponRefineRules.Affinity(item.Definition, item.EnhancementStats)
        };
        // These rows become Requirements in the presentation and are drawn under their own
        // heading.
        var details = new List<TooltipDetailRow>();

        if (definition.RequiredLevel != 0)
        {
            // Items with a companion slot show their required level as a companion level.
            details.Add(new TooltipDetailRow(
                CompanionEquipmentRules.GetSlot(definition) is null
                    ? _language.ItemRequiredLevelLabel
                    : _language.CompanionLevel,
                definition.RequiredLevel.ToString("N0")));
        }

        // For companion food, Shape is shown as an upper companion level. A Shape of 0 adds no
        // row.
        if (definition.SubType == ItemSubType.CompanionFood && definition.Shape != 0)
        {
            details.Add(new TooltipDetailRow(
                _language.CompanionLevel, "≤ " + definition.Shape.ToString("N0")));
        }

        if (definition.AllowedClasses != CharacterClassFlags.All)
        {
            details.Add(new TooltipDetailRow(
                _language.ItemClassesLabel, _language.ItemClassNames(definition.AllowedClasses)));
        }

        // Each set flag other than None becomes a localized restriction line, in the enum's value
        // order.
        var restrictions = Enum.GetValues<ItemRestrictions>()
            .Where(value => value != ItemRestrictions.None &&
                             definition.Restrictions.HasFlag(value))
            .Select(_language.ItemRestrictionName).ToArray();

        // These rows become Details and are drawn with no heading, right after the header.
        var extra = new List<TooltipDetailRow>();
        switch (definition.SubType)
        {
            case ItemSubType.TemporaryStatBoost:
                extra.Add(new TooltipDetailRow("Timer", "Online time only"));
                break;
            case ItemSubType.CalendarStatBoost:
                extra.Add(new TooltipDetailRow("Timer", "Includes offline time"));
                break;
            case ItemSubType.InventoryExpansion:
                extra.Add(new TooltipDetailRow("Bag slots", "+8 permanently"));
                extra.Add(new TooltipDetailRow("Limit", "2 per character"));
                break;
            case ItemSubType.StorageExpansion:
                extra.Add(new TooltipDetailRow("Storage slots", "+20 permanently"));
                extra.Add(new TooltipDetailRow("Limit", "5 per account"));
                break;
            case ItemSubType.NameChange:
                extra.Add(new TooltipDetailRow("Name change", "Once every 7 days"));
                break;
            case ItemSubType.AppearanceChange:
                extra.Add(new TooltipDetailRow("Appearance", "Hair style and colour"));
                break;
            case ItemSubType.ArmourGenderChange:
                extra.Add(new TooltipDetailRow("Armour", "Swap male / female"));
                break;
            case ItemSubType.SuperiorRepairOil:
                extra.Add(new TooltipDetailRow("Repair", "All worn equipment"));
                break;
        }

        if (item.Progress is { IsBound: true })
        {
            extra.Add(new TooltipDetailRow(_language.GameStoreTitle, _language.GameStoreBound));
        }

        // The gem-upgrade count shows for Mir2 items with progress whose type a shape-7 gem
        // targets, and for bracelets. The shown ceiling is 10.
        if (item.Progress is { } itemProgress && definition.Profile == MirProfile.Mir2 &&
            (GemRules.Targets(7).Contains(definition.Type) ||
             definition.Type == ItemType.Bracelet))
        {
            extra.Add(new TooltipDetailRow("Gem upgrades",
                $"{itemProgress.GemUpgrades} / {10}"));
            if (itemProgress.GemmingBlocked)
            {
                extra.Add(new TooltipDetailRow("Gemming", "Permanently blocked by a critical failure"));
            }
        }

        if (GemRules.IsGem(definition))
        {
            extra.Add(new TooltipDetailRow("Use", "Pick up, then Ctrl-click the target"));
            extra.Add(new TooltipDetailRow("Target", "Compatible Mir2 items only"));
            var targets = GemRules.Targets(definition.Shape)
                .Select(_language.ItemTypeName).Distinct().ToArray();
            // Only the first target row carries the Equipment label. Later rows leave it empty, so
            // the types read as one list.
            for (var index = 0; index < targets.Length; index++)
            {
                extra.Add(new TooltipDetailRow(index == 0 ? "Equipment" : string.Empty,
                    targets[index]));
            }

            // Shape 7 gems get an extra requirement row, and their bonus reads as maximum
            // durability instead of a stat.
            if (definition.Shape == 7)
            {
                extra.Add(new TooltipDetailRow("Requires", "An item with durability"));
            }

            extra.Add(new TooltipDetailRow("Bonus", definition.Shape == 7
                    ? "Increases maximum durability"
                    : _language.StatName(GemRules.Stat(definition.Shape)) + " +1"));
            // The failure text reads GemDown from the definition itself, not from the copy with
            // GemDown zeroed for the stat rows below.
            extra.Add(new TooltipDetailRow("Failure", definition.Stats[StatType.GemDown] == 0
                ? "Critical failure permanently blocks further gems or orbs"
                : "Allows further gems or orbs"));
        }

        // Progress rows appear only for refinable weapons that have progress. Level 25 is shown as
        // the cap, and reaching it adds a refining-limit row.
        if (definition.Type == ItemType.Weapon &&
            !definition.Restrictions.HasFlag(ItemRestrictions.CannotRefine))
        {
            if (item.Progress is { } progress)
            {
                extra.Add(new TooltipDetailRow("Weapon level",
                    $"{progress.Level} / {25}"));
                if (progress.Level >= 25)
                {
                    extra.Add(new TooltipDetailRow("Refining", "Maximum attempts reached"));
                }

                if (progress.IsOnCooldown(DateTime.UtcNow))
                {
                    // The stored UTC ticks are converted to local time and shown in the culture's
                    // short date and time pattern.
                    extra.Add(new TooltipDetailRow("Refine cooldown",
                        new DateTime(progress.RefineCooldownUtcTicks, DateTimeKind.Utc)
                            .ToLocalTime().ToString("g")));
                }
            }
        }

        if (definition.Affinity != PrivoRa.Shared.World.CombatElement.None)
        {
            extra.Add(new TooltipDetailRow(_language.ItemAffinityLabel,
                InterfaceLanguage.ElementName(definition.Affinity)));
        }

        if (_findItemSet(definition.ItemSetId) is { } itemSet)
        {
            extra.Add(new TooltipDetailRow(_language.ItemSetLabel, itemSet.Name));
            // The set bonus lists every bonus stat as its name and formatted amount, separated by
            // commas.
            extra.Add(new TooltipDetailRow(_language.ItemSetBonusLabel,
                string.Join(", ", itemSet.BonusStats.Entries.Select(entry =>
                    _language.StatName(entry.Type) + " " +
                    FormatStatAmount(entry.Type, entry.Amount)))));
        }

        if (definition.StackSize > 1)
        {
            extra.Add(new TooltipDetailRow(_language.ItemAmountLabel,
                $"{item.Amount:N0} / {definition.StackSize:N0}"));
        }

        // Consumables always get a Bless row, which reads Normal when the stat is 0.
        if (definition.Type == ItemType.Consumable)
        {
            var endDamage = definition.Stats[StatType.Bless];
            extra.Add(new TooltipDetailRow(
                _language.StatName(StatType.Bless),
                endDamage == 0
                    ? "Normal"
                    : InterfaceLanguage.FormatStatValue(StatType.Bless, endDamage)));
        }

        // Base stats are the definition's own, with GemDown zeroed for gems so it gets no stat
        // row. Added stats combine the rolled and enhancement stats. Both sets pass through
        // CombatStats with the enhancement stats.
        var statRows = CreateStatRows(
            WeaponRefineRules.CombatStats(GemRules.IsGem(definition)
                    ? definition.Stats.With(StatType.GemDown, 0)
                    : definition.Stats,
                item.EnhancementStats),
            WeaponRefineRules.CombatStats(
                Stats.Combine(item.AddedStats, item.EnhancementStats),
                item.EnhancementStats), out var cooldown);
        // Only books carry a description, looked up by reading Shape as a magic type.
        return new TooltipPresentation(item, definition.Type == ItemType.Book
                ? _language.MagicDescription((MagicType)definition.Shape) : null, extra,
            statRows, cooldown, details.ToArray(), restrictions);
    }

    /// <summary>
    /// Builds rows from the combined base-plus-added values and returns the use interval separately
    /// for the footer. A type outside the five ranges, UseInterval and singleStats gets no row.
    /// </summary>
    private TooltipStatRow[] CreateStatRows(Stats baseStats, Stats addedStats,
        out TooltipStatRow? cooldown)
    {
        // ToDictionary throws if Entries repeats a type, so each stat set must list a type at most
        // once.
        var values = baseStats.Entries.ToDictionary(entry => entry.Type, entry => entry.Amount);
        var addedValues = addedStats.Entries.ToDictionary(entry => entry.Type,
            entry => entry.Amount);
        var combined = values.ToDictionary(entry => entry.Key, entry => entry.Value);
        // Totals add the added amounts onto the base ones; for example, base MaxDC 10 plus added 3
        // gives 13. A type present only in the added set starts from 0.
        foreach (var (type, added) in addedValues)
        {
            combined[type] = combined.GetValueOrDefault(type) + added;
        }

        // UseInterval goes to the footer row, and its added part still shows in parentheses when
        // present.
        cooldown = combined.TryGetValue(StatType.UseInterval, out var poison)
            ? CreateStatRow(StatType.UseInterval, poison, addedValues) : null;

        var rows = new List<TooltipStatRow>();
        // Range stats come first, in the fixed AC, AMC, DC, MC, SC order with literal labels.
        AddRange(rows, combined, addedValues, "AC", StatType.MinAC, StatType.MaxAC);
        AddRange(rows, combined, addedValues, "AMC", StatType.MinAMC, StatType.MaxAMC);
        AddRange(rows, combined, addedValues, "DC", StatType.MinDC, StatType.MaxDC);
        AddRange(rows, combined, addedValues, "MC", StatType.MinMC, StatType.MaxMC);
        AddRange(rows, combined, addedValues, "SC", StatType.MinSC, StatType.MaxSC);

        StatType[] singleStats =
        [
            StatType.Accuracy, StatType.Agility, StatType.Health, StatType.Mana, StatType.Strength,
            StatType.GemDown, StatType.HandWeight, StatType.WearWeight, StatType.BagWeight,
            StatType.DurationMilliseconds, StatType.HPDrain, StatType.MPDrain, StatType.AttackSpeed,
            StatType.Luck, StatType.MagicResistance, StatType.PoisonResistance, StatType.HealthRecovery,
            StatType.SpellRecovery, StatType.CriticalChance, StatType.CriticalDamage,
            StatType.Freezing, StatType.PoisonAttack, StatType.Reflect, StatType.HPRate,
            StatType.MPRate, StatType.HolyDamage, StatType.SlotLimit, StatType.MiningSpeed,
            StatType.ExperienceRate, StatType.DropRate, StatType.GoldRate, StatType.SkillRate,
            StatType.MaximumHP, StatType.MaximumMP, StatType.MaximumACRate,
            StatType.MaximumMACRate, StatType.MaximumDCRate, StatType.MaximumMCRate,
            StatType.MaximumSCRate, StatType.DamageReduction
        ];

        // Single stats follow the array order, and any type present is shown even when its total
        // is 0.
        foreach (var type in singleStats)
        {
            if (combined.TryGetValue(type, out var amount))
            {
                rows.Add(CreateStatRow(type, amount, addedValues));
            }
        }

        return rows.ToArray();
    }

    private TooltipStatRow CreateStatRow(StatType type, int amount,
        IReadOnlyDictionary<StatType, int> addedValues)
    {
        // Any type found in addedValues gets its added amount formatted the same way and wrapped
        // in parentheses.
        var added = addedValues.TryGetValue(type, out var value)
            ? "(" + FormatStatAmount(type, value) + ")" : null;
        return new TooltipStatRow(_language.StatName(type), FormatStatAmount(type, amount), added);
    }

    private static void AddRange(ICollection<TooltipStatRow> rows,
        IReadOnlyDictionary<StatType, int> values, IReadOnlyDictionary<StatType, int> addedValues,
        string label, StatType minimumType, StatType maximumType)
    {
        values.TryGetValue(minimumType, out var minimum);
        values.TryGetValue(maximumType, out var maximum);
        // A range whose two ends are both 0 is left out.
        if (minimum == 0 && maximum == 0)
        {
            return;
        }

        addedValues.TryGetValue(minimumType, out var addedMinimum);
        addedValues.TryGetValue(maximumType, out var addedMaximum);
        // For example, min 5 and max 12 with added min 2 and max 3 gives 5-12 and (+2-3). Only the
        // minimum gets an explicit sign, so an added min of -1 reads (-1-3).
        var total = minimum.ToString("N0") + "-" + maximum.ToString("N0");
        var added = addedMinimum == 0 && addedMaximum == 0
            ? null
            : "(" + FormatAddedMinimum(addedMinimum) + "-" +
              addedMaximum.ToString("N0") + ")";
        rows.Add(new TooltipStatRow(label, total, added));
    }

    private string FormatStatAmount(StatType type, int amount)
    {
        // A use interval under a minute shows whole seconds, otherwise whole minutes. For example,
        // 45000 ms gives 45s, and 100000 ms (about 1.67 minutes) gives 2m.
        return type switch
        {
            StatType.UseInterval when TimeSpan.FromMilliseconds(amount).TotalMinutes >= 1 =>
                TimeSpan.FromMilliseconds(amount).TotalMinutes.ToString("N0") + "m",
            StatType.UseInterval => TimeSpan.FromMilliseconds(amount).TotalSeconds.ToString("N0") + "s",
            StatType.DurationMilliseconds => _language.FormatDuration(amount),
            _ => InterfaceLanguage.FormatStatModifier(type, amount)
        };
    }

    private static string FormatAddedMinimum(int amount)
    {
        return amount < 0 ? amount.ToString("N0") : "+" + amount.ToString("N0");
    }

    /// <summary>
    /// An item with Id 0 uses the definition's list price. Any other item is priced by the sale
    /// rules from its current durability and its combined added and enhancement stats.
    /// </summary>
    private static long GetInstanceValue(ItemTooltipItem item) => item.Id == 0
        ? item.Definition.Price
        : ItemSaleRules.GetUnitPrice(item.Definition, item.CurrentDurability,
            Stats.Combine(item.AddedStats, item.EnhancementStats));

    /// <summary>
    /// Values under 1000 print as they are. Larger ones print in thousands, rounded by Math.Round's
    /// default banker's rounding on decimal, so 15500 gives 16 and 14500 gives 14.
    /// </summary>
    private static string FormatQuality(int quality) =>
        (quality < 1000 ? (decimal)quality : Math.Round(quality / 1000m)).ToString("N0");

    /// <summary>
    /// Mirrors the walk in DrawContent. For example, two detail rows, a durable non-ore item, three
    /// stats, one requirement, and no description, restrictions or cooldown give 150 + 5 + 38 + 20
    /// = 213, then +34 = 247, +84 = 331, +46 = 377, and +52 for the footer = 429.
    /// </summary>
    private static float GetHeight(TooltipPresentation presentation, float descriptionHeight)
    {
        var height = HeaderHeight + SectionGap + RowHeight * presentation.Details.Count +
                     Padding;
        if (presentation.Description is not null)
        {
            height += SectionGap * 2 + SectionHeadingHeight + descriptionHeight;
        }

        if (presentation.Item.Definition.BaseDurability > 0)
        {
            height += presentation.Item.Definition.Type == ItemType.Poison
                ? 0 : GetConditionHeight(presentation.Item.Definition);
        }

        height += GetSectionHeight(presentation.Stats.Count);
        height += GetSectionHeight(presentation.Requirements.Count);
        height += GetSectionHeight(presentation.Restrictions.Count);
        return height + GetFooterHeight(presentation.Cooldown);
    }

    private static float GetFooterHeight(TooltipStatRow? cooldown) =>
        ValueFooterHeight + (cooldown is null ? 0 : RowHeight);

    /// <summary>
    /// An empty section takes no space. Otherwise it takes gap + heading + rows; for example, 3
    /// rows give 5 + 22 + 57 = 84.
    /// </summary>
    private static float GetSectionHeight(int rowCount) =>
        rowCount == 0 ? 0 : SectionGap + SectionHeadingHeight + rowCount * RowHeight;

    /// <summary>
    /// Ore needs only its quality row, while other durable types need the row plus the bar.
    /// </summary>
    private static float GetConditionHeight(ItemDefinition definition) => definition.Type switch
    {
        ItemType.Poison => 0,
        ItemType.Ore => RowHeight,
        _ => DurabilityHeight
    };

    /// <summary>
    /// DrawContent and DrawIcon both use this rectangle, so the frame and the texture line up.
    /// </summary>
    private static RectangleF GetIconBounds(RectangleF bounds) =>
        new(bounds.Left + Padding, bounds.Top + 58, IconSize, IconSize);

    /// <summary>
    /// Horizontally the icon sits just past the label column, at 20 + _labelWidth + 6 in
    /// left-to-right. Vertically it sits 52 − 5 − 2 − 2.5 = 42.5 above the bottom, rounded. Since
    /// the first footer row starts 45 above the bottom, the extra 2.5 centres the 14-high icon in
    /// that 19-high row.
    /// </summary>
    private RectangleF GetValueIconBounds(RectangleF bounds) => new(
        _language.FlowDirection == UiFlowDirection.LeftToRight
            ? bounds.Left + Padding + _labelWidth + ColumnGap
            : bounds.Right - Padding - _labelWidth - ColumnGap - ValueIconWidth,
        MathF.Round(bounds.Bottom - ValueFooterHeight + SectionGap + 2 + 2.5f),
        ValueIconWidth, ValueIconHeight);

    /// <summary>
    /// Splits a 312-wide row into a label column of _labelWidth and a value column after a 6 gap.
    /// Right-to-left puts the label at the right edge and the value to its left.
    /// </summary>
    private (RectangleF Label, RectangleF Value) GetRowBounds(RectangleF bounds, float top)
    {
        var row = new RectangleF(bounds.Left + Padding, top, bounds.Width - 40, RowHeight);
        var labelBounds = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(row.Left, row.Top, _labelWidth, row.Height)
            : new RectangleF(row.Right - _labelWidth, row.Top, _labelWidth, row.Height);
        var valueBounds = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(labelBounds.Right + ColumnGap, row.Top,
                row.Right - labelBounds.Right - ColumnGap, row.Height)
            : new RectangleF(row.Left, row.Top, labelBounds.Left - ColumnGap - row.Left,
                row.Height);
        return (labelBounds, valueBounds);
    }

    /// <summary>
    /// Runs only when dirty, so a changed item, language or set is measured once, on the next Draw.
    /// </summary>
    private void EnsureMeasurements(UiRasterizer renderer, TooltipPresentation presentation)
    {
        if (!_measurementsDirty)
        {
            return;
        }

        _descriptionHeight = 0;
        if (presentation.Description is { } description)
        {
            // The description wraps at 312, with 4096 as an effectively unbounded height, and its
            // height is rounded up to a whole unit.
            using var layout = renderer.CreateTextLayout(description, _descriptionStyle,
                new SizeF(Width - Padding * 2, 4096));
            _descriptionHeight = MathF.Ceiling(layout.Layout.Metrics.Height);
        }

        // The label column must fit the widest label drawn in it: the value, durability or
        // quality, detail, stat, requirement and cooldown labels. Restriction lines span the full
        // row and are not measured.
        var valueLabelWidth = MeasureLabel(renderer, _language.ItemValueLabel);
        if (presentation.Item.Definition.BaseDurability > 0)
        {
            valueLabelWidth = Math.Max(valueLabelWidth,
                MeasureLabel(renderer,
                    presentation.Item.Definition.Type == ItemType.Ore
                        ? _language.ItemQualityLabel
                        : _language.ItemDurabilityLabel));
        }

        foreach (var detail in presentation.Details)
        {
            valueLabelWidth = Math.Max(valueLabelWidth, MeasureLabel(renderer, detail.Label));
        }

        foreach (var stat in presentation.Stats)
        {
            valueLabelWidth = Math.Max(valueLabelWidth, MeasureLabel(renderer, stat.Label));
        }

        foreach (var requirement in presentation.Requirements)
        {
            valueLabelWidth = Math.Max(valueLabelWidth, MeasureLabel(renderer, requirement.Label));
        }

        if (presentation.Cooldown is { } cooldown)
        {
            valueLabelWidth = Math.Max(valueLabelWidth, MeasureLabel(renderer, cooldown.Label));
        }
        // For example, a widest label of 130.3 gives ceil(132.3) = 133. Any width up to 90 gives
        // 92, and any width above 184 is held at 186.
        var availableWidth = Width - Padding * 2 - ColumnGap - MinimumValueWidth;
        _labelWidth = Math.Clamp(MathF.Ceiling(valueLabelWidth + LabelMeasurementPadding),
            MinimumLabelWidth, availableWidth);
        _measurementsDirty = false;
    }

    private float MeasureLabel(UiRasterizer renderer, string label)
    {
        return MeasureText(renderer, label, _labelStyle);
    }

    /// <summary>
    /// Measures in a box four panel widths wide, so the panel width does not cut the result, and
    /// trailing spaces count. Both styles passed in are NoWrap, so the text is measured on one
    /// line.
    /// </summary>
    private static float MeasureText(UiRasterizer renderer, string text, UiTextStyle style)
    {
        using var layout = renderer.CreateTextLayout(text, style,
            new SizeF(Width * 4, RowHeight));
        return layout.Layout.Metrics.WidthIncludingTrailingWhitespace;
    }

    private static void DrawDivider(UiRasterizer renderer, RectangleF bounds, float top, Color4 colour)
    {
        renderer.Fill(new RectangleF(bounds.Left + Padding, top, bounds.Width - 40, 1), colour);
    }

    /// <summary>
    /// Disposes all seven styles. Callers either replace them right after or stop using them.
    /// </summary>
    private void DisposeStyles()
    {
        _descriptionStyle.Dispose();
        _valueStyle.Dispose();
        _labelStyle.Dispose();
        _sectionStyle.Dispose();
        _subtitleStyle.Dispose();
        _compactNameStyle.Dispose();
        _nameStyle.Dispose();
    }

    /// <summary>
    /// Every style follows the language's locale and reading direction. The name, compact name,
    /// label and value styles are NoWrap, while the description keeps default wrapping and Near
    /// alignment, so multi-line text starts at the top.
    /// </summary>
    private static (UiTextStyle Name, UiTextStyle CompactName, UiTextStyle Subtitle,
        UiTextStyle Section, UiTextStyle Label, UiTextStyle Value, UiTextStyle Description)
        CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        var name = renderer.CreateTextStyle(language.Locale, 22,
            TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center,
            FontWeight.Normal, "Georgia");
        var compactName = renderer.CreateTextStyle(language.Locale, 15,
            TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center,
            FontWeight.Normal, "Georgia");
        name.Format.WordWrapping = WordWrapping.NoWrap;
        compactName.Format.WordWrapping = WordWrapping.NoWrap;
        var subtitle = renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI");
        var section = renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Georgia");
        var label = renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI");
        var value = renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI");
        var description = renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Near, FontWeight.Normal, "Segoe UI");
        label.Format.WordWrapping = WordWrapping.NoWrap;
        value.Format.WordWrapping = WordWrapping.NoWrap;
        return (name, compactName, subtitle, section, label, value, description);
    }

    /// <summary>
    /// Holds everything one item shows. Details are the headingless rows after the header, and
    /// Requirements are the rows under the requirements heading.
    /// </summary>
    private sealed record TooltipPresentation(
        ItemTooltipItem Item,
        string? Description,
        IReadOnlyList<TooltipDetailRow> Details,
        IReadOnlyList<TooltipStatRow> Stats,
        TooltipStatRow? Cooldown,
        IReadOnlyList<TooltipDetailRow> Requirements,
        IReadOnlyList<string> Restrictions);
    private readonly record struct TooltipDetailRow(string Label, string Value);
    /// <summary>
    /// AddedValue is null when nothing was added, and that skips the second text in DrawStatRow.
    /// </summary>
    private readonly record struct TooltipStatRow(string Label, string Value, string? AddedValue);
}
