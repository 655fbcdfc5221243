// Stand-in for the servers that the app and the SDK reach over the network: the directory, the
// copy-card relay, the reader service websocket, the version info service, the signer REST
// service and the web gateway (SignalR 2, GatewayHub.cs). One ASP.NET Core program, HTTPS on
// 127.0.0.1:443 (settings below), state in memory.
// stubs/start-servers.sh makes the certificates, maps the host names and starts it.
//
// Settings (configuration keys; as environment variables write "__" for ":"):
//   StandIn:Address   listen address, default 127.0.0.1
//   StandIn:Port      listen port, default 443
//   StandIn:CertFile  PEM server certificate (required)
//   StandIn:KeyFile   PEM private key of that certificate (required)
//   AppVersion:Version / AppVersion:Link          served by the version info stand-in
//   Directory:DomainGroupUras                      see DirectoryService.cs
//   Relay:PersonalisationTimeoutSeconds            see CopyCardRelay.cs
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
            var configuration = builder.Configuration;

            var address = IPAddress.Parse(configuration["StandIn:Address"] ?? "127.0.0.1");
            var port = int.Parse(configuration["StandIn:Port"] ?? "443");
            var certFile = configuration["StandIn:CertFile"] ?? throw new InvalidOperationException("StandIn:CertFile not set");
            var keyFile = configuration["StandIn:KeyFile"] ?? throw new InvalidOperationException("StandIn:KeyFile not set");
            var serverCertificate = X509Certificate2.CreateFromPemFile(certFile, keyFile);

            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(address, port, listen =>
                {
                    listen.Protocols = HttpProtocols.Http1;
                    listen.UseHttps(new HttpsConnectionAdapterOptions
                    {
                        ServerCertificate = serverCertificate,
                        SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        // The directory knows the user by the card's TLS client certificate; the
                        // other services take none. The card certificates come from a test CA, so
                        // any certificate is accepted here and read by the routes that need it.
                        ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                        ClientCertificateValidation = (certificate, chain, errors) => true,
                        CheckCertificateRevocation = false
                    });
                });
            });

            builder.Services.AddSingleton<DirectoryStore>();
            builder.Services.AddSingleton<RelayStore>();
            builder.Services.AddSingleton<SignerStore>();
            builder.Services.AddSingleton<VersionInfoStore>();

            var app = builder.Build();
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

            DirectoryService.Map(app);
            CopyCardRelay.Map(app);
            ReaderService.Map(app);
            VersionInfoService.Map(app);
            SignerService.Map(app);
            GatewayHub.Map(app);

            app.Run();
        }
    }
}
