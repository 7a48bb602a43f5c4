// Stand-in for the remote last.fm web service, for running the client here.
// A small HTTP/1.1 server on a TcpListener: the clients reach it as their HTTP proxy, so the
// request line carries an absolute URI ("POST http://host/path?query HTTP/1.1"), which Mono's
// HttpListener refuses. Plain origin-form requests ("GET /2.0/?... " with a Host header) work too.
// A CONNECT opens a tunnel for HTTPS: the server answers inside it as the host, with its certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace LastfmService
{
    public class CHttpRequest
    {
        public string sMethod = "";
        public string sTarget = "";
        public string sHost = "";
        public string sPath = "/";
        public string sQuery = "";
        /// <summary>
        /// True for a request that came through an HTTPS tunnel.
        /// </summary>
        public bool bSecure;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string GetHeader(string sName)
        {
            string sValue;
            return Headers.TryGetValue(sName, out sValue) ? sValue : "";
        }

        public string BodyText
        {
            get { return Encoding.UTF8.GetString(Body); }
        }

        /// <summary>
        /// The query string's parameters, then those of a form-urlencoded body (a later key wins).
        /// </summary>
        public Dictionary<string, string> GetParameters()
        {
            Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            AddParameters(Parameters, sQuery);
            if (GetHeader("Content-Type").IndexOf("x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) > -1)
            {
                AddParameters(Parameters, BodyText);
            }
            return Parameters;
        }

        public static void AddParameters(Dictionary<string, string> Parameters, string sEncoded)
        {
            if (string.IsNullOrEmpty(sEncoded))
                return;
            foreach (string sPair in sEncoded.Split('&'))
            {
                if (sPair.Length == 0)
                    continue;
                int iEquals = sPair.IndexOf('=');
                string sKey = iEquals < 0 ? sPair : sPair.Substring(0, iEquals);
                string sValue = iEquals < 0 ? "" : sPair.Substring(iEquals + 1);
                Parameters[HttpUtility.UrlDecode(sKey)] = HttpUtility.UrlDecode(sValue);
            }
        }
    }

    public class CHttpResponse
    {
        public int iStatus = 200;
        public string sContentType = "text/plain; charset=utf-8";
        public byte[] Body = new byte[0];
        /// <summary>
        /// When set, the body is written by this callback instead, with lStreamLength bytes.
        /// </summary>
        public Action<Stream> StreamBody;
        public long lStreamLength;

        public static CHttpResponse Text(int iStatus, string sContentType, string sText)
        {
            CHttpResponse Response = new CHttpResponse();
            Response.iStatus = iStatus;
            Response.sContentType = sContentType;
            Response.Body = Encoding.UTF8.GetBytes(sText);
            return Response;
        }

        public static CHttpResponse Plain(string sText)
        {
            return Text(200, "text/plain; charset=utf-8", sText);
        }

        public static CHttpResponse Xml(int iStatus, string sXml)
        {
            return Text(iStatus, "text/xml; charset=utf-8", sXml);
        }

        public static CHttpResponse NotFound(string sWhat)
        {
            return Text(404, "text/plain; charset=utf-8", "Not found: " + sWhat + "\n");
        }
    }

    public class CHttpServer
    {
        private const int iMaxHeaderBytes = 65536;
        private TcpListener Listener;
        private Func<CHttpRequest, CHttpResponse> Handler;
        /// <summary>
        /// The certificate for HTTPS tunnels; without it a CONNECT goes to the handler.
        /// </summary>
        public X509Certificate2 Certificate;

        public CHttpServer(int iPort, Func<CHttpRequest, CHttpResponse> RequestHandler)
        {
            Listener = new TcpListener(IPAddress.Loopback, iPort);
            Handler = RequestHandler;
        }

        public void Start()
        {
            Listener.Start();
        }

        /// <summary>
        /// Accepts connections until the process ends, one thread per connection.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                Thread Worker = new Thread(delegate () { Serve(Client); });
                Worker.IsBackground = true;
                Worker.Start();
            }
        }

        private void Serve(TcpClient Client)
        {
            try
            {
                Client.ReceiveTimeout = 30000;
                Client.SendTimeout = 60000;
                Stream Network = Client.GetStream();
                BufferedStream Input = new BufferedStream(Network);
                CHttpRequest Request = ReadRequest(Input, Network);
                if (Request == null)
                    return;
                if (Request.sMethod == "CONNECT" && Certificate != null)
                {
                    // the client sends nothing more until it has this answer
                    byte[] Established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    Network.Write(Established, 0, Established.Length);
                    SslStream Secure = new SslStream(Network);
                    Secure.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                    Network = Secure;
                    Input = new BufferedStream(Secure);
                    Request = ReadRequest(Input, Network);
                    if (Request == null)
                        return;
                    Request.bSecure = true;
                }

                CHttpResponse Response;
                try
                {
                    Response = Handler(Request);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("error on " + Request.sMethod + " " + Request.sTarget + ": " + ex);
                    Response = CHttpResponse.Text(500, "text/plain; charset=utf-8", "Internal error: " + ex.Message + "\n");
                }
                WriteResponse(Network, Request, Response);
                Network.Flush();
                // Each connection serves only one request, or two with a CONNECT tunnel (the
                // CONNECT and the request inside it). HTTP/1.1 connections stay open for more
                // requests by default, but the Connection: close header that WriteResponse sends
                // tells the client to open a new connection.
                Client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (IOException)
            {
                // the client went away
            }
            catch (SocketException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("connection error: " + ex.Message);
            }
            finally
            {
                Client.Close();
            }
        }

        private static string ReadLine(Stream Input, ref int iHeaderBytes)
        {
            MemoryStream Line = new MemoryStream();
            while (true)
            {
                int iByte = Input.ReadByte();
                if (iByte < 0)
                {
                    if (Line.Length == 0)
                        return null;
                    break;
                }
                iHeaderBytes++;
                if (iHeaderBytes > iMaxHeaderBytes)
                    throw new IOException("header too long");
                if (iByte == '\n')
                    break;
                Line.WriteByte((byte)iByte);
            }
            string sLine = Encoding.UTF8.GetString(Line.ToArray());
            return sLine.TrimEnd('\r');
        }

        private static CHttpRequest ReadRequest(Stream Input, Stream Output)
        {
            int iHeaderBytes = 0;
            string sRequestLine = ReadLine(Input, ref iHeaderBytes);
            // tolerate empty lines before the request line
            while (sRequestLine != null && sRequestLine.Length == 0)
                sRequestLine = ReadLine(Input, ref iHeaderBytes);
            if (sRequestLine == null)
                return null;

            string[] sParts = sRequestLine.Split(' ');
            if (sParts.Length < 2)
                throw new IOException("bad request line: " + sRequestLine);

            CHttpRequest Request = new CHttpRequest();
            Request.sMethod = sParts[0].ToUpperInvariant();
            Request.sTarget = sParts[1];

            string sHeader;
            while ((sHeader = ReadLine(Input, ref iHeaderBytes)) != null && sHeader.Length > 0)
            {
                int iColon = sHeader.IndexOf(':');
                if (iColon > 0)
                    Request.Headers[sHeader.Substring(0, iColon).Trim()] = sHeader.Substring(iColon + 1).Trim();
            }

            SplitTarget(Request);

            if (Request.GetHeader("Expect").IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) > -1)
            {
                byte[] Continue = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                Output.Write(Continue, 0, Continue.Length);
                Output.Flush();
            }

            if (Request.GetHeader("Transfer-Encoding").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) > -1)
            {
                Request.Body = ReadChunked(Input);
            }
            else
            {
                long lLength = 0;
                long.TryParse(Request.GetHeader("Content-Length"), out lLength);
                Request.Body = ReadExactly(Input, (int)lLength);
            }
            return Request;
        }

        /// <summary>
        /// Splits an absolute URI or an origin-form target into host, path and query.
        /// </summary>
        private static void SplitTarget(CHttpRequest Request)
        {
            string sTarget = Request.sTarget;
            string sHost = Request.GetHeader("Host");
            int iScheme = sTarget.IndexOf("://");
            if (iScheme > 0 && iScheme < 8)
            {
                string sRest = sTarget.Substring(iScheme + 3);
                int iEnd = sRest.IndexOfAny(new char[] { '/', '?' });
                sHost = iEnd < 0 ? sRest : sRest.Substring(0, iEnd);
                sTarget = iEnd < 0 ? "/" : sRest.Substring(iEnd);
                if (sTarget.StartsWith("?"))
                    sTarget = "/" + sTarget;
            }
            int iAt = sHost.LastIndexOf('@');
            if (iAt > -1)
                sHost = sHost.Substring(iAt + 1);
            int iPort = sHost.LastIndexOf(':');
            if (iPort > -1 && sHost.IndexOf(']') < iPort)
                sHost = sHost.Substring(0, iPort);
            Request.sHost = sHost.ToLowerInvariant();

            int iFragment = sTarget.IndexOf('#');
            if (iFragment > -1)
                sTarget = sTarget.Substring(0, iFragment);
            int iQuery = sTarget.IndexOf('?');
            Request.sPath = iQuery < 0 ? sTarget : sTarget.Substring(0, iQuery);
            Request.sQuery = iQuery < 0 ? "" : sTarget.Substring(iQuery + 1);
            if (Request.sPath.Length == 0)
                Request.sPath = "/";
        }

        private static byte[] ReadExactly(Stream Input, int iLength)
        {
            byte[] Data = new byte[iLength];
            int iDone = 0;
            while (iDone < iLength)
            {
                int iRead = Input.Read(Data, iDone, iLength - iDone);
                if (iRead <= 0)
                    throw new IOException("connection closed inside the body");
                iDone += iRead;
            }
            return Data;
        }

        private static byte[] ReadChunked(Stream Input)
        {
            MemoryStream Body = new MemoryStream();
            int iHeaderBytes = 0;
            while (true)
            {
                string sSize = ReadLine(Input, ref iHeaderBytes);
                if (sSize == null)
                    throw new IOException("connection closed inside a chunked body");
                int iSemicolon = sSize.IndexOf(';');
                if (iSemicolon > -1)
                    sSize = sSize.Substring(0, iSemicolon);
                int iSize = Convert.ToInt32(sSize.Trim(), 16);
                if (iSize == 0)
                {
                    // trailer lines up to the empty line
                    string sTrailer;
                    while ((sTrailer = ReadLine(Input, ref iHeaderBytes)) != null && sTrailer.Length > 0)
                    {
                    }
                    break;
                }
                byte[] Chunk = ReadExactly(Input, iSize);
                Body.Write(Chunk, 0, Chunk.Length);
                ReadLine(Input, ref iHeaderBytes);
            }
            return Body.ToArray();
        }

        private static string ReasonPhrase(int iStatus)
        {
            switch (iStatus)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 500: return "Internal Server Error";
                // Codes not listed above get the reason phrase "Status" instead of their standard
                // one, so 401 goes out as "401 Status" rather than "401 Unauthorized". The status
                // number itself is unchanged.
                default: return "Status";
            }
        }

        private static void WriteResponse(Stream Output, CHttpRequest Request, CHttpResponse Response)
        {
            long lLength = Response.StreamBody != null ? Response.lStreamLength : Response.Body.Length;
            StringBuilder sHead = new StringBuilder();
            sHead.Append("HTTP/1.1 " + Response.iStatus + " " + ReasonPhrase(Response.iStatus) + "\r\n");
            sHead.Append("Date: " + DateTime.UtcNow.ToString("r") + "\r\n");
            sHead.Append("Server: LastfmService stand-in\r\n");
            sHead.Append("Content-Type: " + Response.sContentType + "\r\n");
            sHead.Append("Content-Length: " + lLength + "\r\n");
            sHead.Append("Connection: close\r\n");
            sHead.Append("\r\n");
            byte[] Head = Encoding.ASCII.GetBytes(sHead.ToString());
            Output.Write(Head, 0, Head.Length);

            if (Request.sMethod == "HEAD")
                return;
            if (Response.StreamBody != null)
                Response.StreamBody(Output);
            else
                Output.Write(Response.Body, 0, Response.Body.Length);
        }
    }
}
