namespace Ixvidor.Updater;

/// <summary>
/// Thrown for every refusal of the updater; the message is a plain sentence meant for the user.
/// </summary>
public sealed class UpdaterException(string message) : Exception(message);
