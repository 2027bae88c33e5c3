using Segment.Model;
using System;

namespace Segment
{
    /// <summary>
    /// Settings for the analytics client. Most properties are internal and are read by the client.
    /// Each Set method returns this, so calls chain, for example new
    /// Config().SetGzip(true).SetFlushAt(50).
    /// </summary>
    public class Config
    {
        internal string Host { get; set; }
        internal string UserAgent { get; set; }
        internal string Proxy { get; set; }
        internal int MaxQueueSize { get; set; }
        internal int FlushAt { get; set; }
        internal bool Async { get; set; }
        internal bool Gzip { get; set; }
        internal TimeSpan Timeout { get; set; }
        internal TimeSpan? MaxRetryTime { get; set; }
        /// <summary>
        /// Only the constructor and SetFlushInterval write this, both converting from seconds, so
        /// the value is always in milliseconds.
        /// </summary>
        internal int FlushIntervalInMillis { get; private set; }
        public bool Send { get; set; }
        internal int Threads { get; set; }
        /// <summary>
        /// Defaults are a 5 s timeout, a queue of 10000, batches of 20, async on one thread, a
        /// flush every 10 s, no gzip, sending on, and MaxRetryTime left null.
        /// </summary>
        public Config(
            string host = "https://api.segment.io",
            string proxy = null,
            TimeSpan? timeout = null,
            int maxQueueSize = 10000,
            int flushAt = 20,
            bool async = true,
            int threads = 1,
            double flushInterval = 10,
            bool gzip = false,
            bool send = true,
            string userAgent = null,
            TimeSpan? maxRetryTime = null)
        {
            this.Host = host;
            // A null proxy is stored as an empty string, so a freshly constructed Config never
            // returns null from GetProxy. SetProxy stores whatever it is given, null included.
            this.Proxy = proxy ?? "";
            this.Timeout = timeout ?? TimeSpan.FromSeconds(5);
            this.MaxQueueSize = maxQueueSize;
            this.FlushAt = flushAt;
            this.Async = async;
            // Converts seconds to milliseconds, truncating: 10 gives 10000, 2.5 gives 2500, and
            // 0.0004 gives 0. Intervals longer than int.MaxValue milliseconds, about 24.8 days, do
            // not fit in the int.
            this.FlushIntervalInMillis = (int)(flushInterval * 1000);
            this.Gzip = gzip;
            this.Send = send;
            // Built here as "name/version" from the library entry of a new Context.
            this.UserAgent = userAgent ?? GetDefaultUserAgent();
            this.Threads = threads;
            this.MaxRetryTime = maxRetryTime;
        }

        private static string GetDefaultUserAgent()
        {
            Dict libraryInfo = new Context()["library"] as Dict;
            return $"{libraryInfo["name"]}/{libraryInfo["version"]}";
        }

        /// <summary>
        /// Sets the HTTP host to talk to.
        /// by default api.segment.io
        ///
        /// Note: http[s]:// is mandatory
        /// </summary>
        /// <param name="host">the HTTP[S] URL to talk to.</param>
        /// <returns>this</returns>
        public Config SetHost(string host)
        {
            this.Host = host;
            return this;
        }

        /// <returns>HTTP host used when sending events.</returns>
        public string GetHost()
        {
            return this.Host;
        }

        /// <summary>
        /// Sets the proxy url to use when sending events.
        /// The format should be http://IP_ADDRESS:PORT
        /// </summary>
        /// <param name="proxy">the string proxy url.</param>
        /// <returns>this</returns>
        public Config SetProxy(string proxy)
        {
            this.Proxy = proxy;
            return this;
        }

        /// <returns>proxy url used when sending events.</returns>
        public string GetProxy()
        {
            return this.Proxy;
        }

        /// <summary>
        /// Sets the timeout for HTTP requests.
        /// </summary>
        /// <param name="timeout">TimeSpan object for setting the timeout</param>
        /// <returns>this</returns>
        public Config SetTimeout(TimeSpan timeout)
        {
            this.Timeout = timeout;
            return this;
        }
        /// <returns>HTTP timeout used when sending events.</returns>
        public TimeSpan GetTimeout()
        {
            return this.Timeout;
        }

