/*
 * Runs the gemming tab and the item-refine tab of the upgrade window, sharing its inventory,
 * language, tab and picker state. In gemming, clicking start stores a GemmingPlan for review;
 * TakeGemmingReview hands it out once, GemmingReviewText words the confirmation and StartGemming
 * turns it into a GemmingRun. The run then alternates TakeGemUseRequest and ApplyGemUseResult, one
 * request at a time. Item refine fills three slots (a primary and two matching copies) plus an
 * optional ore, and SubmitItemRefine turns the reviewed plan into an upgrade request. Every entry
 * point checks again against the live selection, so a plan that went stale is refused.
 */
using System.Drawing;
using System.Globalization;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow
{
	/// <summary>
	/// Caps the suggested limit at 10 gems, so owning 25 writes "10" and owning 3 writes "3".
	/// </summary>
	private void ResetGemLimit()
	{
		_gemLimitEditor.SetText(Math.Min(10, GemOwned).ToString(CultureInfo.InvariantCulture));
	}
	/// <summary>
	/// Hands out the pending review only once by clearing the field first. A plan that no longer
	/// fits the refreshed state is replaced by a "gem changed" status, and null is returned.
	/// </summary>
	public GemmingPlan? TakeGemmingReview()
	{
		GemmingPlan? plan = _gemReview;
		_gemReview = null;
		if (plan is GemmingPlan value)
		{
			RefreshGemming();
			if (!CanUseGemPlan(value))
			{
				GemSelectionChanged();
				return null;
			}
		}
		return plan;
	}
	/// <summary>
	/// A plan stays usable only while every value it captured still matches the live window: same
	/// item, same gem count as when it was planned, same gem, target and limit. No run may be busy.
	/// Any change to the inventory or the controls between review and start makes this false.
	/// </summary>
	private bool CanUseGemPlan(GemmingPlan plan)
	{
		return IsOpen
			&& _tabs.Selected == UpgradeTab.Gemming
			&& !GemBusy
			&& CanStartGemming
			&& SelectedGemItem is { } item
			&& item.Id == plan.ItemId
			&& item.Progress.GemUpgrades == plan.StartingUpgrades
			&& SelectedGem?.Id == plan.GemDefinitionId
			&& _gemTarget.Selected == plan.TargetUpgrades
			&& GemLimit == plan.MaximumGems;
	}
	/// <summary>
	/// Dropping the run lets GemGuidance show this status, because that property shows _gemStatus
	/// only when no run exists.
	/// </summary>
	private void GemSelectionChanged()
	{
		_gemRun = null;
		_gemStatus = _language.GemChanged;
		Invalidate();
	}
	/// <summary>
	/// A busy run keeps its run and status. Only the redraw happens regardless.
	/// </summary>
	private void ClearGemResult()
	{
		if (!GemBusy)
		{
			_gemRun = null;
			_gemStatus = "";
		}
		Invalidate();
	}
	/// <summary>
	/// Needs a selected item, since it dereferences SelectedGemItem. A gem whose GemDown stat is
	/// zero gets the plain risk text and any other gem gets the safe-risk text, the same split
	/// DrawGemming uses.
	/// </summary>
	public string GemmingReviewText(GemmingPlan plan)
	{
		ItemDefinition item = _inventory.GetDefinition(SelectedGemItem!.Value.ItemDefinitionId);
		ItemDefinition gem = _inventory.GetDefinition(plan.GemDefinitionId);
		return _language.GemConfirmation(item.Name, gem.Name, plan.StartingUpgrades, plan.TargetUpgrades, plan.MaximumGems) + "\n\n" + (gem.Stats[StatType.GemDown] == 0 ? _language.GemRisk : _language.GemSafeRisk);
	}
	/// <summary>
	/// Refreshing before the check makes it see the current inventory. Refreshing again after
	/// creating the run lets RefreshGemming relabel the start button as Cancel and lock the lists.
	/// </summary>
	public void StartGemming(GemmingPlan plan)
	{
		RefreshGemming();
		if (!CanUseGemPlan(plan))
		{
			GemSelectionChanged();
			return;
		}
		_gemRun = new GemmingRun(plan);
		_gemStatus = "";
		_gems.Collapse();
		_gemTarget.Collapse();
		_gemLimitInput.SetFocused(false);
		RefreshGemming();
		Invalidate();
	}
	/// <summary>
	/// Yields nothing unless a run is active and not waiting for a server result. TakeNext may
	/// still return null.
	/// </summary>
	public GemUseRequestMessage? TakeGemUseRequest()
	{
		GemmingRun? run = _gemRun;
		if (run is null || !run.IsActive || run.IsAwaitingResult)
		{
			return null;
		}
		GemUseRequestMessage? request = _gemRun.TakeNext(_inventory);
		RefreshGemming();
		Invalidate();
		return request;
	}
	/// <summary>
	/// Assumes a run exists, since the null-forgiving operator is used.
	/// </summary>
	public void ApplyGemUseResult(GemResult result)
	{
		_gemRun!.Complete(result);
		RefreshGemming();
		Invalidate();
	}
	/// <summary>
	/// The pending review is dropped too, so a confirmation already on screen cannot start a run.
	/// The cancelled run stays assigned, so GemGuidance keeps showing its stop reason.
	/// </summary>
	private void CancelGemming()
	{
		_gemReview = null;
		if (_gemRun is { IsActive: true })
		{
			_gemRun.Cancel();
		}
		_gems.Collapse();
		_gemTarget.Collapse();
		_gemLimitInput.SetFocused(false);
		Invalidate();
	}
	/// <summary>
	/// Fixed rectangles in R coordinates, mirrored through the language's flow direction. The
	/// shared _choose button is placed here only while the gemming tab is selected.
	/// </summary>
	private void ArrangeGemming()
	{
		_gems.Arrange(R(0, 202, 430, 58), _language.FlowDirection);
		_gemTarget.Arrange(R(440, 318, 166, 30), _language.FlowDirection);
		_gemLimitInput.Arrange(R(450, 216, 94, 30), _language.FlowDirection);
		_gemMaximum.Arrange(R(556, 216, 64, 30), _language.FlowDirection);
		_gemStart.Arrange(R(420, 552, 200, 36), _language.FlowDirection);
		if (_tabs.Selected == UpgradeTab.Gemming)
		{
			_choose.Arrange(R(480, 108, 140, 30), _language.FlowDirection);
		}
	}
	/// <summary>
	/// Without a run, the first matching case wins: a stored status, then no item, a blocked item,
	/// a full 10 of 10, and finally whether a gem is chosen and owned. With a run, the run's stop
	/// reason is shown.
	/// </summary>
	private string GemGuidance
	{
		get
		{
			GemmingRun? run = _gemRun;
			if (run is null)
			{
				if (_gemStatus.Length > 0)
				{
					return _gemStatus;
				}
				if (SelectedGemItem is null)
				{
					return _language.GemChooseHint;
				}
				if (SelectedGemItem.Value.Progress.GemmingBlocked)
				{
					return _language.GemBlocked;
				}
				if (_gemCurrentCount >= 10)
				{
					return _language.GemComplete;
				}
				return SelectedGem is not null && GemOwned != 0 ? _language.GemStopsAtLimit : _language.GemNone;
			}
			return _language.GemRunStatus(run.StopReason);
		}
	}
	/// <summary>
	/// While the weapon picker is open it replaces the whole tab. Otherwise the sections are drawn
	/// top to bottom, and drop-down lists are left for DrawGemmingForeground.
	/// </summary>
	private void DrawGemming(UiRasterizer renderer, InterfacePalette palette)
	{
		if (_pickerOpen)
		{
			DrawPicker(renderer, palette);
			return;
		}
		renderer.Text(_language.GemHeading, R(0, 38, 430, 25), _gemHeadingStyle, palette.Border);
		renderer.Text(_language.GemHeadingHint, R(0, 65, ContentWidth, Inset), _smallStyle, palette.MutedText);
		renderer.Outline(R(480, 40, 140, 22), palette.FieldBorder);
		renderer.Text(_language.GemEquipment, R(480, 40, 140, 22), _buttonStyle, palette.MutedText);
		ItemPresentation.DrawCellBackground(renderer, GemItemSlot, palette);
		if (SelectedGemItem is { } item)
		{
			ItemDefinition definition = _inventory.GetDefinition(item.ItemDefinitionId);
			ItemPresentation.DrawRarityBorder(renderer, GemItemSlot, definition.Rarity);
			renderer.Text(definition.Name, R(60, 94, 404, 22), _bodyStyle, palette.Border);
			renderer.Text(_language.GemItemLocation(_language.ItemTypeName(definition.Type), item.Slot + 1), R(60, 117, 404, 18), _smallStyle, palette.MutedText);
			renderer.Text(_language.GemCount(item.Progress.GemUpgrades), R(60, 137, 404, 18), _smallStyle, palette.MutedText);
		}
		else
		{
			renderer.Text(_language.GemChooseHint, R(60, 94, 404, 64), _bodyStyle, palette.MutedText);
		}
		_choose.Draw(renderer, _buttonStyle, palette);
		renderer.Fill(R(0, 168, ContentWidth, 1), palette.FieldBorder);
		renderer.Text(_language.GemMaterial, R(0, 180, 430, 18), _smallStyle, palette.MutedText);
		renderer.Text(_language.GemLimit, R(450, 180, 170, 18), _smallStyle, palette.MutedText);
		_gems.Draw(renderer, _buttonStyle, palette, (id, bounds) => DrawGemOption(renderer, palette, id, bounds));
		_gemLimitInput.Draw(renderer, palette);
		_gemMaximum.Draw(renderer, _buttonStyle, palette);
		renderer.FillRounded(R(0, 278, ContentWidth, 126), 5, palette.Field);
		renderer.OutlineRounded(R(0, 278, ContentWidth, 126), 5, palette.FieldBorder);
		renderer.Text(_language.GemCurrent, R(14, 291, 360, Inset), _smallStyle, palette.MutedText);
		renderer.Text($"{_gemCurrentCount} / 10", R(14, 314, 360, 34), _gemCountStyle, palette.Text);
		renderer.Text(_language.GemTarget, R(440, 291, 166, Inset), _smallStyle, palette.MutedText);
		_gemTarget.Draw(renderer, _gemTargetStyle, palette);
		for (int index = 0; index < 10; index++)
		{
			renderer.Fill(GemProgressSegment(index), GemProgressColour(index));
		}
		// The remaining count is floored at zero; target 7 with 4 done shows 3.
		renderer.Text(_language.GemTargetHint(Math.Max(0, GemDisplayedTarget - _gemCurrentCount)), R(14, 374, 335, 22), _smallStyle, new Color4(0.75f, 0.83f, 0.65f, 1));
		renderer.Text(_language.GemStopsAtTarget, R(355, 374, 251, 22), _smallStyle, palette.MutedText);
		// With no gem selected the lifted comparison is false, so the unprotected warning is
		// shown.
		bool protectedGem = SelectedGem?.Stats[StatType.GemDown] > 0;
		Color4 warning = protectedGem ? new Color4(0.75f, 0.82f, 0.7f, 1) : new Color4(0.85f, 0.76f, 0.61f, 1);
		renderer.FillRounded(R(0, 420, ContentWidth, 78), 5, protectedGem ? new Color4(0.1f, 0.145f, 0.11f, 1) : new Color4(0.157f, 0.133f, 0.09f, 1));
		renderer.OutlineRounded(R(0, 420, ContentWidth, 78), 5, protectedGem ? new Color4(0.25f, 0.33f, 0.22f, 1) : new Color4(0.39f, 0.32f, 0.2f, 1));
		renderer.Text(protectedGem ? _language.GemOrbProtection : _language.GemCriticalStops, R(14, 428, 592, 22), _bodyStyle, warning);
		renderer.Text(protectedGem ? _language.GemSafeRisk : _language.GemRisk, R(14, 453, 592, 37), _smallStyle, warning);
		renderer.Text(GemGuidance, R(0, 506, ContentWidth, 28), _smallStyle, palette.MutedText);
		renderer.Fill(R(0, 538, ContentWidth, 1), palette.FieldBorder);
		// During a run the run's own limit is shown rather than whatever the limit box now holds.
		renderer.Text(_language.GemSpendLimit(_gemRun?.Plan.MaximumGems ?? GemLimit, protectedGem), GemSpendSummaryBounds, _bodyStyle, palette.Text);
		renderer.Text(_language.GemUnused, R(0, 578, 400, Inset), _smallStyle, palette.MutedText);
		if (_gemRun is { } plan)
		{
			renderer.Text(_language.GemSpent(plan.Used, plan.Plan.MaximumGems), R(0, 604, ContentWidth, Inset), _smallStyle, palette.MutedText);
		}
		else
		{
			renderer.Text(_language.GemDurabilityHint, R(0, 604, ContentWidth, Inset), _smallStyle, palette.MutedText);
		}
		_gemStart.Draw(renderer, _buttonStyle, palette);
		if (_gemLimitInput.TryGetCaret(out RectangleF caret))
		{
			renderer.Fill(caret, palette.Text);
		}
	}
	/// <summary>
	/// Subtracting 45 leaves room for the nine 5-unit gaps between ten segments. A width of 545
	/// gives 50-unit segments, and segment 3 starts at 14 + 3 × 55 = 179.
	/// </summary>
	private RectangleF GemProgressSegment(int index)
	{
		float width = (GemProgressBounds.Width - 45) / 10;
		return R(14 + index * (width + 5), 360, width, GemProgressBounds.Height);
	}
	/// <summary>
	/// Indices below the current count are done and indices from there up to the target are
	/// pending; the rest are empty. With 4 done and target 7, indices 0–3 are done, 4–6 pending and
	/// 7–9 empty.
	/// </summary>
	private Color4 GemProgressColour(int index)
	{
		return index >= _gemCurrentCount
			? (index >= GemDisplayedTarget ? new Color4(0.2f, 0.196f, 0.173f, 1) : new Color4(0.725f, 0.804f, 0.651f, 1))
			: new Color4(0.675f, 0.553f, 0.333f, 1);
	}
	/// <summary>
	/// A 40 × 40 square, centred vertically and inset 8 from the leading edge; the right-to-left
	/// version starts 48 from the right edge.
	/// </summary>
	private RectangleF GemIconCell(RectangleF bounds)
	{
		return new RectangleF(_language.FlowDirection == UiFlowDirection.LeftToRight ? bounds.Left + 8 : bounds.Right - 48, bounds.Top + (bounds.Height - 40) / 2, 40, 40);
	}
	/// <summary>
	/// Id 0 is the placeholder option RefreshGemming adds when no gem qualifies. The text box loses
	/// 148 units: 58 for the icon side and 90 for the quantity column on the opposite side.
	/// </summary>
	private void DrawGemOption(UiRasterizer renderer, InterfacePalette palette, long id, RectangleF bounds)
	{
		if (id == 0)
		{
			renderer.Text(_language.GemNone, bounds, _smallStyle, palette.MutedText);
			return;
		}
		ItemDefinition gem = _inventory.GetDefinition(id);
		ItemPresentation.DrawCellBackground(renderer, GemIconCell(bounds), palette);
		bool left = _language.FlowDirection == UiFlowDirection.LeftToRight;
		float textLeft = left ? bounds.Left + 58 : bounds.Left + 90;
		RectangleF textBounds = new(textLeft, bounds.Top + 6, bounds.Width - 148, 24);
		renderer.Text(gem.Name, textBounds, _bodyStyle, palette.Text);
		textBounds.Y += 25;
		textBounds.Height = 22;
		renderer.Text($"+1 {_language.StatName(GemRules.Stat(gem.Shape))} · {(gem.Stats[StatType.GemDown] > 0 ? _language.GemProtected : _language.GemStandard)}", textBounds, _smallStyle, palette.MutedText);
		renderer.Text($"×{GemQuantity(id):N0}", new RectangleF(left ? bounds.Right - 90 : bounds.Left + 2, bounds.Top, 86, bounds.Height), _buttonStyle, palette.Text);
	}
	/// <summary>
	/// Icons go through the graphics device in a separate pass from the rasterised text. In the
	/// picker, visible weapons fill the weapon cells in order.
	/// </summary>
	private void DrawGemmingIcons(GraphicsDevice graphics, UiViewport viewport)
	{
		if (_pickerOpen)
		{
			int index = 0;
			foreach (InventoryItemSnapshot item in VisibleWeapons())
			{
				DrawIcon(graphics, viewport, item, WeaponCell(index++));
			}
			return;
		}
		if (SelectedGemItem is { } selected)
		{
			DrawIcon(graphics, viewport, selected, GemItemSlot);
		}
		if (SelectedGem is { } gem)
		{
			// Narrowing the bounds by 24 moves the right-to-left icon 24 further in from the right
			// edge. It does not change the left-to-right position.
			RectangleF cell = GemIconCell(_gems.Bounds with { Width = _gems.Bounds.Width - 24 });
			DrawDefinitionIcon(graphics, viewport, gem, cell);
		}
	}
	/// <summary>
	/// Drawn last so open lists overlay the tab. The panel alpha is forced to 1 so list backgrounds
	/// are opaque, while the option rows still use the original palette.
	/// </summary>
	private void DrawGemmingForeground(UiRasterizer renderer, InterfacePalette palette)
	{
		InterfacePalette pickerPalette = palette with { Panel = new Color4(palette.Panel.R, palette.Panel.G, palette.Panel.B, 1) };
		_gemTarget.DrawDropDown(renderer, _gemTargetStyle, pickerPalette);
		_gems.DrawDropDown(renderer, _buttonStyle, pickerPalette, (id, bounds) => DrawGemOption(renderer, palette, id, bounds));
	}
	/// <summary>
	/// Any click outside the limit box unfocuses it and rewrites its text from GemLimit, replacing
	/// whatever was typed. Clicks on either list return early after collapsing the other list.
	/// Every other path ends with a refresh and a redraw.
	/// </summary>
	private void ClickGemming(PointF point)
	{
		if (!_gemLimitInput.Contains(point))
		{
			_gemLimitInput.SetFocused(false);
			_gemLimitEditor.SetText(GemLimit.ToString(CultureInfo.InvariantCulture));
		}
		if (_gems.Contains(point))
		{
			// When the gem list's Click returns true, the limit is reset and any finished run is
			// discarded.
			if (_gems.Click(point))
			{
				ResetGemLimit();
				_gemRun = null;
				_gemStatus = "";
			}
			_gemTarget.Collapse();
			Invalidate();
			return;
		}
		if (_gemTarget.Contains(point))
		{
			if (_gemTarget.Click(point))
			{
				ClearGemResult();
			}
			_gems.Collapse();
			Invalidate();
			return;
		}
		_gems.Collapse();
		_gemTarget.Collapse();
		// The start button cancels an active run; otherwise it only records a plan, which
		// TakeGemmingReview consumes later.
		if (_gemStart.Contains(point) && _gemStart.IsEnabled)
		{
			if (_gemRun is { IsActive: true })
			{
				CancelGemming();
			}
			else if (CanStartGemming)
			{
				// _gemCurrentCount becomes StartingUpgrades, which CanUseGemPlan later compares
				// with the item's live gem count.
				_gemReview = new GemmingPlan(SelectedGemItem!.Value.Id, _gems.Selected, _gemCurrentCount, _gemTarget.Selected, GemLimit);
			}
		}
		else if (!GemBusy)
		{
			// The remaining controls react only when no run is busy.
			if (_gemLimitInput.Contains(point))
			{
				_gemLimitInput.PointerDown(_renderer, point, ExtendPointerSelection);
			}
			else if (_gemMaximum.Contains(point))
			{
				// Unlike ResetGemLimit, this is not capped at 10.
				_gemLimitEditor.SetText(GemOwned.ToString(CultureInfo.InvariantCulture));
				ClearGemResult();
			}
			else if (GemItemSlot.Contains(point))
			{
				_slotClicked = true;
			}
			else if (_choose.Contains(point))
			{
				OpenWeaponPicker();
			}
			else
			{
				base.OnLeftPointerDown(point);
			}
		}
		RefreshGemming();
		Invalidate();
	}
	/// <summary>
	/// Null when the slot is empty or its item is no longer in the inventory.
	/// </summary>
	private InventoryItemSnapshot? RefineItem(int slot)
	{
		return _itemRefineIds[slot] is long id && _inventory.TryGetItem(id, out InventoryItemSnapshot item) ? item : null;
	}
	private InventoryItemSnapshot? ItemOre
	{
		get
		{
			if (RefineItem(0) is not InventoryItemSnapshot primary)
			{
				return null;
			}
			// Picks the usable ore stack in the lowest inventory slot.
			return _inventory.Items.Where(item => ItemRefineRules.CanUseOre(_inventory.GetDefinition(item.ItemDefinitionId), item, primary)).OrderBy(item => item.Slot).Select(item => (InventoryItemSnapshot?)item).FirstOrDefault();
		}
	}
	/// <summary>
	/// Takes the first ore definition in definition order, independent of any chosen item.
	/// </summary>
	private ItemDefinition? ItemOreDefinition => _inventory.Definitions.Where(ItemRefineRules.IsOre).Select(item => (ItemDefinition?)item).FirstOrDefault();
	/// <summary>
	/// Sums every usable stack as long, and gives 0 without a primary.
	/// </summary>
	private long ItemOreCount =>
		RefineItem(0) is not InventoryItemSnapshot primary ? 0 :
		_inventory.Items.Where(item => ItemRefineRules.CanUseOre(_inventory.GetDefinition(item.ItemDefinitionId), item, primary)).Sum(item => (long)item.Amount);
	private RectangleF ItemCell(int slot)
	{
		// Slot 0 sits alone at the top. Slots 1 and 2 share a row 70 apart, at x 10 and x 80.
		return slot == 0 ? R(10, 100, 52, 52) : R(10 + (slot - 1) * 70, 198, 52, 52);
	}
	private RectangleF ItemOreCell => R(356, 198, 44, 44);
	private bool IsItemRefineCandidate(InventoryItemSnapshot item)
	{
		ItemDefinition definition = _inventory.GetDefinition(item.ItemDefinitionId);
		if (_itemPickSlot == 0)
		{
			return ItemRefineRules.IsEligible(definition, item);
		}
		// Contains also checks slot 0, so the primary can never be picked as its own copy, and
		// neither can an item already placed in the other copy slot.
		return RefineItem(0) is { } primary
			&& !_itemRefineIds.Contains(item.Id)
			&& ItemRefineRules.Matches(_inventory.GetDefinition(primary.ItemDefinitionId), primary, item);
	}
	/// <summary>
	/// Returns false and changes nothing for a missing or ineligible item.
	/// </summary>
	private bool SelectRefineItem(long id)
	{
		if (!_inventory.TryGetItem(id, out InventoryItemSnapshot item) || !IsItemRefineCandidate(item))
		{
			return false;
		}
		_itemRefineIds[_itemPickSlot] = id;
		// Copies and the ore choice depend on the primary, so changing the primary clears them.
		if (_itemPickSlot == 0)
		{
			_itemRefineIds[1] = _itemRefineIds[2] = null;
			_itemOre.IsChecked = false;
		}
		_pickerOpen = false;
		_itemReview = null;
		_status = "";
		RefreshItemRefine();
		Invalidate();
		UiButtonFeedback.Play();
		return true;
	}
	/// <summary>
	/// A vanished or ineligible primary clears all three slots. Otherwise each copy that vanished
	/// or stopped matching is cleared. While a submit is waiting, the buttons are locked and the
	/// start label becomes "…".
	/// </summary>
	private void RefreshItemRefine()
	{
		if (RefineItem(0) is not InventoryItemSnapshot primary || !ItemRefineRules.IsEligible(_inventory.GetDefinition(primary.ItemDefinitionId), primary))
		{
			Array.Clear(_itemRefineIds);
		}
		else
		{
			for (int index = 1; index < 3; index++)
			{
				InventoryItemSnapshot? copy = RefineItem(index);
				if (copy is null || !ItemRefineRules.Matches(_inventory.GetDefinition(primary.ItemDefinitionId), primary, copy.Value))
				{
					_itemRefineIds[index] = null;
				}
			}
		}
		if (ItemOre is null)
		{
			_itemOre.IsChecked = false;
		}
		_itemOre.Text = _language.ItemRefineOptional;
		_itemChange.Text = RefineItem(0) is null ? _language.ItemRefineChoose : _language.ItemRefineChange;
		_itemChange.IsEnabled = !_waiting;
		_itemStart.Text = _waiting ? "…" : _language.ItemRefineReview;
		_itemStart.IsEnabled = !_waiting && CurrentItemPlan() is not null;
		foreach (UiCheckBox<ItemRefineType> choice in _itemChoices)
		{
			choice.Text = ItemBonusName(choice.Action);
			choice.IsChecked = choice.Action == _itemBonus;
		}
	}
	/// <summary>
	/// A plan needs all three slots filled, and a checked ore box also needs an available ore. The
	/// ore is included only when the box is checked.
	/// </summary>
	private ItemRefinePlan? CurrentItemPlan()
	{
		return RefineItem(0) is InventoryItemSnapshot primary
			&& RefineItem(1) is InventoryItemSnapshot firstCopy
			&& RefineItem(2) is InventoryItemSnapshot secondCopy
			&& (!_itemOre.IsChecked || ItemOre is not null)
			? new ItemRefinePlan(primary, firstCopy, secondCopy, _itemBonus, _itemOre.IsChecked ? ItemOre : null)
			: null;
	}
	public ItemRefinePlan? TakeItemRefineReview()
	{
		ItemRefinePlan? plan = _itemReview;
		_itemReview = null;
		return CanSubmitItemPlan(plan) ? plan : null;
	}
	/// <summary>
	/// Refreshing first drops stale slots, so the == comparison is made against a plan built from
	/// the current inventory.
	/// </summary>
	private bool CanSubmitItemPlan(ItemRefinePlan? plan)
	{
		RefreshItemRefine();
		return plan is not null && IsOpen && _tabs.Selected == UpgradeTab.Item && !_waiting && CurrentItemPlan() == plan;
	}
	/// <summary>
	/// A refused plan only sets the "changed" status. An accepted one stores _request, using ore id
	/// 0 when there is no ore. It then sets _waiting, which RefreshItemRefine turns into locked
	/// buttons.
	/// </summary>
	public void SubmitItemRefine(ItemRefinePlan plan)
	{
		if (!CanSubmitItemPlan(plan))
		{
			_status = _language.ItemRefineChanged;
			Invalidate();
			return;
		}
		_request = new UpgradeRequestMessage(UpgradeOperation.ItemRefine, plan.Primary.Id, 0, WeaponRefineType.Attack, 0, 0, false, 1, 1, null, new ItemRefineSelection(plan.FirstCopy.Id, plan.SecondCopy.Id, plan.Bonus, plan.Ore?.Id ?? 0));
		_waiting = true;
		_status = "";
		RefreshItemRefine();
		Invalidate();
	}
}
