namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    /// <summary>
    /// Declaration of a arguments received event.
    /// </summary>
    public delegate void ArgumentsReceivedEventHandler(object sender, ArgumentsReceivedEventArguments arguments);
}
