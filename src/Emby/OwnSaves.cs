using MediaBrowser.Controller.Library;
using System;
using System.Collections.Generic;
using System.Threading;

namespace IxviTix.Emby;

// Tells the user-data observer which saves came from the PLUGIN's own writes.
//
// Emby's UserDataSaved fires on EVERY save, and the event cannot say who made it. So the
// plugin's own saves are wrapped in `Begin`, and a save raised inside that scope is known to
// belong to the plugin. A foreign save of the same user that lands inside the scope cannot be
// told apart and is treated as the plugin's.
static class OwnSaves
{
    /// <summary>
    /// AsyncLocal flows the scope into awaited continuations, so saves raised after an await inside
    /// Begin are still attributed.
    /// </summary>
    private static readonly AsyncLocal<IReadOnlyList<Guid>?> Applications = new();

    // null outside any scope; inside, the applications of the innermost scope.
    public static IReadOnlyList<Guid>? Current => Applications.Value;

    public static IDisposable Begin(IReadOnlyList<Guid> applications)
    {
        // The outer value is restored on dispose, so nested scopes unwind correctly; disposing out
        // of order leaves the wrong value.
        var previous = Applications.Value;
        Applications.Value = applications;
        return new Scope(previous);
    }

    private sealed class Scope(IReadOnlyList<Guid>? previous) : IDisposable
    {
        public void Dispose() => Applications.Value = previous;
    }
}
