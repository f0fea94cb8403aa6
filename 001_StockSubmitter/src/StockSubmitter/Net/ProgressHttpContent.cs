/*
 * Supplies an HTTP body from a byte array, a stream or a multipart post, writing it in 256 KiB
 * chunks and reporting progress after each chunk. The length comes from the multipart post, else
 * the stream, else the array.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace StockSubmitter.Net
{
    class ProgressHttpContent : HttpContent
    {
        private const int chunksize = 256 * 1024;

        private readonly HTTPRequestMultipartPost mppost;
        private readonly Stream datastream;
        private readonly byte[] data;
        private readonly HTTPUploadProgressDelegate progress;
        private readonly bool AutoReleaseStreams;

        public ProgressHttpContent(byte[] data, HTTPUploadProgressDelegate progress)
        {
            this.data = data;
            this.progress = progress;
        }

        public ProgressHttpContent(Stream datastream, HTTPUploadProgressDelegate progress)
        {
            this.datastream = datastream;
            this.progress = progress;
        }

        public ProgressHttpContent(HTTPRequestMultipartPost mppost, HTTPUploadProgressDelegate progress, bool autoreleasestreams)
        {
            this.mppost = mppost;
            this.progress = progress;
            AutoReleaseStreams = autoreleasestreams;
        }

        /// <summary>
        /// For a 600 KiB body, this writes chunks of 256, 256 and 88 KiB, flushing each one and
        /// then reporting bytes written, total and elapsed time; a zero length writes nothing and
        /// never reports progress.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return Task.Run(() => {
                TryComputeLength(out long length);
                long written = 0;
                DateTime s = DateTime.Now;
                byte[] buf = new byte[chunksize];
                // Rewinding lets a later serialization send the whole stream again, so the stream
                // must be seekable.
                datastream?.Seek(0, SeekOrigin.Begin);
                while (written < length)
                {
                    long rem = Math.Min(length - written, chunksize);
                    // The multipart post gets the running offset as its second argument, while a
                    // stream is read into the start of the buffer.
                    if (mppost != null)
                        mppost.Read(buf, written, (int)rem);
                    else if (datastream != null)
                        datastream.ReadExactly(buf, 0, (int)rem);
                    // A byte array body is sliced directly, without a copy into buf.
                    Span<byte> towrite = mppost != null || datastream != null ? new Span<byte>(buf, 0, (int)rem) : new Span<byte>(data, (int)written, (int)rem);
                    stream.Write(towrite);
                    stream.Flush();
                    written += rem;
                    progress?.Invoke(written, length, DateTime.Now.Subtract(s));
                }
            });
        }

        protected override bool TryComputeLength(out long length)
        {
            length = mppost?.Length ?? datastream?.Length ?? data.Length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the multipart post is released here, using the flag given to its constructor.
            mppost?.Dispose(AutoReleaseStreams);
            base.Dispose(disposing);
        }
    }
}
