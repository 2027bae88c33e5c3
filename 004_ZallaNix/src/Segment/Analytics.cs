/*
 * Holds one process-wide Client behind a lock. Each Initialize overload sets it only when none
 * exists, so later calls are ignored rather than replacing it. Dispose releases it and clears the
 * slot, so a later Initialize can create a new one.
 */
namespace Segment
{
    public class Analytics
    {
        public static string VERSION = "3.8.1";

        private static readonly object padlock = new object();
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey)
        {
            lock (padlock)
            {
                // Checked inside the lock so that two threads initializing at once cannot both
                // create a Client.
                if (Client == null) {
                    Client = new Client(writeKey);
                }
            }
        }

        public static void Initialize(string writeKey, Config config)
        {
            lock (padlock)
            {
                if (Client == null) {
                    Client = new Client(writeKey, config);
                }
            }
        }

        public static void Initialize(Client client) {
            lock (padlock)
            {
                if (Client == null) {
                    Client = client;
                }
            }
        }

        public static void Dispose()
        {
            lock (padlock)
            {
                if (Client != null) {
                    Client.Dispose();
                    Client = null;
                }
            }
        }
    }
}
