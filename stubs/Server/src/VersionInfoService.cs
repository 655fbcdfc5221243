// Stand-in for the version info service (https://<PublicInfoUri host>/system-rest/v1/info/app-version),
// written from the app's Controllers/VersionInfoController:
//   GET ?s=CyroRoDesktop&p=Windows  -> {"link":"<download link>","version":"<major>.<minor>.<build>"}
//   PUT {"version":"...","link":"..."} sets what GET serves (a run or a test plays the publisher).
// The start values come from the settings AppVersion:Version (default 0.0.0) and AppVersion:Link.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Stubs.Server
{
    public class VersionInfoStore
    {
        public string Version { get; set; }
        public string Link { get; set; }

        public VersionInfoStore(IConfiguration configuration)
        {
            Version = configuration["AppVersion:Version"] ?? "0.0.0";
            Link = configuration["AppVersion:Link"] ?? "https://localhost/downloads/app";
        }

        public static bool IsVersion(string version)
        {
            var parts = version?.Split('.');
            return parts != null && parts.Length >= 3 && parts.All(p => int.TryParse(p, out var n) && n >= 0);
        }
    }

    public static class VersionInfoService
    {
        public static void Map(WebApplication app)
        {
            var store = (VersionInfoStore)app.Services.GetService(typeof(VersionInfoStore));

            app.MapGet("/system-rest/v1/info/app-version", (HttpContext context) =>
            {
                if (string.IsNullOrEmpty(context.Request.Query["s"]) || string.IsNullOrEmpty(context.Request.Query["p"]))
                    return Results.Json(new { error = "query parameters s and p are required" }, statusCode: 400);
                lock (store)
                {
                    return Results.Json(new { link = store.Link, version = store.Version });
                }
            });

            app.MapPut("/system-rest/v1/info/app-version", async (HttpContext context) =>
            {
                var body = await SignerService.ReadBody(context);
                var version = SignerService.Text(body?["version"]);
                var link = SignerService.Text(body?["link"]);
                if (!VersionInfoStore.IsVersion(version))
                    return Results.Json(new { error = "version must be <major>.<minor>.<build>" }, statusCode: 400);
                lock (store)
                {
                    store.Version = version;
                    store.Link = link ?? store.Link;
                    return Results.Json(new { link = store.Link, version = store.Version });
                }
            });
        }
    }
}
