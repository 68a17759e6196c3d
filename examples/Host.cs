// Runs the plugin as the agent does, sets the property that its arguments name and prints it back.
#:project ../src/Commodity.ClientRequestHandler/Commodity.ClientRequestHandler.csproj
using Torritix.TechHub.Commodity;
using Torritix.TechHub.Commodity.CommodityManager;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;

var agent = new Agent();
agent.Load(new CommodityManager());
IClientRequestHandler handler = new ClientRequestHandler(agent);
agent.Load(handler);
// Requests wait until Start, so it must run before the calls below.
agent.Start();
// Expects at least five arguments: app, interface, item, property name and value. The value stays
// a string.
var (app, @interface, item) = (new ClientAppId(args[0]), new CommodityInterfaceId(args[1]), new ItemId(args[2]));
await handler.SetPropertyAsync(app, @interface, item, args[3], args[4], default);
Console.WriteLine(await handler.GetPropertyAsync(app, @interface, item, args[3], default));
agent.Stop();
