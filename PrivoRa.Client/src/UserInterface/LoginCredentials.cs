/*
 * Holds two separate TextEditor instances, one for the account and one for the password.
 */
namespace PrivoRa.Client.UserInterface;

internal sealed class LoginCredentials
{
    public TextEditor Account { get; } = new();
    public TextEditor Password { get; } = new();
}
