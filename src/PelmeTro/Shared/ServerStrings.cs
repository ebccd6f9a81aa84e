namespace PelmeTro.Shared;

/// <summary>Marker type for the server's localized strings (<see cref="ServerStringsLocalizer"/>).</summary>
public sealed class ServerStrings
{
}
