namespace Torderio.App.Updater;

/// <summary>
/// Progress report for the app updater: a message and whether it is a failure, which the tray pipes
/// into the speech-bubble.
/// </summary>
public sealed record UpdateStatusMessage(string Message, bool IsError);
