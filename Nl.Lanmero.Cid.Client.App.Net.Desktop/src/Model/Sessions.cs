/*
 * Observable list of sessions that raises collection-change events when sessions are added or
 * removed.
 */
using System.Collections.ObjectModel;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class Sessions : ObservableCollection<Session>
    {
    }
}
