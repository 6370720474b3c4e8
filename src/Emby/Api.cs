/*
 * Declares the account API routes under /IxviTix and the service that answers them, along with the
 * Emby plugin registration, its configuration and a scheduled sync task. There are two kinds of
 * route: requests about the caller's own account, and admin requests that act for any user. Every
 * handler first resolves the signed-in caller and checks admin rights where needed. It then passes
 * a user id string from EmbyMapping.Id to the SyncRuntime held in the static EntryPoint.Instance.
 * Async runtime calls are blocked on synchronously. Most handlers finish by re-reading that user's
 * status and mapping it to a StatusDto.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Tasks;
using IxviTix.Sync.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxviTix.Emby
{
    // ---- own account -------------------------------------------------------

    [Route("/IxviTix/Me/Status", "GET")]
    [Authenticated]
    public sealed class MeStatus : IReturn<IxviTixService.StatusDto> { }

    [Route("/IxviTix/Me/Link", "POST")]
    [Authenticated]
    public sealed class MeLink : IReturn<IxviTixService.StatusDto> { }

    [Route("/IxviTix/Me/Unlink", "POST")]
    [Authenticated]
    public sealed class MeUnlink : IReturn<IxviTixService.StatusDto> { }

    [Route("/IxviTix/Me/Settings", "PUT")]
    [Authenticated]
    public sealed class MeSettings : IReturn<IxviTixService.StatusDto>
    {
        /// <summary>
        /// A new instance starts with the three sync switches on and the remaining flags off; Copy
        /// passes each value through unchanged.
        /// </summary>
        public bool SyncEnabled { get; set; } = true;
        public bool ServerToMp { get; set; } = true;
        public bool MpToServer { get; set; } = true;
        /// <summary>
        /// Nullable, unlike the other flags, so a null reaches UserSettings.RatingsToServer as null
        /// rather than false.
        /// </summary>
        public bool? RatingsToServer { get; set; }
        public bool UnwatchToMp { get; set; }
        public bool ResumeToServer { get; set; }
        public bool ToWatch { get; set; }
    }

    /// <summary>
    /// Declared as returning object because the handler answers with an anonymous object carrying
    /// only Count.
    /// </summary>
    [Route("/IxviTix/Me/BringEarlierWatches", "POST")]
    [Authenticated]
    public sealed class MeBringEarlierWatches : IReturn<object> { }

    [Route("/IxviTix/Me/ToWatch/Reset", "POST")]
    [Authenticated]
    public sealed class MeResetToWatch : IReturn<IxviTixService.StatusDto> { }

    // ---- admin -------------------------------------------------------------

    [Route("/IxviTix/Status", "GET")]
    [Authenticated]
    public sealed class AdminStatus : IReturn<IxviTixService.StatusPage> { }

    /// <summary>
    /// Filled from the route segment as raw text; AdminTarget parses and checks it before any
    /// runtime call.
    /// </summary>
    [Route("/IxviTix/Users/{UserId}/Link", "POST")]
    [Authenticated]
    public sealed class AdminLink : IReturn<IxviTixService.StatusDto>
    {
        public string UserId { get; set; } = "";
    }

    [Route("/IxviTix/Users/{UserId}/Unlink", "POST")]
    [Authenticated]
    public sealed class AdminUnlink : IReturn<IxviTixService.StatusDto>
    {
        public string UserId { get; set; } = "";
    }

    [Route("/IxviTix/SyncNow", "POST")]
    [Authenticated]
    public sealed class AdminSyncNow : IReturnVoid { }

    /// <summary>
    /// The account API. Users manage their own link; administrators may act for any user.
    /// </summary>
    public sealed class IxviTixService : IService, IRequiresRequest
    {
        /// <summary>
        /// Used only to resolve the caller: _auth reads the current request, and _users looks up
        /// users by id and lists them for the admin page.
        /// </summary>
        private readonly IAuthorizationContext _auth;
        private readonly IUserManager _users;

        public IxviTixService(IAuthorizationContext auth, IUserManager users)
        {
            _auth = auth;
            _users = users;
        }

        /// <summary>
        /// Set through IRequiresRequest. Caller passes it to the authorization context, so every
        /// handler depends on it being set before it runs.
        /// </summary>
        public IRequest Request { get; set; }

        public object Get(MeStatus request)
        {
            // Resolved before the startup check, so an unauthenticated request fails with the
            // security error even while the runtime is absent.
            var callerId = CallerId();
            var startup = NotStarted();
            // A recorded startup failure is returned as data. If no failure is recorded, the call
            // falls through to Runtime(), which throws the "starting" error.
            if (startup != null) return new StatusDto { StartupFailure = startup };
            return Dto(Runtime().Status(callerId));
        }

        public object Post(MeLink request) => Link(CallerId());

        public object Post(MeUnlink request) => Unlink(CallerId());

        public object Put(MeSettings request)
        {
            var caller = CallerId();
            // The save completes before Status is read, so the returned DTO already reflects the
            // new settings.
            Runtime().SaveSettingsAsync(caller, Copy(request),
                CancellationToken.None).GetAwaiter().GetResult();
            return Dto(Runtime().Status(caller));
        }

        public object Post(MeBringEarlierWatches request)
        {
            var caller = CallerId();
            return new { Count = Runtime().BringEarlierWatches(caller) };
        }

        public object Post(MeResetToWatch request)
        {
            var caller = CallerId();
            Runtime().ResetToWatch(caller);
            return Dto(Runtime().Status(caller));
        }

        public object Get(AdminStatus request)
        {
            RequireAdmin();
            var startup = NotStarted();
            if (startup != null) return new StatusPage { StartupFailure = startup };
            var runtime = Runtime();
            // Builds one row per server user, sorted by name case-insensitively. Each row uses the
            // same EmbyMapping.Id form as CallerId, so runtime.Status finds the same user whether
            // it is asked here or by that user.
            var rows = _users.GetUsers(new MediaBrowser.Model.Querying.UserQuery()).Items
                .OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
                .Select(u => new UserRow
                {
                    Id = EmbyMapping.Id(u.InternalId),
                    Name = u.Name,
                    Status = Dto(runtime.Status(EmbyMapping.Id(u.InternalId))),
                })
                .ToList();
            // ClientConfigured is true only when the runtime options hold a non-empty client id.
            return new StatusPage
            {
                ClientConfigured = EntryPoint.Instance.Options.ClientId.Length > 0,
                Users = rows,
            };
        }

        /// <summary>
        /// AdminTarget runs first, so the admin check and the user-existence check both happen
        /// before any link work starts.
        /// </summary>
        public object Post(AdminLink request) => Link(AdminTarget(request.UserId));

        public object Post(AdminUnlink request) => Unlink(AdminTarget(request.UserId));

        /// <summary>
        /// Only wakes the runtime and returns nothing; the sync itself is not awaited.
        /// </summary>
        public void Post(AdminSyncNow request)
        {
            RequireAdmin();
            Runtime().WakeAll();
        }

        // ---- shared actions -------------------------------------------

        private object Link(string userId)
        {
            // Only LinkStartFailedException is turned into an InvalidOperationException carrying
            // its Reason; any other exception propagates unchanged.
            try
            {
                Runtime().Links.StartAsync(userId, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (LinkStartFailedException ex)
            {
                throw new InvalidOperationException("IxviTix could not start the link (" + ex.Reason + ")");
            }
            return Dto(Runtime().Status(userId));
        }

        private object Unlink(string userId)
        {
            Runtime().Links.UnlinkAsync(userId, CancellationToken.None).GetAwaiter().GetResult();
            return Dto(Runtime().Status(userId));
        }

        /// <summary>
        /// Returns null once a runtime exists. Otherwise it returns EntryPoint.StartupFailure,
        /// which may itself be null.
        /// </summary>
        private static string NotStarted()
        {
            if (EntryPoint.Instance?.Runtime != null) return null;
            return EntryPoint.StartupFailure;
        }

        /// <summary>
        /// Throws whenever EntryPoint.Instance or its Runtime is null, so every handler that
        /// reaches this point fails the same way during startup.
        /// </summary>
        private static SyncRuntime Runtime() =>
            EntryPoint.Instance?.Runtime
            ?? throw new InvalidOperationException("IxviTix is starting. Try again in a moment.");

        /// <summary>
        /// Prefers the user object already attached to the authorization info. Failing that, it
        /// looks the user up by UserId, but only when that id is non-zero. With neither, it throws
        /// an Unauthenticated SecurityException.
        /// </summary>
        internal User Caller()
        {
            var auth = _auth.GetAuthorizationInfo(Request);
            var user = auth?.User ?? (auth != null && auth.UserId != 0 ? _users.GetUserById(auth.UserId) : null);
            if (user == null)
                throw new SecurityException("IxviTix needs a signed-in user.", SecurityExceptionType.Unauthenticated);
            return user;
        }

        private string CallerId() => EmbyMapping.Id(Caller().InternalId);

        private void RequireAdmin()
        {
            // The comparison with true treats a null Policy the same as a non-admin.
            if (Caller().Policy?.IsAdministrator != true)
                throw new SecurityException("Only an administrator can manage other people's IxviTix links.", SecurityExceptionType.Forbidden);
        }

        /// <summary>
        /// Rejects an id that does not parse or that names no user on the server. It returns
        /// EmbyMapping.Id of the parsed value rather than the raw string, so the runtime receives
        /// the same form that CallerId produces.
        /// </summary>
        private string AdminTarget(string userId)
        {
            RequireAdmin();
            var id = EmbyMapping.ParseId(userId);
            if (id == null || _users.GetUserById(id.Value) == null)
                throw new ArgumentException("No such user on this server.");
            return EmbyMapping.Id(id.Value);
        }

        private static UserSettings Copy(MeSettings s) => new UserSettings
        {
            SyncEnabled = s.SyncEnabled,
            ServerToMp = s.ServerToMp,
            MpToServer = s.MpToServer,
            RatingsToServer = s.RatingsToServer,
            UnwatchToMp = s.UnwatchToMp,
            ResumeToServer = s.ResumeToServer,
            ToWatch = s.ToWatch,
        };

        /// <summary>
        /// The enum fields become strings through ToString. UserCode, VerificationUri and
        /// CodeExpiresAt are null whenever Status carries no Pending value.
        /// </summary>
        private static StatusDto Dto(UserStatus s) => new StatusDto
        {
            State = s.State.ToString(),
            Username = s.Username,
            UserCode = s.Pending?.UserCode,
            VerificationUri = s.Pending?.VerificationUri,
            CodeExpiresAt = s.Pending?.ExpiresAt,
            Failure = s.Failure,
            Trakt = s.Trakt.ToString(),
            Settings = s.Settings,
            LastPassAt = s.LastPassAt,
            LastPassOutcome = s.LastPassOutcome,
            PendingReleases = s.PendingReleases,
            ReviewItems = s.ReviewItems,
            BaselineCount = s.BaselineCount,
            ToWatch = s.ToWatch,
        };

        /// <summary>
        /// Handlers set StartupFailure only when the runtime has not started; in that case every
        /// other field keeps its default.
        /// </summary>
        public sealed class StatusDto
        {
            public string State { get; set; } = "";
            public string Username { get; set; }
            public string UserCode { get; set; }
            public string VerificationUri { get; set; }
            public DateTimeOffset? CodeExpiresAt { get; set; }
            public string Failure { get; set; }
            public string StartupFailure { get; set; }
            public string Trakt { get; set; } = "";
            public UserSettings Settings { get; set; } = new UserSettings();
            public DateTimeOffset? LastPassAt { get; set; }
            public string LastPassOutcome { get; set; }
            public int PendingReleases { get; set; }
            public int ReviewItems { get; set; }
            public int BaselineCount { get; set; }
            public string ToWatch { get; set; }
        }

        public sealed class UserRow
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public StatusDto Status { get; set; } = new StatusDto();
        }

        public sealed class StatusPage
        {
            public bool ClientConfigured { get; set; }
            public string StartupFailure { get; set; }
            public List<UserRow> Users { get; set; } = new List<UserRow>();
        }
    }

    // ---- plugin ----------------------------------------------------------

    public sealed class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
    {
        /// <summary>
        /// Sets the static Instance to the plugin object most recently constructed.
        /// </summary>
        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            Instance = this;
        }

        public static Plugin Instance { get; private set; }

        public override string Name => "IxviTix";
        public override Guid Id => Guid.Parse("8b3c2f4e-5d6a-4e7b-9c1d-2e3f4a5b6c7d");
        public override string Description =>
            "Syncs watches and favorites between Emby and IxviTix, and keeps a To Watch playlist.";

        public IEnumerable<PluginPageInfo> GetPages()
        {
            return new[]
            {
                new PluginPageInfo
                {
                    Name = "IxviTixUser",
                    DisplayName = "IxviTix",
                    EmbeddedResourcePath = GetType().Namespace + ".Pages.user.html",
                    EnableInUserMenu = true,
                },
                new PluginPageInfo
                {
                    Name = "IxviTixAdmin",
                    DisplayName = "IxviTix (server)",
                    EmbeddedResourcePath = GetType().Namespace + ".Pages.admin.html",
                    IsMainConfigPage = true,
                },
                new PluginPageInfo
                {
                    Name = "IxviTixUserJs",
                    EmbeddedResourcePath = GetType().Namespace + ".Pages.user.js",
                },
                new PluginPageInfo
                {
                    Name = "IxviTixAdminJs",
                    EmbeddedResourcePath = GetType().Namespace + ".Pages.admin.js",
                },
            };
        }

        /// <summary>Supplied by the build; empty for an unconfigured build.</summary>
        internal static string BuiltClientId =>
            typeof(Plugin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "IxviTixClientId")?.Value ?? "";
    }

    public sealed class PluginConfiguration : BasePluginConfiguration
    {
        public string Label { get; set; } = "";
        public string ApiBase { get; set; } = "https://platform.example/";
        public string Resource { get; set; } = "https://platform.example";

        public string ClientIdOverride { get; set; } = "";
    }

    /// <summary>
    /// Execute only wakes the runtime, and does nothing if the runtime is absent. It reports 100
    /// right away and returns a completed task without waiting for the sync.
    /// </summary>
    public sealed class SyncTask : IScheduledTask
    {
        public string Name => "IxviTix sync";
        public string Key => "IxviTixSync";
        public string Description => "Syncs every linked user with IxviTix now.";
        public string Category => "IxviTix";

        public Task Execute(System.Threading.CancellationToken cancellationToken, IProgress<double> progress)
        {
            EntryPoint.Instance?.Runtime?.WakeAll();
            progress.Report(100);
            return Task.CompletedTask;
        }

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            // A six-hour interval: 6 × 3600 s × 10,000,000 ticks per second gives 216,000,000,000
            // ticks.
            yield return new TaskTriggerInfo
            {
                Type = TaskTriggerInfo.TriggerInterval,
                IntervalTicks = TimeSpan.FromHours(6).Ticks,
            };
        }
    }
}
