/*
 * Immutable record holding one app's uninstall outcome, prior install state and error text.
 */
namespace Autoupdater.Models
{
    public sealed record UninstallResult(string AppName, bool WasInstalled, bool Success, string ErrorMessage);
}
