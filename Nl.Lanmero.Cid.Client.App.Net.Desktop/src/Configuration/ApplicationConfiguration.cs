/*
 * Holds the desktop app's server settings and two lookup tables of known environments. The
 * constructor reads the server URI, the public-info URI and the revocation settings from
 * AppSettings. It also fills the instance table of signing environments, whose ZD0 entry mirrors
 * the configured server. EnvironmentCode maps the configured server back to a known code by host
 * and protocol. The static relay table is keyed by such codes for post-issuance use elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Environment = Nl.Lanmero.Cid.Client.Sdk.Environment;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;

public class ApplicationConfiguration
{
#region PostIssuanceConfig
/// <summary>
/// Pair of relay endpoints for one environment: an HTTPS relay URI and a WebSocket URI.
/// </summary>
public class PostIssuanceEnvironment
{
    public Uri? BlueXRelayUri { get; set; }
    public Uri? WebsocketUri { get; set; }

}
/// <summary>
/// Static and keyed by environment code. Only NL2, CT1, ZD5, ZD6 and ZD7 appear, so a lookup with
/// any other code, ZD0 included, finds nothing and the copy-card controller throws
/// ConfigurationErrorsException.
/// </summary>
public static readonly Dictionary<string, PostIssuanceEnvironment> PostIssuanceConfig = new()
{
    { "NL2", new PostIssuanceEnvironment{BlueXRelayUri = new Uri("https://relay-one.example/icmp/BlueX-Relay.php?entryPoint=SmartcardCopy"), WebsocketUri = new Uri("wss://relay-one.example/ws")}},
    { "CT1", new PostIssuanceEnvironment{BlueXRelayUri = new Uri("https://relay-two.example/icmp/BlueX-Relay.php?entryPoint=SmartcardCopy"), WebsocketUri = new Uri("wss://relay-two.example/ws")}},
    { "ZD5", new PostIssuanceEnvironment{BlueXRelayUri = new Uri("https://relay-three.example/icmp/BlueX-Relay.php?entryPoint=SmartcardCopy"), WebsocketUri = new Uri("wss://relay-three.example/ws")}},
    { "ZD6", new PostIssuanceEnvironment{BlueXRelayUri = new Uri("https://relay-four.example/icmp/BlueX-Relay.php?entryPoint=SmartcardCopy"), WebsocketUri = new Uri("wss://relay-four.example/ws")}},
    { "ZD7", new PostIssuanceEnvironment{BlueXRelayUri = new Uri("https://relay-five.example/icmp/BlueX-Relay.php?entryPoint=SmartcardCopy"), WebsocketUri = new Uri("wss://relay-five.example/ws")}}
};
#endregion
    /// <summary>
    /// AppSettings are read on every construction. A missing ServerUri makes ToLower throw
    /// NullReferenceException, and a missing or non-numeric RevocationValidationType makes
    /// int.Parse throw.
    /// </summary>
    public ApplicationConfiguration()
    {
        ServerUri = ConfigurationManager.AppSettings.Get("ServerUri");
        PublicInfoUri = ConfigurationManager.AppSettings.Get("PublicInfoUri");
        // The protocol comes from a case-insensitive substring test anywhere in the URI. For
        // example, a ServerUri ending in /application gives Web and one ending in /signer-rest
        // gives Rest; only ZD0 uses this derived protocol.
        Protocol protocol = ServerUri.ToLower().Contains("application") ? Protocol.Web : Protocol.Rest;
        // The integer is cast without a range check, so a number outside the enum's defined
        // members still yields a value.
        RevocationValidationType = (RevocationValidationType)int.Parse(ConfigurationManager.AppSettings.Get("RevocationValidationType"));
        RevocationValidationDataPath = ConfigurationManager.AppSettings.Get("RevocationValidationDataPath");

        // Known environments. Do not change code, URLs or Protocols, they are subject to external specs and source configurations
        Environments = new Dictionary<string, Environment>();
        // ZD0 describes whatever server is configured. EnvironmentCode compares the other entries
        // against its protocol and returns ZD0 when none fits.
        Environments.Add("ZD0", new Environment { Code = "ZD0", Protocol = protocol, Url = ServerUri });
        Environments.Add("ZD1", new Environment { Code = "ZD1", Protocol = Protocol.Web, Url = "https://signer-one.example/application" });
        Environments.Add("ZD2", new Environment { Code = "ZD2", Protocol = Protocol.Web, Url = "https://signer-two.example/application" });
        Environments.Add("ZD3", new Environment { Code = "ZD3", Protocol = Protocol.Web, Url = "https://signer-three.example/application" });
        Environments.Add("ZD4", new Environment { Code = "ZD4", Protocol = Protocol.Web, Url = "https://signer-four.example/application" });
        Environments.Add("ZD5", new Environment { Code = "ZD5", Protocol = Protocol.Rest, Url = "https://signer-three.example/signer-rest" });
        Environments.Add("ZD6", new Environment { Code = "ZD6", Protocol = Protocol.Rest, Url = "https://signer-four.example/signer-rest" });
        Environments.Add("ZD7", new Environment {Code = "ZD7", Protocol = Protocol.Rest, Url = "https://signer-five.example/signer-rest" });
        Environments.Add("ZD8", new Environment { Code = "ZD8", Protocol = Protocol.Web, Url = "https://signer-six.example/application" });
        Environments.Add("ZD9", new Environment { Code = "ZD9", Protocol = Protocol.Web, Url = "https://signer-seven.example/application" });
        Environments.Add("NL2", new Environment { Code = "NL2", Protocol = Protocol.Rest, Url = "https://signer-eight.example/signer-rest" });
        Environments.Add("CT1", new Environment { Code = "CT1", Protocol = Protocol.Rest, Url = "https://signer-nine.example/signer-rest" });
    }

    public string? AuthenticationCertificatePassword { get; private set; }
    public string? AuthenticationCertificatePath { get; private set; }

    public string ServerUri { get; private set; }

    public string PublicInfoUri { get; private set; }
    public RevocationValidationType RevocationValidationType { get; private set; }
    public string RevocationValidationDataPath { get; private set; }

    internal Dictionary<string, Environment> Environments { get; set; }

    /// <summary>
    /// Matching is on host and protocol, ignoring the path. ZD3 and ZD5 share a host, as do ZD4
    /// and ZD6; the protocol ServerUri selects (as for ZD0) tells them apart.
    /// </summary>
    internal string EnvironmentCode
    {
        get
        {
            var uri = new Uri(ServerUri);

            foreach (Environment environment in Environments.Values)
            {
                // new Uri throws UriFormatException when ServerUri is not an absolute URI. Both
                // hosts are lower-cased and trimmed before comparing.
                string host = new Uri(ServerUri).Host.ToLower().Trim();
                string environmentHost = new Uri(environment.Url).Host.ToLower().Trim();
                // ZD0 is skipped because its host is always the configured one and would always
                // match. Host-and-protocol pairs are unique among the other entries, so at most
                // one can match and enumeration order does not change the result. Example: a
                // ServerUri on ZD5's host ending in /signer-rest derives Rest, so ZD3 on the same
                // host fails as Web and ZD5 is returned.
                if (host.Equals(environmentHost) && environment.Protocol == Environments["ZD0"].Protocol && environment.Code != "ZD0")
                {
                    return environment.Code;
                }
            }

            // Fallback for a server whose host matches no known entry, or matches only under the
            // other protocol.
            return "ZD0";
        }
    }
}
