// Stand-in for the SolnoRen web API: the message rows of shared/api.md.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolnoRenServer
{
    public static class MessageApi
    {
        public static void Map(WebApplication app)
        {
            ServerStore store = app.Services.GetService(typeof(ServerStore)) as ServerStore;

            app.MapGet("/api/v2/message", (HttpRequest request, long message_id) =>
            {
                lock (store.Lock)
                {
                    ServerAccount caller = Api.Authenticate(request, store);
                    if (caller == null)
                    {
                        return Results.StatusCode(401);
                    }
                    ServerMessage message = store.Messages.Find(existing => existing.Id == message_id);
                    if (message == null || (message.Sender != caller && store.RecipientOf(message) != caller))
                    {
                        return Results.StatusCode(404);
                    }
                    return Results.Json(Api.MessageJson(store, message));
                }
            });
        }
    }
}
