// Stand-in for the tech hub agent, its SDK, the tech hub's common library and the plugins that the agent hands in.
namespace Torritix.Client.Framework.Interfaces
{
    public interface ILog { void Trace(string message); }
}

namespace Torritix.Client.Framework.Common
{
    using Torritix.Client.Framework.Interfaces;

    public class ConsoleLog(string logId) : ILog
    {
        public void Trace(string message) => Console.Error.WriteLine($"[{logId}] {message}");
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    using Torritix.TechHub.Sdk.Common.PluginInterfaces;

    public enum InitializationState { NotInitialized, Initialized }

    public class InitializationStateEventArgs(InitializationState currentState) : EventArgs
    {
        public InitializationState CurrentState { get; } = currentState;
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; init; }
        public string PluginGuid { get; init; }
        public string PluginVersion { get; init; }
        public string PluginDescription { get; init; }
        public string PluginApiVersion { get; init; }
        public bool PluginEnabled { get; init; }
    }

    public class Agent : IAgent
    {
        private readonly List<object> _plugins = [];
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task Started => _started.Task;

        public void Load(object plugin) => _plugins.Add(plugin);

        public object GetPlugin(Type type) => _plugins.FirstOrDefault(type.IsInstanceOfType);

        public void Start()
        {
            foreach (var plugin in _plugins.OfType<IAgentPlugin>().Where(p => p.GetAgentPluginInfo().PluginEnabled))
                plugin.OnStartPlugin();
            _started.SetResult();
        }

        public void Stop()
        {
            foreach (var plugin in _plugins.OfType<IAgentPlugin>())
                plugin.OnStopPlugin();
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public readonly record struct ClientAppId(string Value);
    public readonly record struct CommodityInterfaceId(string Value);
    public readonly record struct ItemId(string Value);
    public readonly record struct CommodityEventSubscriptionId(int Value);
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface IAgent
    {
        Task Started { get; }
        object GetPlugin(Type type);
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs> InitializationStateNotification;
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler
{
    using Torritix.TechHub.Common.PluginInterfaces.Commodity;
    using Torritix.TechHub.Sdk.Common.Identifiers;

    public interface IClientRequestHandler
    {
        ValueTask<IEnumerable<CommodityInterfaceId>> GetCommodityInterfacesAsync(ClientAppId clientApp, CancellationToken ct);
        Task<IEnumerable<ItemId>> GetItemsAsync(ClientAppId clientApp, CommodityInterfaceId @interface, CancellationToken ct);
        ValueTask<bool> IsOperationSupportedAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, CommodityOperation operation, string member, CancellationToken ct);
        Task<object> GetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string property, CancellationToken ct);
        Task SetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string property, object value, CancellationToken ct);
        Task<CommodityEventSubscriptionId> SubscribeAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string eventName, IObserver<EventArgs> observer, CancellationToken ct);
        Task UnsubscribeAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, CommodityEventSubscriptionId subscription, CancellationToken ct);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class EventHandlerExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Sdk.Common.PluginInterfaces;

    public record InitializationCondition(string Description, Func<bool> IsMet);

    public class InitializationNotificationSupport(object owner, ILog log, IEnumerable<InitializationCondition> conditions)
    {
        private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        public bool InitializationConditionsMet() => conditions.All(c => c.IsMet());

        public void SignalInitialization()
        {
            if (!_initialized.TrySetResult()) return;
            log.Trace("Initialized.");
            InitializationStateNotification?.Invoke(owner, new(InitializationState.Initialized));
        }

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync()
            => new(_initialized.Task.IsCompleted ? InitializationState.Initialized : InitializationState.NotInitialized);

        public Task WaitForStartAsync(CancellationToken ct) => _initialized.Task.WaitAsync(ct);
    }

    public class PluginDependencyHelper
    {
        private readonly IAgent _agent;

        public PluginDependencyHelper(IAgent agent, ILog log, Type[] dependencies, Action<EventArgs> resolved)
        {
            _agent = agent;
            _ = Task.Run(async () =>
            {
                await agent.Started;
                if (dependencies.All(d => agent.GetPlugin(d) != null))
                {
                    log.Trace("Dependencies resolved.");
                    resolved(EventArgs.Empty);
                }
            });
        }

