// Stand-in for Segment.Client, the analytics client: it queues messages in memory and sends nothing.
using System;
using System.Collections.Generic;
using Segment.Model;

namespace Segment
{
    /// <summary>
    /// Each Identify or Track queues one message, a Dict of its type, user, fields and context.
    /// Flush empties the queue without sending it anywhere.
    /// </summary>
    public class Client : IDisposable
    {
        public Client(string writeKey) : this(writeKey, new Config())
        {
        }

        public Client(string writeKey, Config config)
        {
        }

        public List<Dict> Queue { get; } = new List<Dict>();

        public void Identify(string userId, Traits traits, Options options = null)
        {
            Enqueue(new Dict { ["type"] = "identify", ["userId"] = userId, ["traits"] = traits }, options);
        }

        public void Track(string userId, string eventName, Properties properties = null, Options options = null)
        {
            Enqueue(new Dict { ["type"] = "track", ["userId"] = userId, ["event"] = eventName, ["properties"] = properties ?? new Properties() }, options);
        }

        public void Flush()
        {
            lock (Queue)
            {
                Queue.Clear();
            }
        }

        public void Dispose()
        {
            Flush();
        }

        private void Enqueue(Dict message, Options options)
        {
            message["context"] = options?.Context ?? new Context();
            lock (Queue)
            {
                Queue.Add(message);
            }
        }
    }
}
