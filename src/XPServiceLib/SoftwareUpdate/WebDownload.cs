/*
 * Copies the response body of an absolute URL into a caller-supplied writable stream on a
 * dedicated background thread, raising AcquireStatusUpdate as the transfer moves through
 * SendingRequest, Downloading and a final Completed, Cancelled or Error. Every reported status is
 * also kept in lastArgs, which JoinDownload returns once the thread has finished. Callers must
 * call AsyncBeginDownload before JoinDownload; otherwise JoinDownload returns Unknown at once. The
 * output stream is written from the background thread and is never disposed here, so the caller
 * keeps ownership of it.
 */
namespace BravaRex.SoftwareUpdate
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Downloads a web resource into a stream on a background thread
    /// </summary>
    internal class WebDownload
    {
        /// <summary>
        /// Read buffer size for the stream
        /// </summary>
        private const uint BufferSize = 10 * 1024;

        /// <summary>
        /// Written on the download thread by OnAcquireStatusUpdate; once the thread exits it holds
        /// Completed, Cancelled or Error, because every exit path of AsyncDownload reports one of
        /// these last.
        /// </summary>
        private AcquireStatusUpdateArgs lastArgs;

        private Stream outputStream;

        private Thread downloadThread;

        private Uri downloadUri;

        /// <summary>
        /// Checked before the first Downloading event and before each read; when true, Cancelled is
        /// reported instead of Completed.
        /// </summary>
        private bool cancelDownload;

        /// <summary>
        /// Makes the thread start at most once per instance, since starting a Thread a second time
        /// throws ThreadStateException.
        /// </summary>
        private bool downloadStarted;

        private object synchLock = new object();

        /// <summary>
        /// Initializes a new instance of the WebDownload class.
        /// </summary>
        /// <param name="fileUrl"> The file URL. </param>
        /// <param name="outStream"> The output stream. </param>
        public WebDownload(string fileUrl, Stream outStream)
        {
            if (string.IsNullOrEmpty(fileUrl))
            {
                throw new ArgumentException("fileUrl must not be null or empty", "fileUrl");
            }
            else if (outStream == null || !outStream.CanWrite)
            {
                throw new ArgumentException("Provided stream must not be null, and must be writable", "outStream");
            }

            // An absolute URI is required, so a relative path such as "updates/manifest.xml" is
            // rejected here.
            if (!Uri.TryCreate(fileUrl, UriKind.Absolute, out this.downloadUri))
            {
                throw new ArgumentException("fileUrl must be a valid URL", "fileUrl");
            }

            this.outputStream = outStream;
            // The thread is only created here; it does not run until AsyncBeginDownload starts it.
            this.downloadThread = new Thread(this.AsyncDownload);
            this.cancelDownload = false;
            this.downloadStarted = false;
        }

        /// <summary>
        /// Download status update event
        /// </summary>
        public event EventHandler<AcquireStatusUpdateArgs> AcquireStatusUpdate;

        /// <summary>
        /// Start a new download operation
        /// </summary>
        public void AsyncBeginDownload()
        {
            lock (this.synchLock)
            {
                if (!this.downloadStarted)
                {
                    this.downloadThread.Start();
                    this.downloadStarted = true;
                }
            }
        }

        /// <summary>
        /// Join an in-progress download operation and wait for the operation to completion
        /// </summary>
        /// <returns>
        /// An AcquireState value indicating the final state of the downlaod operation
        /// </returns>
        public AcquireStatus JoinDownload()
        {
            lock (this.synchLock)
            {
                // Joining inside the lock means a concurrent AsyncBeginDownload call waits until
                // the download ends.
                if (this.downloadStarted)
                {
                    this.downloadThread.Join();
                }
            }

            AcquireStatus retVal = AcquireStatus.Unknown;
            // Stays null if the download was never started, which gives Unknown.
            if (this.lastArgs != null)
            {
                retVal = this.lastArgs.Status;
            }

            return retVal;
        }

        private void OnAcquireStatusUpdate(AcquireStatusUpdateArgs args)
        {
            EventHandler<AcquireStatusUpdateArgs> h = this.AcquireStatusUpdate;
            // Stored before the handlers run, so the status is recorded even if a handler throws.
            this.lastArgs = args;
            if (h != null)
            {
                h(this, args);
            }
        }

        private void AsyncDownload()
        {
            try
            {
                // Create the request object.
                WebRequest req = WebRequest.Create(this.downloadUri);

                // Reported before GetResponse, which blocks until the server answers.
                this.OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.SendingRequest, Indeterminate = true });

                // Get the response.
                using (WebResponse result = req.GetResponse())
                {
                    DateTime startTime = DateTime.Now;
                    int read = 0;
                    int totalRead = 0;

                    // Get the data.
                    AcquireStatusUpdateArgs statusArgs = new AcquireStatusUpdateArgs()
                        {
                            Status = AcquireStatus.Downloading,
                            Indeterminate = result.ContentLength < 0,
                            PercentageComplete = 0.0m
                        };

                    // Lets a cancellation that arrives while the request is pending stop before
                    // any bytes are written.
                    if (this.cancelDownload)
                    {
                        this.OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Cancelled });
                        return;
                    }

                    // The same statusArgs instance is changed and raised again for every chunk, so
                    // a handler that keeps it sees later values.
                    this.OnAcquireStatusUpdate(statusArgs);

                    using (Stream input = result.GetResponseStream())
                    {
                        long contentLength = result.ContentLength;
                        byte[] buf = new byte[BufferSize];

                        // Read returns 0 at end of stream, which ends the loop.
                        while (!this.cancelDownload && (read = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            this.outputStream.Write(buf, 0, read);
                            // Totals beyond int.MaxValue throw OverflowException, which the catch
                            // below reports as Error.
                            totalRead = checked(totalRead + read);

                            // calculate for the total transfer the transfer rate in bytes per second
                            double timeFromStart = (DateTime.Now - startTime).TotalSeconds;
                            if (timeFromStart > 0.0)
                            {
                                // For example, 51,200 bytes after 2.0 seconds gives 25,600 bytes
                                // per second.
                                statusArgs.DownloadRate = checked((uint)(totalRead / timeFromStart));
                            }

                            // get the percentage of the file already downloaded
                            if (contentLength > 0)
                            {
                                // For example, 5,120 of 20,480 bytes gives 25%; an unknown length
                                // of -1 leaves the value at 0, with Indeterminate set.
                                statusArgs.PercentageComplete = totalRead / (decimal)contentLength * 100.0m;

                                // more bytes may arrive than the reported response length,
                                // so cap the value at 100%
                                if (statusArgs.PercentageComplete > 100.0m)
                                {
                                    Trace.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Warning - Download status percentage is over 100 percent - Total Read: {0}, Reported Response Length: {1}", totalRead, contentLength));
                                    statusArgs.PercentageComplete = 100.0m;
                                }
                            }

                            this.OnAcquireStatusUpdate(statusArgs);
                        }
                    }
                }

                if (this.cancelDownload)
                {
                    this.OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Cancelled });
                }
                else
                {
                    // PercentageComplete is set to 100 even when the length was never known.
                    this.OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Completed, PercentageComplete = 100m });
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception caught during web download - " + ex.Message);
                // Failures in the request, the response, the output stream writes, the overflow
                // checks or a handler all end here, and the output stream may hold partial data.
                this.OnAcquireStatusUpdate(new AcquireStatusUpdateArgs() { Status = AcquireStatus.Error });
            }
        }
    }
}
