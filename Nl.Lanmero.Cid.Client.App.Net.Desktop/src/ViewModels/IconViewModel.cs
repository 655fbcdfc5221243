/*
 * Shows the tray icon and animates it as a horizontal flip while at least one activation is
 * outstanding. ActivateAnimation and DeactivateAnimation adjust a shared counter. The first
 * activation resets the frame state and starts a timer, and the last deactivation only raises a
 * stop flag. The timer's Elapsed handler runs on a thread-pool thread, as System.Timers.Timer
 * does; each tick it redraws the default bitmap into a parallelogram and honours the stop flag
 * only at the end of a cycle. Close disposes the timer and the tray icon.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Timers;
using forms = System.Windows.Forms;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    public class IconViewModel
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        private readonly Bitmap _defaultIconBitmap;
        private readonly Timer _timer;
        /// <summary>
        /// Frame counter running from 1 to 17 within one flip cycle.
        /// </summary>
        private int _currentIndex;
        private readonly int _iconSize;
        private readonly int _iconIncrement;
        /// <summary>
        /// Upper-left, upper-right and lower-left corners of the destination parallelogram passed
        /// to DrawImage.
        /// </summary>
        private Point[] _cornerPoints;
        private int _activeSigningTransactionsCount;
        private bool _stopIssued;

        public forms.NotifyIcon NotifyIcon { get; }
        /// <summary>
        /// Loaded through a WPF pack URI, so a running WPF Application with this resource is needed
        /// when the class is constructed.
        /// </summary>
        private readonly Icon _defaultIcon = new Icon(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Images/ZORG-ID.ico")).Stream);
        private int _timerInterval = 100;

        public IconViewModel(forms.NotifyIcon notifyIcon)
        {
            NotifyIcon = notifyIcon;
            NotifyIcon.Icon = _defaultIcon;
            NotifyIcon.Visible = true;
            _defaultIconBitmap = _defaultIcon.ToBitmap();
            // Read after the default icon is assigned above. Example: a 32-pixel icon gives an
            // increment of 2; below 16 pixels, integer division gives 0 and the frames stop
            // moving.
            _iconSize = notifyIcon.Icon.Height;
            _iconIncrement = _iconSize / 16;
            _timer = new Timer(_timerInterval);
            _timer.Elapsed += _timer_Tick;
        }

        public void ActivateAnimation()
        {
            try
            {
                _stopIssued = false;
                // Nested activations only add to the count; the frame is reset and the timer
                // started only on the 0-to-1 transition.
                if (++_activeSigningTransactionsCount == 1)
                {
                    _currentIndex = 1;

                    _cornerPoints = new Point[] { new Point(0, 0), new Point(_iconSize, 0), new Point(0, _iconSize) };

                    _timer.Start();
                }
            }
            catch // If anything goes wrong, then show the normal icon
            {
                NotifyIcon.Icon = _defaultIcon;
            }
        }

        public void DeactivateAnimation()
        {
            try
            {
                // The count is clamped at zero, so surplus deactivations never make it negative;
                // the timer keeps running until the handler sees the flag at a cycle boundary.
                if (--_activeSigningTransactionsCount <= 0)
                {
                    _stopIssued = true;
                    _activeSigningTransactionsCount = 0;
                }
            }
            catch // If anything goes wrong, then show the normal icon
            {
                NotifyIcon.Icon = _defaultIcon;
            }
        }

        public void Deactivate()
        {
            NotifyIcon.Visible = false;
        }

        public void Close()
        {
            _timer.Dispose();
            NotifyIcon.Dispose();
        }

        private void _timer_Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                // With size 32 and increment 2, both top corners reach x 16 after 8 steps (zero
                // width), and the image is fully mirrored after 16 steps. The seventeenth tick
                // resets to the unflipped frame, so a cycle lasts 17 ticks, about 1.7 s at 100 ms.
                if (_currentIndex > 16)
                {
                    if (_stopIssued == true)
                    {
                        NotifyIcon.Icon = _defaultIcon;
                        _timer.Stop();
                        // An activation that cleared the flag meanwhile keeps the animation running.
                        if (_stopIssued == true)
                            return;
                        _timer.Start();
                    }

                    _cornerPoints[0].X = 0;
                    _cornerPoints[1].X = _iconSize;
                    _cornerPoints[2].X = 0;
                    _currentIndex = 1;
                }
                else
                {
                    _cornerPoints[0].X += _iconIncrement;
                    _cornerPoints[1].X -= _iconIncrement;
                    _cornerPoints[2].X += _iconIncrement;

                    _currentIndex++;
                }

                using (Bitmap bmp = new Bitmap(_iconSize, _iconSize))
                {
                    bmp.SetResolution(_defaultIconBitmap.HorizontalResolution, _defaultIconBitmap.VerticalResolution);

                    using (Graphics grfx = Graphics.FromImage(bmp))
                    {
                        grfx.DrawImage(_defaultIconBitmap, _cornerPoints);
                    }

                    // GetHicon creates a native icon handle that Icon.FromHandle does not own, so
                    // the handle is destroyed explicitly once the icon is assigned.
                    Icon newIcon = Icon.FromHandle(bmp.GetHicon());

                    NotifyIcon.Icon = newIcon;

                    DestroyIcon(newIcon.Handle);
                }
            }
            catch // If anything goes wrong, then show the normal icon
            {
                NotifyIcon.Icon = _defaultIcon;
            }
        }
    }
}
