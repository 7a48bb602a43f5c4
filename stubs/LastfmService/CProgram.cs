// Stand-in for the remote last.fm web service, for running the client here.
// Start: mono LastfmService.exe PORT [STOREFILE]
// Listens on 127.0.0.1:PORT; the clients use it as their HTTP proxy (http_proxy). The data file
// is data.xml beside the program; the store file (default store.xml in the current folder) is
// read at start and written after every change.
// The 2.0 API is also served over HTTPS: the build makes a certificate for ws.audioscrobbler.com
// (LastfmService.pfx) signed by a CA of its own, which the start adds to this user's Mono trust
// (the CA's key is not kept).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace LastfmService
{
    public class CProgram
    {
        private CLibrary Library;
        private CSubmissionProtocol Submission;
        private CWebServiceApi WebService;
        private CXmlRpc XmlRpc;
        private CMedia Media;

        public static int Main(string[] args)
        {
            int iPort;
            if (args.Length < 1 || !int.TryParse(args[0], out iPort) || iPort <= 0 || iPort > 65535)
            {
                Console.Error.WriteLine("usage: mono LastfmService.exe PORT [STOREFILE]");
                return 2;
            }
            string sStoreFile = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "store.xml");
            string sDataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml");

            CProgram Program = new CProgram();
            try
            {
                CData Data = CData.Load(sDataFile);
                CStore Store = new CStore(Path.GetFullPath(sStoreFile));
                Store.Load();
                Program.Library = new CLibrary(Data, Store);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot load the data or store file: " + ex.Message);
                return 1;
            }
            Program.Submission = new CSubmissionProtocol(Program.Library);
            Program.WebService = new CWebServiceApi(Program.Library);
            Program.XmlRpc = new CXmlRpc(Program.Library);
            Program.Media = new CMedia(Program.Library);

            CHttpServer Server = new CHttpServer(iPort, Program.Handle);
            try
            {
                string sTrust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
                Directory.CreateDirectory(sTrust);
                foreach (string sFile in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trust")))
                    File.Copy(sFile, Path.Combine(sTrust, Path.GetFileName(sFile)), true);
                Server.Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LastfmService.pfx"), "");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("no HTTPS: " + ex.Message);
            }
            Server.Start();
            Console.WriteLine("listening on 127.0.0.1:" + iPort);
            Console.Out.Flush();
            Server.Run();
            return 0;
        }

        /// <summary>
        /// Dispatches on host and path. A request to this server itself (127.0.0.1 or localhost,
        /// as curl sends it) is dispatched on the path alone.
        /// </summary>
        private CHttpResponse Handle(CHttpRequest Request)
        {
            string sHost = Request.sHost;
            string sPath = Request.sPath;
            bool bLocal = sHost == "" || sHost == "127.0.0.1" || sHost == "localhost";
            bool bWs = bLocal || sHost == "ws.audioscrobbler.com";
            bool bPost = bLocal || sHost == "post.audioscrobbler.com";
            bool bPost2 = bLocal || sHost == "post2.audioscrobbler.com";
            bool bPlay = bLocal || sHost == "play.last.fm";

            if (Request.sMethod == "CONNECT")
                return CHttpResponse.Text(405, "text/plain; charset=utf-8", "CONNECT is not supported\n");

            if (bWs && (sPath == "/2.0/" || sPath == "/2.0"))
                return WebService.Handle(Request.GetParameters(), Request.bSecure && Request.sMethod == "POST");
            if (bWs && sPath == "/1.0/rw/xmlrpc.php")
            {
                if (Request.sMethod != "POST")
                    return CHttpResponse.Text(405, "text/plain; charset=utf-8", "xmlrpc needs a POST\n");
                return XmlRpc.Handle(Request.BodyText);
            }
            if (bPost && sPath == "/")
                return Submission.Handshake(Request.GetParameters());
            if (bPost && sPath == "/np_1.2")
                return Submission.NowPlaying(Request.GetParameters());
            if (bPost2 && sPath == "/protocol_1.2")
                return Submission.Submission(Request.GetParameters());
            if (bPlay && sPath.StartsWith("/user/") && sPath.EndsWith(".mp3"))
                return Media.Track(sPath);
            if (CMedia.IsImagePath(sPath))
                return Media.Image();
            return CHttpResponse.NotFound(sHost + sPath);
        }
    }
}
