namespace PosDesk.Services;

/// <summary>
/// The tokens that Authentication/Login and Authentication/Refresh return.
/// </summary>
public sealed class TokenData
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? AccessTokenExpiresAtUtc { get; set; }
}
