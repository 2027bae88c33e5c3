/*
 * Shows a progress window for a long task and lets worker code report into it. The two
 * constructors that take a delegate start the work at once on a thread-pool task and close the
 * window when it returns; the message-only constructor starts nothing, and the caller drives the
 * bar and calls JobCompleted. Worker code reports through UpdateStatus and UpdatePercent, which
 * store values in fields and push them onto the controls through a blocking Dispatcher.Invoke. It
 * must poll Cancel, which the window's button only sets.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class DMProgressBar : Window
    {
        private int currentPercent { get; set; }

        private string currentMessage { get; set; }

        /// <summary>
        /// Set only by the cancel button; nothing here stops the work, so doWork has to read it.
        /// </summary>
        public bool Cancel { get; set; }

        public DMProgressBar(string message)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            progress.IsIndeterminate = false;
            currentMessage = message;
            txtStatus.Text = message;
            Cancel = false;
        }

        public delegate void DoWorkDelegate(DMProgressBar bar);
        public DMProgressBar(string message, DoWorkDelegate doWork)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            currentMessage = message;
            txtStatus.Text = message;
            Cancel = false;
            // The work starts inside the constructor, before the window is shown, and the window
            // closes itself when the work finishes.
            PerformWorkInBackground(doWork);
        }

        public delegate void DoWorkDelegateWithObject(DMProgressBar bar, object obj = null);
        public DMProgressBar(string message, DoWorkDelegateWithObject doWork, object obj)
        {
            InitializeComponent();
            // Stored before the work starts because the worker lambda reads it.
            ObjForDelegate = obj;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            currentMessage = message;
            txtStatus.Text = message;
            Cancel = false;
            PerformWorkInBackground(doWork);
        }

        private object ObjForDelegate { get; set; }

        /// <summary>
        /// The window closes itself once the work returns, so doWork must not call Close, and an
        /// exception from the work is reported here and the window still closes.
        /// </summary>
        private async void PerformWorkInBackground(DoWorkDelegate doWork)
        {
            progress.IsIndeterminate = true;
            try
            {
                // Task.Run moves doWork off the UI thread; awaiting it rethrows any exception
                // here, and the code after the await resumes on the UI thread to reset the bar and
                // close.
                await Task.Run(() =>
                {
                    doWork(this);
                });
            }
            catch (Exception ex)
            {
                // Only the message is shown, and the window still closes afterwards.
                MessageBox.Show(ex.Message);
            }
            progress.IsIndeterminate = false;
            // Closes after success, failure or cancel alike, so doWork must not close the window
            // itself.
            base.Close();
        }

        private async void PerformWorkInBackground(DoWorkDelegateWithObject doWork)
        {
            progress.IsIndeterminate = true;
            try
            {
                await Task.Run(() =>
                {
                    // Same flow as the overload above, with the stored object passed through to
                    // the work.
                    doWork(this, ObjForDelegate);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            progress.IsIndeterminate = false;
            base.Close();
        }

        public bool IsIndeterminate
        {
            get { return progress.IsIndeterminate; }
            set { progress.IsIndeterminate = value; }
        }

        private delegate void ProgressBarDelegate();

        public void UpdateStatus(string message, int percentage)
        {
            currentPercent = percentage;
            currentMessage = message;
            // Invoke blocks the worker until the dispatcher has run DoEvents at Background
            // priority, so each status is on screen before the work continues.
            Dispatcher.Invoke(new ProgressBarDelegate(DoEvents), System.Windows.Threading.DispatcherPriority.Background);
        }

        public void UpdatePercent(int percentage)
        {
            // A repeated percentage skips the dispatcher round trip; reporting 40 twice dispatches
            // only once.
            if (percentage == currentPercent)
            {
                return;
            }

            currentPercent = percentage;
            Dispatcher.Invoke(new ProgressBarDelegate(DoPercent), System.Windows.Threading.DispatcherPriority.Background);
        }

        public int CurrentPercent
        {
            get
            {
                return currentPercent;
            }
        }

        /// <summary>
        /// Runs on the UI thread and copies both stored fields into the controls.
        /// </summary>
        public void DoEvents()
        {
            progress.Value = currentPercent;
            txtStatus.Text = currentMessage;
        }

        public void DoPercent()
        {
            progress.Value = currentPercent;
        }

        public void JobCompleted()
        {
            // Used with the message-only constructor, where no background work closes the window;
            // it touches the controls directly, so it must be called on the UI thread.
            IsIndeterminate = false;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Cancel = true;
            // The next UpdateStatus replaces this text with its own message.
            txtStatus.Text = "Canceling. . .";
        }
    }
}
