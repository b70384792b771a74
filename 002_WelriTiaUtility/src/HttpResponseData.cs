/*
 * Holds the outcome of one HTTP request: status code, body bytes, content type, a caught exception
 * and the underlying response object. WebRequestHelper fills an instance while a request runs.
 * When the body arrived gzip-encoded, the helper calls DecompressData after the last chunk, which
 * replaces Response with the inflated bytes.
 */
namespace WelriTia.Utility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using ICSharpCode.SharpZipLib.GZip;
    
    /// <summary>
    /// Http Response
    /// </summary>
    public class HttpResponseData
    {
        public HttpResponseData(HttpStatusCode statusCode, List<byte> response, string contentType, Exception innerException)
        {
            this.StatusCode = statusCode;
            this.Response = response;
            this.ContentType = contentType;
            this.InnerExpception = innerException;
        }

        public HttpResponseData()
        {
            // No HttpStatusCode has the value -1, so it marks that no status was received. For
            // example, a connection error that is neither a protocol error nor a timeout leaves it
            // at -1.
            this.StatusCode = (HttpStatusCode)(-1);
        }

        public HttpStatusCode StatusCode
        {
            get;
            set;
        }

        public List<byte> Response
        {
            get;
            set;
        }

        public string ContentType
        {
            get;
            set;
        }

        public Exception InnerExpception
        {
            get;
            set;
        }

        public List<Cookie> cookies
        {
            get;
            set;
        }

        public void DecompressData()
        {
            Logger.Log("Decompressing");
            // Response must already hold the complete gzip body; ToArray turns it into the stream
            // the gzip reader inflates.
            GZipInputStream gzreader = new GZipInputStream(new MemoryStream(this.Response.ToArray()));
            List<byte> data = new List<byte>(4096);
            byte[] buffer = new byte[4096];
            int read = 0;
            do
            {
                read = gzreader.Read(buffer, 0, 4096);
                if (read > 0)
                {
                    // A full 4096-byte read is appended as is. A shorter read is first copied into
                    // an exact-size array so leftover bytes from an earlier read are not appended;
                    // e.g. a final read of 904 bytes appends only those 904.
                    if (read == buffer.Length)
                    {
                        data.AddRange(buffer);
                    }
                    else
                    {
                        byte[] chunk = new byte[read];
                        System.Array.Copy(buffer, 0, chunk, 0, read);
                        data.AddRange(chunk);
                    }
                }
            }
            while (read > 0);
            gzreader.Close();
            this.Response = data;
            Logger.Log("Decompress done");
        }

        /// <summary>
        /// WebRequestHelper sets this right after EndGetResponse returns, so it stays null when the
        /// response came only through an exception.
        /// </summary>
        public HttpWebResponse OriginalResponse
        {
            get;
            set;
        }
    }
}
