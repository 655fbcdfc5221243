/*
 * Backs the last copy-card screen, whose only action is closing. CloseCommand queues the Closed
 * event on the UI dispatcher at background priority and passes false, where the PIN and
 * card-insertion screens pass true.
 */
using System;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard
{
    public class FinishedViewModel : PropertyChangedBase
    {
        internal event ClosedEventHandler Closed;

        public FinishedViewModel()
        {
            CloseCommand = new DelegateCommand<string>(s => Close());
        }

        public DelegateCommand<string> CloseCommand { get; }

        private void Close()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { Closed?.Invoke(this, false); }));
        }
    }
}
