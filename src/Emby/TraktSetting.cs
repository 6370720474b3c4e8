using IxviTix.Sync.Core;
using System.Reflection;

namespace IxviTix.Emby;

// Classifies a Trakt user setting that is read reflectively, so this assembly is not bound
// to one Trakt build.
static class TraktSetting
{
    // A setting type that is not registered, or no setting, is Clear. A setting without a
    // string AccessToken is an unrecognised layout and answers Unknown; a token means Blocked.
    public static TraktGate Classify(bool typeRegistered, object? setting)
    {
        if (!typeRegistered || setting is null)
        {
            return TraktGate.Clear;
        }
        // Looked up by name on the runtime type, so any build exposing a string AccessToken is
        // read the same way.
        var property = setting.GetType().GetProperty("AccessToken");
        if (property is null || property.PropertyType != typeof(string))
        {
            return TraktGate.Unknown;
        }
        // An empty token counts as not signed in, the same as no setting.
        return string.IsNullOrEmpty((string?)property.GetValue(setting))
            ? TraktGate.Clear
            : TraktGate.Blocked;
    }
}
