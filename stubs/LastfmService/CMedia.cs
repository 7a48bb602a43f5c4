// Stand-in for the remote last.fm web service, for running the client here.
// Downloads: the radio's track files (play.last.fm/user/ID.mp3, a fixed 128 kbit/s, so 16000
// bytes per second of the track's length) and a blank PNG for any image URL.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LastfmService
{
    public class CMedia
    {
        public const string sTrackServer = "http://play.last.fm/user/";
        public const int iBytesPerSecond = 16000;
        private const int iFrameBytes = 417;
        private static readonly byte[] Png = CreatePng(64, 64);
        private CLibrary Library;

        public CMedia(CLibrary SharedLibrary)
        {
            Library = SharedLibrary;
        }

        public static bool IsImagePath(string sPath)
        {
            string sLower = sPath.ToLowerInvariant();
            return sLower.EndsWith(".png") || sLower.EndsWith(".jpg") || sLower.EndsWith(".jpeg") || sLower.EndsWith(".gif");
        }

        public CHttpResponse Image()
        {
            CHttpResponse Response = new CHttpResponse();
            Response.sContentType = "image/png";
            // Every image URL, on any host and whatever size or artwork it names, gets this same
            // 64 by 64 white picture, whereas last.fm serves the actual image.
            Response.Body = Png;
            return Response;
        }

        /// <summary>
        /// sPath is /user/ID.mp3 with an ID handed out in a playlist.
        /// </summary>
        public CHttpResponse Track(string sPath)
        {
            string sId = Path.GetFileNameWithoutExtension(sPath);
            CTrack Track;
            lock (Library.Lock)
            {
                Track = Library.FindTrackById(sId);
            }
            if (Track == null || Track.iDuration <= 0)
                return CHttpResponse.NotFound(sPath);

            CHttpResponse Response = new CHttpResponse();
            Response.sContentType = "audio/mpeg";
            // The body's length comes only from the stored duration (a 200 second track gives 200
            // × 16000 = 3,200,000 bytes), and its bytes are silence rather than the recording
            // last.fm would stream.
            Response.lStreamLength = (long)Track.iDuration * iBytesPerSecond;
            long lLength = Response.lStreamLength;
            Response.StreamBody = delegate (Stream Output) { WriteAudio(Output, lLength); };
            return Response;
        }

        /// <summary>
        /// Repeats one silent MPEG-1 layer III frame header (128 kbit/s, 44.1 kHz) padded with
        /// zeros, cut at the length.
        /// </summary>
        private static void WriteAudio(Stream Output, long lLength)
        {
            byte[] Frame = new byte[iFrameBytes];
            Frame[0] = 0xFF;
            Frame[1] = 0xFB;
            Frame[2] = 0x90;
            Frame[3] = 0xC0;
            byte[] Block = new byte[iFrameBytes * 40];
            for (int i = 0; i < 40; i++)
                Buffer.BlockCopy(Frame, 0, Block, i * iFrameBytes, iFrameBytes);
            long lLeft = lLength;
            while (lLeft > 0)
            {
                int iCount = (int)Math.Min(Block.Length, lLeft);
                Output.Write(Block, 0, iCount);
                lLeft -= iCount;
            }
        }

        /// <summary>
        /// A white RGB PNG of the given size.
        /// </summary>
        public static byte[] CreatePng(int iWidth, int iHeight)
        {
            byte[] Raw = new byte[(iWidth * 3 + 1) * iHeight];
            for (int y = 0; y < iHeight; y++)
            {
                int iRow = y * (iWidth * 3 + 1);
                Raw[iRow] = 0;
                for (int x = 1; x <= iWidth * 3; x++)
                    Raw[iRow + x] = 0xFF;
            }

            MemoryStream Zlib = new MemoryStream();
            Zlib.WriteByte(0x78);
            Zlib.WriteByte(0x9C);
            using (DeflateStream Deflate = new DeflateStream(Zlib, CompressionMode.Compress, true))
            {
                Deflate.Write(Raw, 0, Raw.Length);
            }
            uint iAdler = Adler32(Raw);
            WriteUInt(Zlib, iAdler);

            MemoryStream Png = new MemoryStream();
            Png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            MemoryStream Header = new MemoryStream();
            WriteUInt(Header, (uint)iWidth);
            WriteUInt(Header, (uint)iHeight);
            Header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            WriteChunk(Png, "IHDR", Header.ToArray());
            WriteChunk(Png, "IDAT", Zlib.ToArray());
            WriteChunk(Png, "IEND", new byte[0]);
            return Png.ToArray();
        }

        private static void WriteUInt(Stream Output, uint iValue)
        {
            Output.WriteByte((byte)(iValue >> 24));
            Output.WriteByte((byte)(iValue >> 16));
            Output.WriteByte((byte)(iValue >> 8));
            Output.WriteByte((byte)iValue);
        }

        private static void WriteChunk(Stream Output, string sType, byte[] Data)
        {
            byte[] Type = Encoding.ASCII.GetBytes(sType);
            WriteUInt(Output, (uint)Data.Length);
            Output.Write(Type, 0, 4);
            Output.Write(Data, 0, Data.Length);
            byte[] Checked = new byte[4 + Data.Length];
            Buffer.BlockCopy(Type, 0, Checked, 0, 4);
            Buffer.BlockCopy(Data, 0, Checked, 4, Data.Length);
            WriteUInt(Output, Crc32(Checked));
        }

        private static uint Adler32(byte[] Data)
        {
            uint a = 1;
            uint b = 0;
            foreach (byte Value in Data)
            {
                a = (a + Value) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        private static uint Crc32(byte[] Data)
        {
            uint iCrc = 0xFFFFFFFF;
            foreach (byte Value in Data)
            {
                iCrc ^= Value;
                for (int i = 0; i < 8; i++)
                    iCrc = (iCrc & 1) != 0 ? (iCrc >> 1) ^ 0xEDB88320 : iCrc >> 1;
            }
            return ~iCrc;
        }
    }
}
