/*
 * Holds the texts a login window shows: one record supplies a message for each login status, and a
 * second groups a dialog's title, field labels and action text.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using System.Buffers;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

/// <summary>
/// Each status string is returned by Get for the LoginStatus of the same name.
/// </summary>
sealed record LoginWindowText(
    string ConfirmPassword,
    string Connecting,
    string Authenticating,
    string AccountCreated,
    string AccountNotFound,
    string IncorrectPassword,
    string AccountAlreadyExists,
    string InvalidAccount,
    string InvalidPassword,
    string PasswordsDoNotMatch,
    string Busy,
    string ConnectionFailed,
    string UpdateRequired,
    string SignedInElsewhere)
{
    /// <summary>
    /// LoginStatus.None gives an empty string, and any value with no case, such as an undefined
    /// number cast to LoginStatus, throws ArgumentOutOfRangeException.
    /// </summary>
    public string Get(LoginStatus status) => status switch
    {
        LoginStatus.Connecting => Connecting,
        LoginStatus.Authenticating => Authenticating,
        LoginStatus.AccountCreated => AccountCreated,
        LoginStatus.AccountNotFound => AccountNotFound,
        LoginStatus.IncorrectPassword => IncorrectPassword,
        LoginStatus.AccountAlreadyExists => AccountAlreadyExists,
        LoginStatus.InvalidAccount => InvalidAccount,
        LoginStatus.InvalidPassword => InvalidPassword,
        LoginStatus.PasswordsDoNotMatch => PasswordsDoNotMatch,
        LoginStatus.Busy => Busy,
        LoginStatus.ConnectionFailed => ConnectionFailed,
        LoginStatus.UpdateRequired => UpdateRequired,
        LoginStatus.SignedInElsewhere => SignedInElsewhere,
        LoginStatus.None => string.Empty,
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };
}

/// <summary>
/// Record equality compares Labels by reference, so two instances with equal label contents in
/// separate arrays are not equal.
/// </summary>
sealed record AccountDialogText(string Title, string[] Labels, string Action);
