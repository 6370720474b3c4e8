// Stand-in for the Emby server's SDK: the plug-in model, services, tasks, logging and query types the plug-in calls.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string DataPath { get; }
        string PluginConfigurationsPath { get; }
    }
}

namespace MediaBrowser.Common.Plugins
{
    public interface IHasWebPages { IEnumerable<PluginPageInfo> GetPages(); }

    /// <summary>What the host sees of any plug-in's configuration, whatever its type.</summary>
    public interface IHasPluginConfiguration
    {
        Type ConfigurationType { get; }
        BasePluginConfiguration Configuration { get; }
        void UpdateConfiguration(BasePluginConfiguration configuration);
    }

    /// <summary>Configuration is read from "{Name}.xml" in the configurations folder on first use and written back by UpdateConfiguration.</summary>
    public abstract class BasePlugin<T> : IHasPluginConfiguration where T : BasePluginConfiguration, new()
    {
        private readonly IApplicationPaths _paths;
        private readonly IXmlSerializer _xml;
        private readonly object _gate = new();
        private T? _configuration;

        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            _paths = applicationPaths;
            _xml = xmlSerializer;
        }

        public abstract string Name { get; }
        public virtual Guid Id => GetType().GUID;
        public virtual string Description => "";
        public Version? Version => GetType().Assembly.GetName().Version;
        public string DataFolderPath => Path.Combine(_paths.DataPath, Name);
        public string ConfigurationFilePath => Path.Combine(_paths.PluginConfigurationsPath, Name + ".xml");
        public Type ConfigurationType => typeof(T);

        public T Configuration
        {
            get
            {
                lock (_gate)
                    return _configuration ??= File.Exists(ConfigurationFilePath)
                        ? (T)_xml.DeserializeFromFile(typeof(T), ConfigurationFilePath) : new T();
            }
        }

        BasePluginConfiguration IHasPluginConfiguration.Configuration => Configuration;

        public void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            lock (_gate)
            {
                _xml.SerializeToFile(configuration, ConfigurationFilePath);
                _configuration = (T)configuration;
            }
        }
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration { }

    public class PluginPageInfo
    {
        public string Name { get; set; } = "";
        public string? DisplayName { get; set; }
        public string EmbeddedResourcePath { get; set; } = "";
        public bool EnableInUserMenu { get; set; }
        public bool IsMainConfigPage { get; set; }
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IXmlSerializer
    {
        object DeserializeFromFile(Type type, string file);
        void SerializeToFile(object obj, string file);
    }
}

namespace MediaBrowser.Model.Services
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RouteAttribute(string path, string verbs) : Attribute
    {
        public string Path => path;
        public string Verbs => verbs;
    }

    public interface IReturn { }
    public interface IReturn<T> : IReturn { }
    public interface IReturnVoid : IReturn { }
    public interface IService { }

    /// <summary>The incoming HTTP request, as far as the server's own code reads it.</summary>
    public interface IRequest { string? GetHeader(string name); }

    public interface IRequiresRequest { IRequest Request { get; set; } }
}

namespace MediaBrowser.Model.Tasks
{
    public interface IScheduledTask
    {
        string Name { get; }
        string Key { get; }
        string Description { get; }
        string Category { get; }
        Task Execute(CancellationToken cancellationToken, IProgress<double> progress);
        IEnumerable<TaskTriggerInfo> GetDefaultTriggers();
    }

    public class TaskTriggerInfo
    {
        public const string TriggerInterval = "IntervalTrigger";
        public string Type { get; set; } = "";
        public long? IntervalTicks { get; set; }
    }
}

namespace MediaBrowser.Model.Logging
{
    public interface ILogManager { ILogger GetLogger(string name); }

    public interface ILogger { void ErrorException(string message, Exception exception, params object[] paramList); }
}

namespace MediaBrowser.Model.Querying
{
    public class UserQuery { }

    public class QueryResult<T>
    {
        public T[] Items { get; set; } = [];
        public int TotalRecordCount { get; set; }
    }
}

namespace MediaBrowser.Model.Entities
{
    public enum SortOrder { Ascending, Descending }

    public enum UserDataSaveReason { PlaybackStart, PlaybackProgress, PlaybackFinished, TogglePlayed, UpdateUserRating, UpdateUserData, Import }
}

namespace MediaBrowser.Model.Users
{
    public class UserPolicy { public bool IsAdministrator { get; set; } }
}

namespace MediaBrowser.Controller
{
    public interface IServerApplicationHost
    {
        string SystemId { get; }
        string FriendlyName { get; }
    }
}

namespace MediaBrowser.Controller.Plugins
{
    public interface IServerEntryPoint : IDisposable { void Run(); }
}

namespace MediaBrowser.Controller.Net
{
    using MediaBrowser.Controller.Entities;
    using MediaBrowser.Model.Services;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class AuthenticatedAttribute : Attribute { }

    public interface IAuthorizationContext { AuthorizationInfo GetAuthorizationInfo(IRequest requestContext); }

    public class AuthorizationInfo
    {
        public User? User { get; set; }
        /// <summary>0 when the request carries no user.</summary>
        public long UserId { get; set; }
    }

    public enum SecurityExceptionType { Unauthenticated, Forbidden }

    public class SecurityException(string message, SecurityExceptionType type) : Exception(message)
    {
        public SecurityExceptionType SecurityExceptionType => type;
    }
}
