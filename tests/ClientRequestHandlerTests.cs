/*
 * xUnit tests that build the request handler over the stub agent, with a CommodityManager loaded
 * ahead of it. They check two things: that requests made before the agent starts stay pending
 * until Start, and that calls made after Start give results that match the commodity manager's
 * property table and subscriptions.
 */
#:package xunit.v3@4.0.3
#:project ../src/Commodity.ClientRequestHandler/Commodity.ClientRequestHandler.csproj
using Torritix.TechHub.Commodity;
using Torritix.TechHub.Commodity.CommodityManager;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Xunit;

namespace Torritix.TechHub.Tests;

/// <summary>
/// The test class is also the observer passed to SubscribeAsync, so every notification lands in
/// _changes.
/// </summary>
public class ClientRequestHandlerTests : IObserver<EventArgs>
{
    private readonly Agent _agent = new();
    private readonly IClientRequestHandler _handler;
    private readonly ClientAppId _app = new("app");
    private readonly CommodityInterfaceId _fruit = new("Fruit");
    private readonly ItemId _apple = new("apple");
    private int _changes;

    public ClientRequestHandlerTests()
    {
        _agent.Load(new CommodityManager());
        _handler = new ClientRequestHandler(_agent);
        _agent.Load(_handler);
    }

    public void OnNext(EventArgs value) => _changes++;
    public void OnError(Exception error) { }
    public void OnCompleted() { }

    [Fact]
    public async Task RequestsWaitUntilInitialized()
    {
        var early = _handler.GetCommodityInterfacesAsync(_app, default).AsTask();
        // A token that is already cancelled must end the waiting call with
        // OperationCanceledException or a subclass, since ThrowsAnyAsync accepts derived types.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _handler.GetItemsAsync(_app, _fruit, new CancellationToken(true)));
        // The pause lets background work run, so a still-pending request shows it waits for Start
        // rather than being merely slow.
        await Task.Delay(100);
        Assert.False(early.IsCompleted);
        _agent.Start();
        await early;
    }

    [Fact]
    public async Task RequestsReachTheCommodityManager()
    {
        _agent.Start();
        var subscription = await _handler.SubscribeAsync(_app, _fruit, _apple, "price", this, default);
        await _handler.SetPropertyAsync(_app, _fruit, _apple, "price", 3, default);
        await _handler.UnsubscribeAsync(_app, _fruit, _apple, subscription, default);
        await _handler.SetPropertyAsync(_app, _fruit, _apple, "price", 4, default);
        // Subscribe, then set 3, gives one notification; after unsubscribing, setting 4 must give
        // none, so the count stays at 1.
        Assert.Equal(1, _changes);
        Assert.Equal(4, await _handler.GetPropertyAsync(_app, _fruit, _apple, "price", default));
        // Only the key (Fruit, apple, price) was ever set, so each listing holds exactly one
        // entry, and "color" is unsupported.
        Assert.Equal([_fruit], await _handler.GetCommodityInterfacesAsync(_app, default));
        Assert.Equal([_apple], await _handler.GetItemsAsync(_app, _fruit, default));
        Assert.True(await _handler.IsOperationSupportedAsync(_app, _fruit, _apple, CommodityOperation.Get, "price", default));
        Assert.False(await _handler.IsOperationSupportedAsync(_app, _fruit, _apple, CommodityOperation.Get, "color", default));
    }
}
