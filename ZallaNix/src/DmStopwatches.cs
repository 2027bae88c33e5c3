using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace ZallaNix
{
    /// <summary>
    /// Named timers that keep accumulating across Start/Stop pairs until Reset. An entry is never
    /// removed once created.
    /// </summary>
    public class DmStopwatches : IDisposable
    {
        // Dictionary to hold stopwatches
        private Dictionary<string, Stopwatch> stopwatches;

        // Boolean flag to track whether Dispose has been called
        private bool disposed = false;

        // Constructor to initialize the stopwatch dictionary
        public DmStopwatches()
        {
            stopwatches = new Dictionary<string, Stopwatch>();
        }

        // Finalizer
        ~DmStopwatches()
        {
            // Called with false, so the stopwatches are not touched from the finalizer. Only the
            // disposed flag is set.
            Dispose(false);
        }

        // Public implementation of Dispose pattern callable by consumers
        public void Dispose()
        {
            // Stops all running timers and skips the finalizer. Elapsed values can still be read
            // afterwards.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only an explicit Dispose stops the timers. Stopping them does not clear their
                // elapsed time.
                if (disposing)
                {
                    // Stop all running stopwatches
                    foreach (var stopwatch in stopwatches.Values)
                    {
                        if (stopwatch.IsRunning)
                        {
                            stopwatch.Stop();
                        }
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        // Method to start or resume a stopwatch or create a new one if it doesn't exist
        public void Start(string name)
        {
            // An existing stopwatch resumes and adds to its previous total. Calling Start while it
            // is already running changes nothing.
            if (stopwatches.ContainsKey(name)) // Stopwatch with the given name exists
            {
                if (!stopwatches[name].IsRunning) // Only start or resume if not already running
                {
                    stopwatches[name].Start();
                }
            }
            else // Stopwatch with the given name does not exist
            {
                // Create and start a new stopwatch
                Stopwatch newStopwatch = Stopwatch.StartNew();
                // A new name starts running at once, so no separate Start call is needed after
                // creation.
                stopwatches[name] = newStopwatch;
            }
        }

        // Method to stop the stopwatch with the given name if it is running
        public void Stop(string name)
        {
            // Unknown names and timers that are already stopped are ignored rather than treated as
            // errors.
            if (stopwatches.ContainsKey(name) && stopwatches[name].IsRunning)
                stopwatches[name].Stop();
        }

        // Method to reset the stopwatch with the given name
        public void Reset(string name)
        {
            // Reset zeroes and stops the stopwatch but keeps its name. PrintAllTimes will still
            // list it, with 0 seconds.
            if (stopwatches.ContainsKey(name))
                stopwatches[name].Reset();
        }

        // Method to check if the stopwatch with the given name is running
        public bool IsRunning(string name)
        {
            if (stopwatches.ContainsKey(name))
                return stopwatches[name].IsRunning;
            return false;
        }

        // Method to get the elapsed time of the stopwatch with the given name
        public TimeSpan GetElapsedTime(string name)
        {
            if (stopwatches.ContainsKey(name))
                return stopwatches[name].Elapsed;
            // Callers cannot tell an unknown name from a timer that never ran, since both give
            // zero.
            return TimeSpan.Zero; // Return zero if the stopwatch does not exist
        }

        // Print the time of all stopwatches in the dictionary
        public void PrintAllTimes()
        {
            // Create a StringBuilder to hold the result
            StringBuilder sb = new StringBuilder();

            // Iterate through the dictionary
            foreach (var stopwatch in stopwatches)
            {
                string name = stopwatch.Key;
                TimeSpan elapsed = stopwatch.Value.Elapsed;
                // Uses unrounded TotalSeconds, for example 1500 ms prints as "1.5 seconds".
                sb.AppendLine($"{name} took: {elapsed.TotalSeconds} seconds");
            }

            // Show the result in a message box
            DMUtil.MessageBox(sb.ToString());
        }
    }

}
