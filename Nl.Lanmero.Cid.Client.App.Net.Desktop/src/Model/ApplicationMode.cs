/*
 * Modes the application can run in; None (0) is an unset field's value.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public enum ApplicationMode
    {
        None = 0,
        Session = 1,
        CopyCard = 2,
    }
}
