/*
 * Plain data holder for one optional nonce string, with public setters.
 */
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer;

public class CompleteDevicePreregistrationRequest
{
    public string? Nonce { get; set; }
}
