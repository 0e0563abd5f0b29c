// Stand-in for the SolnoRen push service: the device registration and live tile rows of
// shared/api.md. A tile count is kept for its channel instead of reaching a phone.
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolnoRenServer
{
    public static class PushApi
    {
        public static void Map(WebApplication app)
        {
            ServerStore store = app.Services.GetService(typeof(ServerStore)) as ServerStore;

            app.MapPut("/api/v2/device", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                lock (store.Lock)
                {
                    if (!Api.HasPushCredentials(request, store, store.Settings.PushSecret))
                    {
                        return Results.StatusCode(401);
                    }
                    bool blnRegistered = store.Devices.ContainsKey(form["channel_uri"] ?? "");
                    store.Devices[form["channel_uri"] ?? ""] = form["device_type"];
                    return Results.StatusCode(blnRegistered ? 200 : 201);
                }
            });

            app.MapPost("/api/v2/push", async (HttpRequest request, string channel_uri) =>
            {
                if (!Api.HasPushCredentials(request, store, store.Settings.PushMasterSecret))
                {
                    return Results.StatusCode(401);
                }
                XDocument tile = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
                XNamespace wp = "WPNotification";
                lock (store.Lock)
                {
                    if (!store.Devices.ContainsKey(channel_uri))
                    {
                        return Results.StatusCode(404);
                    }
                    store.TileCounts[channel_uri] = (int)tile.Root.Element(wp + "Tile").Element(wp + "Count");
                    return Results.StatusCode(200);
                }
            });
        }
    }
}
