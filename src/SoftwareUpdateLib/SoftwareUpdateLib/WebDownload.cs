using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace SoftwareUpdateLib
{
    /// <summary>
    /// Implements a web download of a provided file in an asynchronous fashion, providing download status events
    /// allowing for any desired progress reporting
    /// </summary>
    internal class WebDownload
    {
        #region Fields and Constructors

        /// <summary>
        /// This must be controlled locally, based on what we want the information to look like
        /// </summary>
        const uint BufferSize = 10240;

        /// <summary>
        /// Construct an instance of this class - use the file URL to specify what data to acquire, and provide an output
        /// stream for write-back to the installation instance
        /// </summary>
        public WebDownload(string fileUrl, Stream outStream)
        {
            if (string.IsNullOrEmpty(fileUrl)) throw new ArgumentException("fileUrl must not be null or empty", "fileUrl");
            if (outStream == null || !outStream.CanWrite) throw new ArgumentException("Provided stream must not be null, and must be writable", "outStream");

            // Only absolute URIs are accepted; a non-empty relative path still throws here.
            if (!Uri.TryCreate(fileUrl, UriKind.Absolute, out downloadUri)) throw new ArgumentException("fileUrl must be a valid URL", "fileUrl");

            outputStream = outStream;
            // The thread is created now but started only by AsyncBeginDownload; a Thread can be
            // started once, which the downloadStarted flag enforces.
            downloadThread = new Thread(new ThreadStart(this.AsyncDownload));
            cancelDownload = false;
            downloadStarted = false;
        }
        #endregion

        #region Fields
        private object synchLock = new object();

        private AcquireStatusUpdateArgs lastArgs;
        private Stream outputStream;
        private Thread downloadThread;
        private Uri downloadUri;
        private bool cancelDownload;
        private bool downloadStarted;
        #endregion

        #region Events and State
        /// <summary>
        /// Event for notifying download status changes
        /// </summary>
        public event EventHandler<AcquireStatusUpdateArgs> AcquireStatusUpdate;

        /// <summary>
        /// Returns true if the download was cancelled explicity, false otherwise.
        /// </summary>
        /// <remarks>
        /// A valid state transition if cancelling download is that the status can go from a valid Downloading state to a Cancelled state, without going to completed first.
        /// JoinDownload() can return Completed, even if the DownloadCancelled property reports as being set
        /// </remarks>
        public bool DownloadCancelled { get { return cancelDownload; } }
        #endregion

        #region Download Helpers
        /// <summary>
        /// Begin downloading the content asynchronously
        /// </summary>
        public void AsyncBeginDownload()
        {
            lock (synchLock)
            {
                // Repeated calls do nothing, since Thread.Start on a started thread throws
                // ThreadStateException.
                if (!downloadStarted)
                {
                    downloadThread.Start();
                    downloadStarted = true;
                }
            }
        }

        /// <summary>
        /// Cancels the download - if downloading is not yet underway
        /// nothing is performed
        /// </summary>
        public void CancelDownload()
        {
            lock (synchLock)
            {
                // A cancel issued before the start is dropped, so a later AsyncBeginDownload still
                // runs the whole download.
                if (downloadStarted)
                {
                    // The worker checks this flag only between reads, so a read already blocked
                    // finishes before cancellation is seen.
                    cancelDownload = true;
                }
            }
        }

        /// <summary>
        /// Wait for the download to complete or be cancelled, and return the resulting status -
        /// if download was never started, returns Unknown
        /// </summary>
        public AcquireStatus JoinDownload()
        {
            // Join on a thread that was never started would throw ThreadStateException.
            if (downloadStarted) downloadThread.Join();

            AcquireStatus result = AcquireStatus.Unknown;

            // If an update was never started (i.e. event notifications never occurred), return the initial
            // value of unknown - as this indicates that the download was never was processed
            if (lastArgs != null)
            {
                // After a join this is the worker's final event: Cancelled, Completed or Error.
                result = lastArgs.Status;
            }

            return result;
        }

        /// <summary>
        /// Download routine - should be run on its own thread, or used to event notification
        /// as possibly the last operation before a job is cancelled.
        /// </summary>
        private void AsyncDownload()
        {
            try
            {
                WebRequest request = WebRequest.Create(downloadUri);

                // Raised after WebRequest.Create, so a URI whose scheme has no handler ends as
                // Error with no SendingRequest event.
                AcquireStatusUpdateArgs args = new AcquireStatusUpdateArgs() { Status = AcquireStatus.SendingRequest, Indeterminate = true };
                OnAcquireStatusUpdate(args);

                using (WebResponse response = request.GetResponse())
                {
                    // Set up the timed values (for rate computations) - after obtaining response so the download start information is not tainted
                    // by idle time during latency/request building
                    DateTime downloadStart = DateTime.Now;
                    int lastSizeRead = 0;
                    int totalRead = 0;

                    // Begin downloading - first response will have download-only semantics
                    args = new AcquireStatusUpdateArgs();
                    args.Status = AcquireStatus.Downloading;
                    // ContentLength is -1 when the server sends no length, so progress cannot be a
                    // percentage.
                    args.Indeterminate = (response.ContentLength < 0);
                    args.PercentageComplete = 0.0M;
                    // Checked before the first Downloading event, so a cancel made while the
                    // request was pending ends as Cancelled and no Downloading event is raised.
                    if (cancelDownload)
                    {
                        OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Cancelled });
                        return;
                    }
                    OnAcquireStatusUpdate(args);

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        long determinateSize = response.ContentLength;
                        byte[] buffer = new byte[BufferSize];
                        // The flag is tested before each Read, so no further bytes are requested
                        // once it is set; Read returns 0 at the end of the stream.
                        while (!cancelDownload && (lastSizeRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The caller owns outputStream; it is written to here but never
                            // flushed or disposed.
                            outputStream.Write(buffer, 0, lastSizeRead);

                            totalRead += lastSizeRead;
                            double timeDelta = (DateTime.Now - downloadStart).TotalSeconds;
                            // The first read can finish within the clock's resolution; skipping
                            // the division then leaves the rate at its last value (0 at first).
                            if (timeDelta > 0.0)
                            {
                                // For example, 51200 bytes after 2.0 seconds gives 25600 bytes per
                                // second.
                                args.DownloadRate = (uint)(totalRead / timeDelta);
                            }

                            // A length of 0 or -1 leaves PercentageComplete at 0 for every event.
                            if (determinateSize > 0)
                            {
                                // For example, 5120 of 20480 bytes gives 25.0 percent.
                                args.PercentageComplete = ((Decimal)totalRead / determinateSize) * 100.0M;
                                if (args.PercentageComplete > 100.0M) // Handle potential rounding erorrs or inconsistency with errata content-length
                                {
                                    Trace.WriteLine(string.Format("Warning - Download status percentage is over 100 percent - Total Read: {0}, Reported Response Length: {1}", totalRead, determinateSize));
                                    args.PercentageComplete = 100.0M;
                                }
                            }

                            // The same args instance is raised on every iteration, so a handler
                            // that keeps it will see later values.
                            OnAcquireStatusUpdate(args);
                        }
                    }
                }

                // The last OnAcquireStatusUpdate call in the while loop above would have contained the state information from the set of iterations that 
                // did not last read the entirity of data - it would not have contained knowledge of a cancellation so it would look like a successful completion.
                // As such, perform a validation of whether or not the cancellation request was serviced after the last communication with the host server.
                if (cancelDownload)
                {
                    // Data read before the cancel stays written to outputStream.
                    OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Cancelled });
                }
                else
                {
                    // Reported as 100 percent even when the length was unknown.
                    OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Completed, PercentageComplete = 100.0M });
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception caught during web download - {0}", ex);
                // Failures from the request, outputStream or event handlers all end here, so a
                // handler that throws on Completed is followed by an Error event that becomes the
                // final status.
                OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Error });
            }
        }

        /// <summary>
        /// Invoke event notifications - ensure events are routed through this
        /// method as it forwards on information used by the download method
        /// </summary>
        private void OnAcquireStatusUpdate(AcquireStatusUpdateArgs args)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a NullReferenceException; handlers run on the
            // download thread.
            EventHandler<AcquireStatusUpdateArgs> local = AcquireStatusUpdate;

            // Hold on to the last event information for checking state
            lastArgs = args;

            // Call the event delegate if it has been set
            if (local != null) local(this, args);
        }
        #endregion
    }
}