        public T GetPlugin<T>() => (T)_agent.GetPlugin(typeof(T));
    }

    public class Disposable(Action dispose, ILog log) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses
{
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Sdk.Common.PluginInterfaces;

    public abstract class BaseClientRequestHandler<TDataManager>
    {
        protected readonly IAgent _agent;
        protected readonly ILog _log;
        protected CancellationTokenSource _tokenSource = new();
        private volatile InitializationState _state;

        protected BaseClientRequestHandler(IAgent agent, string logId)
        {
            _agent = agent;
            _log = new ConsoleLog(logId);
            _ = Task.Run(() =>
            {
                _state = InitializationState.Initialized;
                InitializationStateNotification?.Invoke(this, new(_state));
            });
        }

        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => new(_state);
    }
}

namespace Torritix.TechHub.Common.PluginInformation.Commodity
{
    public static class ClientRequestHandler
    {
        public const string Guid = "{b958ae4e-12bd-4135-afe3-6c4843a093c7}";
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    public class DtpPluginAttribute(string id, string name, string description) : Attribute;

    public class DtpPublisherAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public bool AllowDynamicResolving { get; set; }
    }

    public class PublishedUnelevatedInterfaceAttribute(Type type) : Attribute;

    public class DependencyKnownTypesAttribute(params Type[] types) : Attribute;
}

namespace Torritix.TechHub.Common.PluginInterfaces.Commodity
{
    public enum CommodityOperation { Get, Set, Subscribe }
}

namespace Torritix.TechHub.DataManager.Interfaces
{
    public interface IDataManager;
}

namespace Torritix.TechHub.Commodity.CommodityManager.Interfaces
{
    using Torritix.TechHub.Common.PluginInterfaces.Commodity;
    using Torritix.TechHub.Sdk.Common.Identifiers;

    public interface ICommodityManager
    {
        Dictionary<(CommodityInterfaceId Interface, ItemId Item, string Property), object> Properties { get; }
        List<(ItemId Item, string EventName, IObserver<EventArgs> Observer)> Subscriptions { get; }

        ValueTask<IEnumerable<CommodityInterfaceId>> GetCommodityInterfacesAsync(ClientAppId clientApp, CancellationToken ct)
            => new(Properties.Keys.Select(k => k.Interface).Distinct().ToArray());

        Task<IEnumerable<ItemId>> GetItemsAsync(ClientAppId clientApp, CommodityInterfaceId @interface, CancellationToken ct)
            => Task.FromResult<IEnumerable<ItemId>>(Properties.Keys.Where(k => k.Interface == @interface).Select(k => k.Item).Distinct().ToArray());

        ValueTask<bool> IsOperationSupportedAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string member, CommodityOperation operation, CancellationToken ct)
            => new(Properties.ContainsKey((@interface, item, member)));

        Task<object> GetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string property, CancellationToken ct)
            => Task.FromResult(Properties[(@interface, item, property)]);

        Task SetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string property, object value, CancellationToken ct)
        {
            Properties[(@interface, item, property)] = value;
            foreach (var s in Subscriptions.Where(s => s.Item == item && s.EventName == property))
                s.Observer.OnNext(EventArgs.Empty);
            return Task.CompletedTask;
        }

        Task<CommodityEventSubscriptionId> SubscribeAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string eventName, IObserver<EventArgs> observer, CancellationToken ct)
        {
            Subscriptions.Add((item, eventName, observer));
            return Task.FromResult(new CommodityEventSubscriptionId(Subscriptions.Count - 1));
        }

        Task UnsubscribeAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, CommodityEventSubscriptionId subscription, CancellationToken ct)
        {
            Subscriptions[subscription.Value] = default;
            return Task.CompletedTask;
        }
    }
}

namespace Torritix.TechHub.Commodity.CommodityManager
{
    using Torritix.TechHub.Commodity.CommodityManager.Interfaces;
    using Torritix.TechHub.Sdk.Common.Identifiers;

    public class CommodityManager : ICommodityManager
    {
        public Dictionary<(CommodityInterfaceId Interface, ItemId Item, string Property), object> Properties { get; } = [];
        public List<(ItemId Item, string EventName, IObserver<EventArgs> Observer)> Subscriptions { get; } = [];
    }
}
