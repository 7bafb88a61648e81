namespace PrivoRa.Client.UserInterface;

//Focusable controls attach keyboard capabilities without making every layout node stateful.
internal abstract class UiFocusableNode : UiLayoutNode
{
	public bool IsFocused { get; private set; }

	/// <summary>
	/// Overrides must call the base so IsFocused stays in step with the scope.
	/// </summary>
	public virtual void SetFocused(bool focused) => IsFocused = focused;
}
