// Stand-in for the SolnoRen web API: the message rows of shared/api.md, with its rules: a message
// expires time_to_live minutes after it is sent, and a Read receipt on a delete-on-read message
// brings its expiry to at most 60 seconds away. When a message arrives for an account whose
// notification type is WP7 and whose notification token is a registered push channel, it sets that
// channel's tile count to the account's unread count, as the real service pushes a tile to the phone.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolnoRenServer
{
    public static class MessageApi
    {
        public static void Map(WebApplication app)
        {
            ServerStore store = app.Services.GetService(typeof(ServerStore)) as ServerStore;

            app.MapPost("/api/v2/message", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                return Api.AsCaller(request, store, caller =>
                {
                    ServerAccount recipient = null;
                    if (!string.IsNullOrEmpty(form["recipient_token"]))
                    {
                        recipient = store.FindByMembershipToken(form["recipient_token"]);
                        if (recipient == null)
                        {
                            return Results.StatusCode(404);
                        }
                    }
                    else if (string.IsNullOrEmpty(form["recipient_id"]))
                    {
                        return Results.StatusCode(404);
                    }
                    long timeToLive;
                    long.TryParse(form["message_ttl"], out timeToLive);
                    ServerMessage message = store.AddMessage(caller, recipient, form["recipient_id"], null, form["message_body"] ?? "", timeToLive, form["message_dor"]);
                    message.BinaryMimetype = form["binary_mimetype"];
                    message.BinaryMessage = form["binary_message"];
                    SetTileCount(store, store.RecipientOf(message));
                    return Results.Json(Api.MessageJson(store, message), statusCode: 201);
                });
            });

            app.MapGet("/api/v2/message", (HttpRequest request, string message_id) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    ServerMessage message = FindOwnMessage(store, caller, message_id);
                    if (message == null)
                    {
                        return Results.StatusCode(404);
                    }
                    return Results.Json(Api.MessageJson(store, message));
                });
            });

            // direction is received and/or sent; status=new keeps only messages still New.
            app.MapGet("/api/v2/messages", (HttpRequest request) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    Dictionary<string, List<object>> lists = new Dictionary<string, List<object>>();
                    foreach (string direction in request.Query["direction"])
                    {
                        List<object> list = new List<object>();
                        foreach (ServerMessage message in store.Messages)
                        {
                            store.ExpireIfDue(message);
                            bool blnOwnDirection = direction == "received" ? store.RecipientOf(message) == caller : message.Sender == caller;
                            if (blnOwnDirection && (request.Query["status"] != "new" || message.Status == "New"))
                            {
                                list.Add(Api.MessageJson(store, message));
                            }
                        }
                        lists[direction] = list;
                    }
                    return Results.Json(lists);
                });
            });

            // Receipts: status=Delivered or Read, message_id repeated; answers 204 or 404 per id.
            app.MapPut("/api/v2/messages", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                return Api.AsCaller(request, store, caller =>
                {
                    string status = form["status"];
                    Dictionary<string, int> results = new Dictionary<string, int>();
                    foreach (string id in form.All("message_id"))
                    {
                        ServerMessage message = FindOwnMessage(store, caller, id);
                        if (message == null || store.RecipientOf(message) != caller || message.Status == "New-Expired" || message.Status == "Expired"
                            || (status != "Delivered" && status != "Read"))
                        {
                            results[id] = 404;
                            continue;
                        }
                        if (status == "Read")
                        {
                            message.Status = "Read";
                            DateTime deleteOnReadExpiry = DateTime.UtcNow.AddSeconds(60);
                            if (message.DeleteOnRead == "1" && deleteOnReadExpiry < message.ExpiresOn)
                            {
                                message.ExpiresOn = deleteOnReadExpiry;
                            }
                        }
                        else if (message.Status == "New")
                        {
                            message.Status = "Delivered";
                        }
                        results[id] = 204;
                    }
                    return Results.Json(results);
                });
            });

            // The status of each sent message: Delivered or Read, else 304 (New), 410 (expired) or 404.
            app.MapGet("/api/v2/messages/status", (HttpRequest request) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    Dictionary<string, object> statuses = new Dictionary<string, object>();
                    foreach (string id in request.Query["message_id"])
                    {
                        ServerMessage message = FindOwnMessage(store, caller, id);
                        if (message == null)
                        {
                            statuses[id] = 404;
                        }
                        else if (message.Status == "Delivered" || message.Status == "Read")
                        {
                            statuses[id] = message.Status;
                        }
                        else
                        {
                            statuses[id] = message.Status == "New" ? 304 : 410;
                        }
                    }
                    return Results.Json(statuses);
                });
            });

            // Erases the caller's messages from the server.
            app.MapDelete("/api/v2/messages", (HttpRequest request) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    foreach (string id in request.Query["message_id"])
                    {
                        ServerMessage message = FindOwnMessage(store, caller, id);
                        if (message != null)
                        {
                            store.Messages.Remove(message);
                        }
                    }
                    return Results.StatusCode(204);
                });
            });

            app.MapGet("/api/v2/attachment", (HttpRequest request, string message_id) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    ServerMessage message = FindOwnMessage(store, caller, message_id);
                    if (message == null)
                    {
                        return Results.StatusCode(404);
                    }
                    if (message.Status == "New-Expired" || message.Status == "Expired")
                    {
                        return Results.StatusCode(410);
                    }
                    return Results.Json(new
                    {
                        message_id = message.Id,
                        binary_mimetype = message.BinaryMimetype,
                        binary_message = message.BinaryMessage
                    });
                });
            });
        }

        /// <summary>
        /// Sets the recipient's channel to the count of received messages not yet Read and not
        /// expired.
        /// </summary>
        private static void SetTileCount(ServerStore store, ServerAccount recipient)
        {
            if (recipient == null || recipient.NotificationType != "WP7" || !store.Devices.ContainsKey(recipient.NotificationToken ?? ""))
            {
                return;
            }
            int unread = 0;
            foreach (ServerMessage message in store.Messages)
            {
                store.ExpireIfDue(message);
                if (store.RecipientOf(message) == recipient && (message.Status == "New" || message.Status == "Delivered"))
                {
                    unread++;
                }
            }
            store.TileCounts[recipient.NotificationToken] = unread;
        }

        /// <summary>
        /// The message with that id when the caller sent or received it, after the expiry rule;
        /// else null.
        /// </summary>
        private static ServerMessage FindOwnMessage(ServerStore store, ServerAccount caller, string messageId)
        {
            ServerMessage message = store.Messages.Find(existing => existing.Id.ToString() == messageId);
            if (message == null || (message.Sender != caller && store.RecipientOf(message) != caller))
            {
                return null;
            }
            store.ExpireIfDue(message);
            return message;
        }
    }
}
