using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

/// <summary>
/// A window the game scene stacks, draws and routes the pointer to: the floating windows and the
/// main view's side buttons.
/// </summary>
internal interface IGameFloatingWindow
{
    bool IsClosable { get; }

    /// <summary>True while a press, drag or resize that began here is still held.</summary>
    bool IsInteracting { get; }

    void Close();

    bool Contains(PointF point);

    void Arrange(UiViewport viewport);

    void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette);

    bool PointerDown(MouseButtons button, PointF point, int clickCount, bool extendSelection);

    void PointerMove(PointF point);

    bool PointerUp(MouseButtons button);

    void CancelInteraction();

    Cursor GetCursor(PointF point);
}
