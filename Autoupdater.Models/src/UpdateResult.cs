/*
 * Immutable record holding one app's update outcome and error text.
 */
namespace Autoupdater.Models;

public sealed record UpdateResult(string AppName, bool Success, string ErrorMessage);
