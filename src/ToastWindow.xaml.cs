using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

namespace Perfect_World_Launcher
{
    /// <summary>
    /// Toast placed above the Windows taskbar in the lower right corner. It slides in from
    /// the right on entry and fades out when dismissed or after ~20 s.
    /// </summary>
    public partial class ToastWindow : Window
    {
        /// <summary>
        /// Toasts currently on screen. The count gives a new toast its stacking slot; entries leave
        /// on Closed.
        /// </summary>
        private static readonly List<ToastWindow> Open = new List<ToastWindow>();
        private const double Lifetime = 20;                 // seconds before the toast fades out
        private Action _onMute;                             // mutes this kind of notice
        private bool _closing;

        public ToastWindow()
        {
            InitializeComponent();
        }

        /// <summary>Shows a toast above the others. <paramref name="onMute"/> is invoked when the
        /// mute control is clicked.</summary>
        public static void ShowToast(string kicker, string title, string sub, bool topmost, Action onMute)
        {
            var w = new ToastWindow();
            w.KickerText.Text = (kicker ?? "").ToUpper();
            w.TitleText.Text = title;
            w.SubText.Text = sub;
            w.Topmost = topmost;
            w._onMute = onMute;
            w.Place();
            Open.Add(w);
            w.Closed += (s, e) => Open.Remove(w);
            w.Show();
            w.Animate();
        }

        private void Place()
        {
            Rect work = SystemParameters.WorkArea;         // above the Windows taskbar
            int stack = Open.Count;
            Left = work.Right - Width - 8;
            // Each toast sits Height - 6 above the previous slot. With a 1040 work-area bottom:
            // 1040 - 150 - 8 = 882, then 882 - 144 = 738.
            Top = work.Bottom - Height - 8 - stack * (Height - 6);
            // Once the stack would rise past the work area, further toasts are pinned near its top
            // and overlap.
            if (Top < work.Top) Top = work.Top + 8;
        }

        private void Animate()
        {
            var slide = new DoubleAnimation(40, 0, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slide);
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));

            // The bar width (326 from XAML) shrinking to 0 is the toast's timer; its completion
            // starts the fade-out.
            var shrink = new DoubleAnimation(TimeBar.Width, 0, TimeSpan.FromSeconds(Lifetime));
            shrink.Completed += (s, e) => FadeOut();
            TimeBar.BeginAnimation(WidthProperty, shrink);
        }

        private void FadeOut()
        {
            // The timer, the close button and the mute button can all reach here. The guard starts
            // only one fade and calls Close once.
            if (_closing) return;
            _closing = true;
            // Fading from the current Opacity avoids a jump when the toast is dismissed during its
            // fade-in.
            var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(250));
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => FadeOut();

        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            _onMute?.Invoke();
            FadeOut();
        }
    }
}
