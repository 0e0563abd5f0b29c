// Stand-in for the SolnoRen web API: the friend and invitation rows of shared/api.md.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolnoRenServer
{
    public static class FriendApi
    {
        public static void Map(WebApplication app)
        {
            ServerStore store = app.Services.GetService(typeof(ServerStore)) as ServerStore;

            app.MapGet("/api/v2/friends", (HttpRequest request) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    List<object> friends = new List<object>();
                    foreach (ServerFriend friend in store.Friends.FindAll(friend => friend.OwnerId == caller.Id))
                    {
                        friends.Add(Api.FriendJson(friend));
                    }
                    return Results.Json(friends);
                });
            });

            // Adds a friend by username or phone, or with friend_token sets a friend's alias.
            app.MapPut("/api/v2/friend", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                return Api.AsCaller(request, store, caller =>
                {
                    if (form["friend_token"] != null)
                    {
                        return SetAlias(store, caller, form);
                    }
                    ServerAccount account = store.FindAccount(form["friend_username"], form["friend_phone"]);
                    if (account == null)
                    {
                        return Results.StatusCode(404);
                    }
                    ServerFriend friend = store.Friends.Find(existing => existing.OwnerId == caller.Id && existing.Account == account);
                    if (friend == null)
                    {
                        friend = new ServerFriend
                        {
                            Id = store.NextId(),
                            OwnerId = caller.Id,
                            Account = account,
                            Status = "Active",
                            CreatedOn = Api.DateString(DateTime.UtcNow)
                        };
                        store.Friends.Add(friend);
                    }
                    return Results.Json(Api.FriendJson(friend), statusCode: 201);
                });
            });

            app.MapDelete("/api/v2/friend", (HttpRequest request, long friend_id) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    if (store.Friends.RemoveAll(friend => friend.OwnerId == caller.Id && friend.Id == friend_id) == 0)
                    {
                        return Results.StatusCode(404);
                    }
                    return Results.StatusCode(204);
                });
            });

            // recipient is "phone,display name"; the invitation is a pending friend and a message.
            app.MapPost("/api/v2/invite", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                return Api.AsCaller(request, store, caller =>
                {
                    string[] recipient = (form["recipient"] ?? "").Split(',', 2);
                    string phone = recipient[0];
                    string displayName = recipient.Length > 1 ? recipient[1] : "";
                    if (phone == "")
                    {
                        return Results.StatusCode(400);
                    }
                    ServerFriend friend = new ServerFriend
                    {
                        Id = store.NextId(),
                        OwnerId = caller.Id,
                        Phone = phone,
                        DisplayName = displayName,
                        Status = "Pending",
                        CreatedOn = Api.DateString(DateTime.UtcNow)
                    };
                    store.Friends.Add(friend);
                    ServerMessage message = store.AddMessage(caller, null, phone, displayName, form["message"], 24 * 60, "0");
                    return Results.Json(new[]
                    {
                        new
                        {
                            message_id = message.Id,
                            phone_number = phone,
                            status = "Pending",
                            friend = new
                            {
                                id = friend.Id,
                                alias = friend.Alias,
                                status = friend.Status,
                                created_on = friend.CreatedOn,
                                friend = new { phone = phone, display_name = displayName }
                            }
                        }
                    }, statusCode: 201);
                });
            });
        }

        /// <summary>
        /// friend_token is the Base64 of the friend's membership token, sent unescaped, so a '+'
        /// arrives as a space.
        /// </summary>
        private static IResult SetAlias(ServerStore store, ServerAccount caller, Form form)
        {
            string membershipToken;
            try
            {
                membershipToken = Encoding.UTF8.GetString(Convert.FromBase64String(form["friend_token"].Replace(' ', '+')));
            }
            catch (FormatException)
            {
                return Results.StatusCode(404);
            }
            ServerFriend friend = store.Friends.Find(existing => existing.OwnerId == caller.Id && existing.Account != null && existing.Account.MembershipToken == membershipToken);
            if (friend == null)
            {
                return Results.StatusCode(404);
            }
            friend.Alias = form["friend_alias"];
            return Results.Json(Api.FriendJson(friend));
        }
    }
}
