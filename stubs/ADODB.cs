// Stand-in for the Windows COM library ADODB (ActiveX Data Objects), which can't be had here.
// Only the members that ImageSpamScanner calls: an in-memory Stream with the COM IStream read.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ADODB
{
    public enum ConnectModeEnum
    {
        adModeUnknown = 0
    }

    public enum StreamOpenOptionsEnum
    {
        adOpenStreamUnspecified = -1
    }

    public enum StreamTypeEnum
    {
        adTypeBinary = 1,
        adTypeText = 2
    }

    public class Stream : IStream
    {
        internal MemoryStream data = new MemoryStream();

        public StreamTypeEnum Type { get; set; } = StreamTypeEnum.adTypeText;

        /// <summary>
        /// Charset starts as null in this stub, where ADODB starts it as "Unicode", so ReadText
        /// here needs Charset set first.
        /// </summary>
        public string Charset { get; set; }

        public int Size
        {
            get { return (int)data.Length; }
        }

        /// <summary>
        /// Only a Missing source is known here: it opens an empty stream in memory.
        /// </summary>
        public void Open(object Source, ConnectModeEnum Mode, StreamOpenOptionsEnum Options, string UserName, string Password)
        {
            // ADODB can also open a URL as the source, which this stub refuses.
            if (Source != System.Reflection.Missing.Value)
                throw new NotSupportedException("Only an empty in-memory stream can be opened.");
            data = new MemoryStream();
        }

        public void Write(object Buffer)
        {
            byte[] bytes = (byte[])Buffer;
            data.Write(bytes, 0, bytes.Length);
        }

        public void Flush()
        {
            data.Flush();
        }

        public void SetEOS()
        {
            data.SetLength(data.Position);
        }

        public void Close()
        {
            data.Dispose();
        }

        /// <summary>
        /// Only -1 (read all) is known: the rest of the stream as text in its Charset.
        /// </summary>
        public string ReadText(int NumChars)
        {
            // ADODB also takes -2 to read one line, or a count of characters.
            if (NumChars != -1)
                throw new NotSupportedException("Only ReadText(-1) is supported.");
            byte[] rest = new byte[data.Length - data.Position];
            data.Read(rest, 0, rest.Length);
            return Encoding.GetEncoding(Charset).GetString(rest);
        }

        void IStream.Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = data.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        void IStream.Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        void IStream.Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        void IStream.SetSize(long libNewSize) { throw new NotSupportedException(); }
        void IStream.CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        void IStream.Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        void IStream.Revert() { throw new NotSupportedException(); }
        void IStream.LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        void IStream.UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        void IStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        void IStream.Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }
}
