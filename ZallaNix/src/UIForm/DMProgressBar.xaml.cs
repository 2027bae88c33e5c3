/*
 * A progress window whose work-taking constructors start the delegate on a thread-pool task at
 * once and close the window when it ends. The worker reports through UpdateStatus and
 * UpdatePercent. These store the values in fields and then block while the dispatcher applies them
 * on the UI thread. Cancellation is cooperative: the button only sets Cancel, which the delegate
 * has to poll.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for DMProgressBar.xaml
    /// </summary>
    public partial class DMProgressBar : Window
    {
        public delegate void DoWorkDelegate(DMProgressBar bar);
        public delegate void DoWorkDelegateWithObject(DMProgressBar bar, object obj = null);
        private delegate void ProgressBarDelegate();
        /// <summary>
        /// Written by the worker thread and read by DoEvents and DoPercent on the UI thread.
        /// </summary>
        private int currentPercent { get; set; }
        private string currentMessage { get; set; }
        /// <summary>
        /// Setting this does not stop the task; the work delegate must check it and return.
        /// </summary>
        public bool Cancel { get; set; }


        /// <summary>
        /// Runs no work; the caller drives updates and ends with JobCompleted.
        /// </summary>
        public DMProgressBar(string message)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            progress.IsIndeterminate = false;
            currentMessage = message;
            txtStatus.Text = message;
            Cancel = false;
        }

        public DMProgressBar(string message, DoWorkDelegate doWork)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            currentMessage = message;
            txtStatus.Text = message;
            Cancel = false;

            // The method is async void, so the constructor returns at the first await while the
            // work keeps running.
            PerformWorkInBackground(doWork);
        }

        public DMProgressBar(string message, DoWorkDelegateWithObject doWork, object obj)
        {
            InitializeComponent();
            // Assigned before the work starts so the task can read it.
            ObjForDelegate = obj;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            currentMessage = message;
            txtStatus.Text = message;
            Cancel = false;

            PerformWorkInBackground(doWork);
        }

        object ObjForDelegate { get; set; }

        /// <summary>
        /// Exceptions thrown by the delegate resume after the await, are shown in a message box,
        /// and the window closes either way.
        /// </summary>
        private async void PerformWorkInBackground(DoWorkDelegate doWork)
        {
            progress.IsIndeterminate = true;
            try
            {
                await Task.Run(() =>
                {
                    doWork(this);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            progress.IsIndeterminate = false;
            Close();
        }
        private async void PerformWorkInBackground(DoWorkDelegateWithObject doWork)
        {
            progress.IsIndeterminate = true;
            try
            {
                await Task.Run(() =>
                {
                    doWork(this, ObjForDelegate);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            progress.IsIndeterminate = false;
            Close();
        }

        public bool IsIndeterminate
        {
            get
            {
                return progress.IsIndeterminate;
            }
            set
            {
                progress.IsIndeterminate = value;
            }
        }

        public void UpdateStatus(string message, int percentage)
        {
            currentPercent = percentage;
            currentMessage = message;

            // Invoke blocks the caller until the UI thread applies the message and percentage at
            // Background priority.
            this.Dispatcher.Invoke(
                new ProgressBarDelegate(DoEvents),
                DispatcherPriority.Background
            );
        }
        public void UpdatePercent(int percentage)
        {
            // An unchanged percentage skips the dispatcher round trip entirely.
            if (percentage != currentPercent)
            {
                currentPercent = percentage;

                this.Dispatcher.Invoke(
                    new ProgressBarDelegate(DoPercent),
                    DispatcherPriority.Background
                );
            }
        }

        public int CurrentPercent
        {
            get
            {
                return currentPercent;
            }
        }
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
            IsIndeterminate = false;
            Close();

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Only flags the request and changes the text; the window stays open until the work ends.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Cancel = true;
            txtStatus.Text = "Canceling. . .";
        }
    }
}