        /// <summary>
        /// Sets the maximum retry time for HTTP requests.
        /// </summary>
        /// <param name="maxRetryTime">TimeSpan object for setting the retry time</param>
        /// <returns>this</returns>
        public Config SetMaxRetryTime(TimeSpan maxRetryTime)
        {
            // Takes a non-nullable TimeSpan, so once set, the retry time cannot be returned to
            // null through this method.
            this.MaxRetryTime = maxRetryTime;
            return this;
        }
        /// <returns>HTTP max retry time used when sending events.</returns>
        public TimeSpan? GetMaxRetryTime()
        {
            return this.MaxRetryTime;
        }
        /// <summary>
        /// Sets the maximum item queue size, assuming the analytics instance is
        /// running in async mode.
        /// If the queue size exceeds maximumQueueSize, the instance will start to reject
        /// returning false when enqueue'ing.
        /// if set to 0, the queue is unbounded.
        /// </summary>
        /// <param name="maxQueueSize">the max queue size. defaults to 10000</param>
        /// <returns>this</returns>
        public Config SetMaxQueueSize(int maxQueueSize)
        {
            this.MaxQueueSize = maxQueueSize;
            return this;
        }

        /// <returns>max queue size before it starts rejecting messages.</returns>
        public int GetMaxQueueSize()
        {
            return this.MaxQueueSize;
        }


        /// <summary>
        /// Sets the maximum number of messages to flush at a time.
        /// </summary>
        /// <param name="maxBatchSize"> size to set the batch to</param>
        /// <returns>this</returns>
        [Obsolete("Use the new method SetFlushAt")]
        public Config SetMaxBatchSize(int maxBatchSize)
        {
            // Forwards to SetFlushAt; both write FlushAt.
            return SetFlushAt(maxBatchSize);
        }
        public Config SetFlushAt(int flushAt)
        {
            this.FlushAt = flushAt;
            return this;
        }

        /// <returns> the size to set the batch to</returns>
        public int GetFlushAt()
        {
            return this.FlushAt;
        }

        /// <param name="threads">threads to run the upload.</param>
        /// <returns>this</returns>
        public Config SetThreads(int threads)
        {
            this.Threads = threads;
            return this;
        }

        public int GetThreads()
        {
            return this.Threads;
        }

        /// <summary>
        /// Whether to use async mode when adding capturing messages.
        /// By default analytics instance is async mode, meaning all api calls are returned immediately after
        /// being queued, rather than actually being sent over the wire.
        /// </summary>
        /// <param name="async">should be used to asyncronously API calls</param>
        /// <returns>this</returns>
        public Config SetAsync(bool async)
        {
            this.Async = async;
            return this;
        }

        public bool GetAsync()
        {
            return this.Async;
        }

        /// <summary>
        /// Sets whether to use GZIP for requests.
        /// </summary>
        /// <param name="bCompress">whether to use GZIP for requests.</param>
        /// <returns>this</returns>
        [Obsolete("Use the new method SetGzip")]
        public Config SetRequestCompression(bool bCompress)
        {
            return SetGzip(bCompress);
        }
        /// <summary>
        /// Sets whether to use GZIP for requests.
        /// </summary>
        /// <param name="gzip">whether to use GZIP for requests.</param>
        /// <returns>this</returns>
        public Config SetGzip(bool gzip)
        {
            this.Gzip = gzip;
            return this;
        }

        public bool GetGzip()
        {
            return this.Gzip;
        }


        /// <summary>
        /// Sets the User Agent for the request headers
        /// </summary>
        /// <param name="userAgent">User Agent string for headers</param>
        /// <returns>this</returns>
        public Config SetUserAgent(string userAgent)
        {
            this.UserAgent = userAgent;
            return this;
        }

        public string GetUserAgent()
        {
            return this.UserAgent;
        }

        /// <summary>
        /// Whether to send analytics.<br />
        /// Disabling can be useful for unit tests or development.
        /// </summary>
        /// <param name="send">whether to actually send analytics messages.</param>
        /// <returns>this</returns>
        public Config SetSend(bool send)
        {
            this.Send = send;
            return this;
        }

        public bool GetSend()
        {
            return this.Send;
        }

        /// <summary>
        /// Sets the flush interval (in seconds) for asynchronous posting in background threads
        /// </summary>
        /// <param name="interval">The interval between posting in seconds</param>
        /// <returns>this</returns>
        public Config SetFlushInterval(double interval)
        {
            // Uses the same conversion and range as the constructor, so 0.25 s becomes 250 ms.
            this.FlushIntervalInMillis = (int)(interval * 1000);
            return this;
        }

        /// <returns>The asynchronous flush interval in seconds</returns>
        public int GetFlushInterval()
        {
            // Integer division drops the fraction, so this returns whole seconds: 2500 ms gives 2
            // and 500 ms gives 0. A value set with SetFlushInterval(2.5) therefore reads back as
            // 2.
            return Convert.ToInt32(this.FlushIntervalInMillis / 1000);
        }
    }
}
