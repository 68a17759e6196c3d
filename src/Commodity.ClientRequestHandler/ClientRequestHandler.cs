/*
 * Serves client requests about commodity interfaces, items, properties and event subscriptions by
 * passing each one, after a startup wait, to the commodity manager plugin. The constructor sets up
 * a dependency helper for that manager and an initialization tracker with three conditions: base
 * class initialized, manager dependency callback fired, and manager resolvable. Either the
 * dependency callback or the base-initialized handler may be the one that completes these
 * conditions, so both re-check them and signal initialization. Every request method awaits that
 * signal and then calls the manager with the same arguments. Stopping the plugin cancels and
 * disposes the inherited token source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Torritix.TechHub.Commodity.CommodityManager.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.TechHub.Commodity;

/// <summary>
/// The server side part of the tech hub client.
/// </summary>
[DtpPlugin("{b958ae4e-12bd-4135-afe3-6c4843a093c7}", Name, Description)]
[DtpPublisher]
[PluginRequires(Id = "{f76b9737-7e3a-482d-9b95-4c6d517bb8b7}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
[PluginRequires(Id = "{a9071903-ac2d-4051-9a8f-9e213a3dce96}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
[PluginRequires(Id = "{c073f24f-5935-4be4-a5ad-ae7233b8e554}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
[PublishedUnelevatedInterface(typeof(IClientRequestHandler))]
[DependencyKnownTypes(typeof(ICommodityManager), typeof(IDataManager))]
public class ClientRequestHandler : BaseClientRequestHandler<IDataManager>, IAgentPlugin, IClientRequestHandler, IInitializationNotificationSupport
{
    private const string Name = "Commodity Client Request Handler Plugin";
    private const string LogId = "CdtyCrh";
    private const string Description = "Server side client SDK for Commodity interactions.";
    /// <summary>
    /// Set from the base initialization notification and read by the tracker's first condition.
    /// </summary>
    private bool _baseInitialized = false;
    /// <summary>
    /// Set only by the dependency helper's callback and never reset.
    /// </summary>
    private bool _commodityManagerInitialized = false;


    /// <summary>
    /// Resolved through the helper on every access rather than cached; the third initialization
    /// condition treats a null result as not ready.
    /// </summary>
    private ICommodityManager _commodityManager => _pluginHelper.GetPlugin<ICommodityManager>();
    private readonly InitializationNotificationSupport _notificationSupport;
    private readonly PluginDependencyHelper _pluginHelper;

    public ClientRequestHandler(IAgent agent) : base(agent, LogId)
    {
        // The callback reads _notificationSupport when it runs, not when the lambda is created, so
        // it uses the tracker assigned below. It re-checks all conditions because base
        // initialization may already have finished.
        _pluginHelper = new PluginDependencyHelper(this._agent, this._log, [typeof(ICommodityManager)], (args) =>
        {
            _commodityManagerInitialized = true;
            if (_notificationSupport.InitializationConditionsMet())
            {
                _notificationSupport.SignalInitialization();
            }
        });

        // Each entry pairs a label with a predicate that is evaluated at check time, so later
        // changes to the flags or to manager resolution are picked up.
        _notificationSupport = new InitializationNotificationSupport(this, _log, [
            new("Base Class initialized", () => _baseInitialized),
            new("Commodity Manager initialized", () => _commodityManagerInitialized),
            new("Commodity Manager ready", () => _commodityManager != null)
        ]);

        // Re-raises the tracker's state changes as this plugin's own
        // InitializationStateNotification.
        _notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification.SafeInvoke(s, e);

        // since the call to BaseInitialized is asynchronous (and not awaited), we need to
        // catch up here with the possibility that it already completed - therefore we simply check ourselves as well.
        _ = Task.Run(async () =>
        {
            // Subscribing before reading the current state means a change after the read still
            // reaches OnBaseInitialized. The explicit check below covers a change made before the
            // subscription.
            base.InitializationStateNotification += (s, e) => OnBaseInitialized(e.CurrentState);
            var state = await base.GetCurrentInitializationStateAsync();
            if (state == InitializationState.Initialized)
            {
                OnBaseInitialized(state);
            }
        }, _tokenSource.Token);
    }

    private void OnBaseInitialized(InitializationState state)
    {
        // Any state other than Initialized clears the flag, so a later non-initialized
        // notification makes the first condition fail again.
        _baseInitialized = state == InitializationState.Initialized;
        // Signals only when every condition holds, so the caller that completes the set last
        // triggers the signal.
        if (_notificationSupport.InitializationConditionsMet())
        {
            _notificationSupport.SignalInitialization();
        }
    }

    /// <inheritdoc />
    public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

    /// <inheritdoc />
    public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
        => await _notificationSupport.GetCurrentInitializationStateAsync();

    /// <inheritdoc />
    AgentPluginInfo IAgentPlugin.GetAgentPluginInfo()
        => new()
        {
            PluginName = Name,
            PluginGuid = Torritix.TechHub.Common.PluginInformation.Commodity.ClientRequestHandler.Guid,
            PluginVersion = "2.2.2.7456",
            PluginDescription = Description,
            PluginEnabled = true,
            PluginApiVersion = "2.2.2.7456",
        };

    /// <inheritdoc />
    void IAgentPlugin.OnStartPlugin()
    {
        _log.Trace("Starting ClientRequestHandler...");
        // The Disposable's action runs when the using block ends, so the empty block only logs the
        // start message pair.
        using (new Disposable(() => _log.Trace("Started ClientRequestHandler."), _log))
        {
        }
    }

    /// <inheritdoc />
    void IAgentPlugin.OnStopPlugin()
    {
        _log.Trace("Stopping ClientRequestHandler...");
        using (new Disposable(() => _log.Trace("Stopped ClientRequestHandler."), _log))
        {
            // Also cancels the constructor's Task.Run if it has not started yet. The
            // null-conditional calls and the null assignment leave a second stop with nothing to
            // cancel or dispose.
            this._tokenSource?.Cancel();
            this._tokenSource?.Dispose();
            this._tokenSource = null;
        }
    }

    /// <inheritdoc />
    async ValueTask<IEnumerable<CommodityInterfaceId>> IClientRequestHandler.GetCommodityInterfacesAsync(ClientAppId clientApp, CancellationToken ct)
    {
        // Every request waits until initialization has been signalled; the caller's token lets it
        // give up the wait.
        await _notificationSupport.WaitForStartAsync(ct);
        return await _commodityManager.GetCommodityInterfacesAsync(clientApp, ct);
    }

    /// <inheritdoc />
    async Task<IEnumerable<ItemId>> IClientRequestHandler.GetItemsAsync(ClientAppId clientApp, CommodityInterfaceId @interface, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        return await _commodityManager.GetItemsAsync(clientApp, @interface, ct);
    }

    /// <inheritdoc />
    async ValueTask<bool> IClientRequestHandler.IsOperationSupportedAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, CommodityOperation operation, string member, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        // The manager takes member before operation, so the order of these two arguments differs
        // from this method's parameters.
        return await _commodityManager.IsOperationSupportedAsync(clientApp, @interface, item, member, operation, ct);
    }

    /// <inheritdoc />
    async Task<object> IClientRequestHandler.GetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string property, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        // The value comes back as an untyped object, just as the manager returns it.
        return await _commodityManager.GetPropertyAsync(clientApp, @interface, item, property, ct);
    }

    /// <inheritdoc />
    async Task IClientRequestHandler.SetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string property, object value, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        await _commodityManager.SetPropertyAsync(clientApp, @interface, item, property, value, ct);
    }

    /// <inheritdoc />
    async Task<CommodityEventSubscriptionId> IClientRequestHandler.SubscribeAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, string eventName, IObserver<EventArgs> observer, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        // The observer is passed on unchanged. The returned id is the one UnsubscribeAsync expects
        // later.
        return await _commodityManager.SubscribeAsync(clientApp, @interface, item, eventName, observer, ct);
    }

    /// <inheritdoc />
    async Task IClientRequestHandler.UnsubscribeAsync(ClientAppId clientApp, CommodityInterfaceId @interface, ItemId item, CommodityEventSubscriptionId subscription, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        // Uses the same wait as the other requests, so an unsubscribe sent before startup
        // completes waits for the signal too.
        await _commodityManager.UnsubscribeAsync(clientApp, @interface, item, subscription, ct);
    }
}
