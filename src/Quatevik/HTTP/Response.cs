/*
 * Holds an HTTP reply as a snapshot: status code, content type, content encoding, a success flag
 * supplied by the caller, and the whole body read into memory at construction.
 */
using System.Net;
using System.IO;

namespace Quatevik.HTTP
{
    public class Response
    {
        private int statusCode;
        private bool success;
        private string contentType;
        private string encoding;
        private byte[] data;

        public bool Success
        {
            get { return success; }
        }

        public int StatusCode
        {
            get { return statusCode; }
        }

        public string ContentType
        {
            get { return contentType; }
        }

        public string Encoding
        {
            get { return encoding; }
        }

        public byte[] GetData()
        {
            return data;
        }

        public Response(bool success, HttpWebResponse resp)
        {
            this.success = success;
            // The HttpStatusCode value is its numeric code, for example 404.
            statusCode = (int) resp.StatusCode;
            contentType = resp.ContentType;
            encoding = resp.ContentEncoding;
            using (var stream = resp.GetResponseStream())
            {
                // The body is read in full here, so GetData returns bytes that no longer depend on
                // the network stream.
                data = ReadStream(stream);
            }
        }

        static byte[] ReadStream(Stream stream)
        {
            // Reads up to 1024 bytes at a time until Read returns 0, copying only the bytes
            // actually read; a 2500-byte body could arrive as 1024, 1024 and 452.
            byte[] buffer = new byte[1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
