// Stand-in for the SolnoRen web API: the account rows of shared/api.md.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolnoRenServer
{
    public static class AccountApi
    {
        public static void Map(WebApplication app)
        {
            ServerStore store = app.Services.GetService(typeof(ServerStore)) as ServerStore;

            app.MapPost("/api/v2/account", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                if (form["key"] != store.Settings.ApiKey)
                {
                    return Results.StatusCode(401);
                }
                if (string.IsNullOrEmpty(form["username"]) || string.IsNullOrEmpty(form["password"]))
                {
                    return Results.StatusCode(400);
                }
                lock (store.Lock)
                {
                    string phone = form["phone"] ?? "";
                    if (store.FindAccount(form["username"], null) != null || (phone != "" && store.FindAccount(null, phone) != null))
                    {
                        return Results.StatusCode(409);
                    }
                    ServerAccount account = new ServerAccount
                    {
                        Id = store.NextId(),
                        Username = form["username"],
                        DisplayName = string.IsNullOrEmpty(form["display_name"]) ? form["username"] : form["display_name"],
                        Password = form["password"],
                        Phone = phone,
                        CountryCode = form["country_code"],
                        Status = "Active",
                        DeleteOnReadSetting = "",
                        DeleteHistorySettings = "",
                        NotificationToken = "",
                        NotificationType = "",
                        ProfilePublic = "",
                        LoginToken = Api.NewToken(),
                        MembershipToken = Api.NewToken(),
                        CreatedOn = Api.DateString(DateTime.UtcNow)
                    };
                    store.Accounts.Add(account);
                    return Results.Json(Api.AccountJson(account), statusCode: 201);
                }
            });

            app.MapPost("/api/v2/login", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                lock (store.Lock)
                {
                    ServerAccount account = store.FindAccount(form["username"], form["phone"]);
                    if (account == null || account.Password != form["password"])
                    {
                        return Results.StatusCode(401);
                    }
                    return Results.Json(Api.AccountJson(account));
                }
            });

            app.MapPut("/api/v2/account", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                return Api.AsCaller(request, store, account =>
                {
                    int ttlSetting;
                    if (int.TryParse(form["setting_ttl"], out ttlSetting))
                    {
                        account.TtlSetting = ttlSetting;
                    }
                    account.DeleteOnReadSetting = form["setting_dor"] ?? account.DeleteOnReadSetting;
                    account.DeleteHistorySettings = form["setting_dh"] ?? account.DeleteHistorySettings;
                    account.DisplayName = form["display_name"] ?? account.DisplayName;
                    account.NotificationType = form["notification_type"] ?? account.NotificationType;
                    account.NotificationToken = form["notification_token"] ?? account.NotificationToken;
                    account.ProfilePublic = form["profile_public"] ?? account.ProfilePublic;
                    account.Password = form["password"] ?? account.Password;
                    return Results.Json(Api.AccountJson(account));
                });
            });

            app.MapPut("/api/v2/account/password", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                lock (store.Lock)
                {
                    ServerAccount account = store.FindAccount(form["username"], form["phone"]);
                    if (account == null)
                    {
                        return Results.StatusCode(412);
                    }
                    // The new password would go out by SMS, which cannot be sent here; it stays in
                    // the store.
                    account.Password = Api.NewToken().Substring(0, 8);
                    return Results.StatusCode(200);
                }
            });

            app.MapGet("/api/v2/contact", (HttpRequest request, string address) =>
            {
                return Api.AsCaller(request, store, caller =>
                {
                    ServerAccount contact = store.FindAccount(address, null) ?? store.FindAccount(null, address);
                    if (contact == null || contact.ProfilePublic != "1")
                    {
                        return Results.Json(new object[0]);
                    }
                    return Results.Json(new[] { Api.FriendAccountJson(contact) });
                });
            });

            app.MapPost("/api/v2/product/log", async (HttpRequest request) =>
            {
                Form form = await Form.ReadAsync(request);
                return Api.AsCaller(request, store, caller =>
                {
                    store.ClientLogs.Add(form["username"] + ": " + form["log"]);
                    return Results.StatusCode(201);
                });
            });
        }
    }
}
