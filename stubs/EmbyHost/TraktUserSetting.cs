// Stand-in for the other plug-in's user setting: that plug-in registers it under "trakt" when it loads; a signed-in user has an AccessToken.
namespace EmbyHost;

public sealed class TraktUserSetting
{
    public string? AccessToken { get; set; }
}
