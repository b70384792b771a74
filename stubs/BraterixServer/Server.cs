// Stand-in for the forum's web servers: a small HTTP/1.1 proxy on 127.0.0.1 that answers every request itself, by host and path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BraterixServer
{
    /// <summary>
    /// The server the app reaches as its HTTP proxy. Tests start it in-process with Start(0).
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly TcpListener listener;

        public int Port { get; private set; }
        public Site Site { get; private set; }

        private Server(int port, Data data)
        {
            Site = new Site(data);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread thread = new Thread(AcceptLoop);
            thread.IsBackground = true;
            thread.Name = "BraterixServer";
            thread.Start();
        }

        /// <summary>Starts on the given port (0 = a free one) with the seed file beside the assembly.</summary>
        public static Server Start(int port)
        {
            return Start(port, Path.Combine(AppContext.BaseDirectory, "seed.json"));
        }

        public static Server Start(int port, string seedFile)
        {
            return new Server(port, Data.Load(seedFile));
        }

        /// <summary>Starts again from the seed file beside the assembly (tests: each from the same data).</summary>
        public void Reload()
        {
            Site = new Site(Data.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    Request request;
                    try
                    {
                        request = Request.Read(stream);
                    }
                    catch (Exception e) when (!(e is IOException))
                    {
                        // A request it cannot read (a CONNECT to a TLS host, say) gets an error; the server keeps running.
                        Console.Error.WriteLine("[server] unreadable request: " + e.Message);
                        Response.Html(400, "<html><body>400</body></html>").Write(stream);
                        return;
                    }
                    if (request == null)
                    {
                        return;
                    }
                    Response response;
                    try
                    {
                        response = Site.Handle(request);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[server] " + e);
                        response = Response.Html(500, "<html><body>500</body></html>");
                    }
                    response.Write(stream);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>One request: the target's host, path and query, and the form fields of its body.</summary>
    public class Request
    {
        public string Method;
        public string Host;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Form = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public User User;

        public string Q(string name)
        {
            string value;
            return Query.TryGetValue(name, out value) ? value : "";
        }

        public string F(string name)
        {
            string value;
            return Form.TryGetValue(name, out value) ? value : "";
        }

        public static Request Read(Stream stream)
        {
            string head = ReadHead(stream);
            if (string.IsNullOrEmpty(head))
            {
                return null;
            }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            Request r = new Request();
            r.Method = first[0];
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    r.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            // A proxy request names the whole URL; a direct one only the path (then Host tells the host).
            string target = first.Length > 1 ? first[1] : "/";
            if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                string host;
                r.Headers.TryGetValue("Host", out host);
                target = "http://" + (host ?? "localhost") + target;
            }
            int q = target.IndexOf('?');
            Uri uri = new Uri(q < 0 ? target : target.Substring(0, q));
            r.Host = uri.Host.ToLowerInvariant();
            r.Path = uri.AbsolutePath;
            if (q >= 0)
            {
                ParsePairs(target.Substring(q + 1), r.Query);
            }

            string value;
            if (r.Headers.TryGetValue("Expect", out value) && value.ToLowerInvariant().Contains("100-continue"))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(cont, 0, cont.Length);
            }
            byte[] body = ReadBody(stream, r.Headers);
            string contentType;
            r.Headers.TryGetValue("Content-Type", out contentType);
            contentType = contentType ?? "";
            string text = Encoding.UTF8.GetString(body);
            if (contentType.StartsWith("application/x-www-form-urlencoded"))
            {
                ParsePairs(text, r.Form);
            }
            else if (contentType.StartsWith("multipart/form-data"))
            {
                ParseMultipart(text, contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"'), r.Form);
            }
            return r;
        }

        private static string ReadHead(Stream stream)
        {
            MemoryStream head = new MemoryStream();
            int matched = 0;
            while (matched < 4)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.WriteByte((byte)b);
                matched = (b == (matched % 2 == 0 ? '\r' : '\n')) ? matched + 1 : (b == '\r' ? 1 : 0);
            }
            return Encoding.UTF8.GetString(head.ToArray(), 0, (int)head.Length - 4);
        }

        private static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            MemoryStream body = new MemoryStream();
            string value;
            if (headers.TryGetValue("Transfer-Encoding", out value) && value.ToLowerInvariant().Contains("chunked"))
            {
                while (true)
                {
                    int size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16);
                    if (size == 0)
                    {
                        ReadLine(stream);
                        break;
                    }
                    Copy(stream, body, size);
                    ReadLine(stream);
                }
            }
            else if (headers.TryGetValue("Content-Length", out value))
            {
                Copy(stream, body, int.Parse(value));
            }
            return body.ToArray();
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    sb.Append((char)b);
                }
            }
            return sb.ToString();
        }

        private static void Copy(Stream from, Stream to, int count)
        {
            byte[] buffer = new byte[8192];
            while (count > 0)
            {
                int n = from.Read(buffer, 0, Math.Min(count, buffer.Length));
                if (n <= 0)
                {
                    throw new IOException("body cut short");
                }
                to.Write(buffer, 0, n);
                count -= n;
            }
        }

        /// <summary>k=v&amp;k=v, each side URL-decoded as UTF-8; a later repeat of a name wins.</summary>
        public static void ParsePairs(string text, Dictionary<string, string> into)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                into[name] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        /// <summary>Parts separated by --boundary; lines may end in CRLF or LF (the app writes Environment.NewLine).</summary>
        private static void ParseMultipart(string text, string boundary, Dictionary<string, string> into)
        {
            string[] parts = text.Split(new[] { "--" + boundary }, StringSplitOptions.None);
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.StartsWith("--"))
                {
                    break;
                }
                part = part.StartsWith("\r\n") ? part.Substring(2) : part.TrimStart('\n');
                int crlf = part.IndexOf("\r\n\r\n");
                int lf = part.IndexOf("\n\n");
                bool useCrlf = crlf >= 0 && (lf < 0 || crlf < lf);
                int split = useCrlf ? crlf : lf;
                if (split < 0)
                {
                    continue;
                }
                string headers = part.Substring(0, split);
                string value = part.Substring(split + (useCrlf ? 4 : 2));
                value = value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value.EndsWith("\n") ? value.Substring(0, value.Length - 1) : value;
                int n = headers.IndexOf("name=\"");
                if (n >= 0)
                {
                    n += 6;
                    into[headers.Substring(n, headers.IndexOf('"', n) - n)] = value;
                }
            }
        }
    }

    /// <summary>One answer: status, content type, extra headers and body; the connection closes after it.</summary>
    public class Response
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public List<string> Headers = new List<string>();
        public byte[] Body = new byte[0];

        public static Response Html(int status, string html)
        {
            return new Response { Status = status, Body = Encoding.UTF8.GetBytes(html) };
        }

        public static Response Bytes(string contentType, byte[] body)
        {
            return new Response { ContentType = contentType, Body = body };
        }

        public static Response Redirect(string location)
        {
            Response r = Html(302, "<html><body><a href=\"" + location + "\">302</a></body></html>");
            r.Headers.Add("Location: " + location);
            return r;
        }

        public void Write(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(Status).Append(' ').Append(Reason()).Append("\r\n");
            head.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(Body.Length).Append("\r\n");
            foreach (string header in Headers)
            {
                head.Append(header).Append("\r\n");
            }
            head.Append("Connection: close\r\n\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(Body, 0, Body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Every status other than 200, 302 and 404 gets the reason phrase "Error", so the 400, 403
        /// and 500 this server sends do not carry the standard phrases "Bad Request", "Forbidden"
        /// and "Internal Server Error".
        /// </summary>
        private string Reason()
        {
            switch (Status)
            {
                case 200: return "OK";
                case 302: return "Found";
                case 404: return "Not Found";
                default: return "Error";
            }
        }
    }
}
