// Stand-in for the SolnoRen web API and its push service, which cannot be reached here: a small
// working replacement, in memory, answering what the client calls (shared/api.md).
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SolnoRenServer
{
    public static class Server
    {
        /// <summary>
        /// Starts the server where --urls says, by default where App.xaml points the client.
        /// </summary>
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Builds the server with its settings file and every endpoint; the ServerStore service
        /// holds its data.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            ServerSettings settings = builder.Configuration.GetSection("SolnoRen").Get<ServerSettings>();
            builder.Services.AddSingleton(new ServerStore(settings));
            // The client's models name their JSON fields exactly, so names are written as they are.
            builder.Services.Configure<JsonOptions>(options => options.SerializerOptions.PropertyNamingPolicy = null);

            WebApplication app = builder.Build();
            AccountApi.Map(app);
            FriendApi.Map(app);
            MessageApi.Map(app);
            PushApi.Map(app);
            return app;
        }
    }

    /// <summary>
    /// The keys and secrets that the client's App.xaml holds.
    /// </summary>
    public class ServerSettings
    {
        public string ApiKey { get; set; }
        public string PushKey { get; set; }
        public string PushSecret { get; set; }
        public string PushMasterSecret { get; set; }
    }
}
