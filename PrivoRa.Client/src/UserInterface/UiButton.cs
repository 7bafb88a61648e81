using System;
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

//Publishes the shared Classic interface click once per activated push-button invocation.
internal static class UiButtonFeedback
{
	/// <summary>
	/// Subscribers run synchronously inside Activate, before the action value is returned.
	/// </summary>
	public static event Action? Activated;

	public static void Play() => Activated?.Invoke();
}

internal sealed class UiButton<TAction> : UiFocusableNode where TAction : struct, Enum
{
	//Buttons start enabled; callers disable them through IsEnabled.
	public UiButton(float width, float height, string text, TAction action)
	{
		DesiredSize = new SizeF(width, height);
		Text = text;
		Action = action;
		IsEnabled = true;
	}

	public override SizeF DesiredSize { get; }
	public TAction Action { get; set; }
	public string Text { get; set; }
	public bool IsHovered { get; set; }
	public bool IsPressed { get; set; }
	public bool IsEnabled { get; set; }
	//Primary buttons are drawn with the accent button surface.
	public bool IsPrimary { get; init; }

	public bool Contains(PointF point) => IsEnabled && Bounds.Contains(point);

	//Every activation, whether from keyboard or pointer, produces the shared Classic feedback once.
	public TAction Activate()
	{
		UiButtonFeedback.Play();
		return Action;
	}

	public void Draw(UiRasterizer renderer, UiTextStyle textStyle, InterfacePalette palette)
	{
		// Focus shares the hover look, so keyboard focus and pointer hover cannot be told apart on
		// a button.
		UiWindowChrome.DrawButtonSurface(renderer, Bounds, palette, IsEnabled, IsPrimary, IsHovered || IsFocused, IsPressed);
		renderer.Text(Text, Bounds, textStyle, IsEnabled ? palette.Text : palette.MutedText);
	}
}
