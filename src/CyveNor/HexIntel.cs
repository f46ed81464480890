/*
 * Models one Intel HEX record (record type, 16-bit load address and data bytes) and converts
 * between that form and its text line. Extract parses a record from a string and checks its
 * checksum. The Create factories build record types 01 to 05, storing their values big-endian in
 * the data field. The public constructor and the Add overloads build and grow data records (type
 * 00). ToString writes the record back out with a freshly computed checksum.
 */
using System;
using System.Linq;
using System.Text;

namespace CyveNor
{
    public class HexIntel
    {
        /// <summary>
        /// Record payload; each Add call replaces it with a longer copy rather than growing it in
        /// place.
        /// </summary>
        private byte[] databuffer;
        private byte recordType;
        private int address;

        public int ByteCount { get { return databuffer.Length; } }
        /// <summary>
        /// Used only by Extract and the factories, which set every field themselves.
        /// </summary>
        private HexIntel()
        {

        }
        public HexIntel(ushort Address, byte[] src)
        {
            if (src != null)
            {
                databuffer = new byte[src.Length];
                Array.Copy(src, databuffer, src.Length);
            }
            else databuffer = new byte[0];
            recordType = 0;
            address = Address;
        }
        /// <summary>
        /// Parses the record that starts at src[Offset], which must be ':', and sets Length to the
        /// number of characters read. Offset itself is not changed, so the caller advances it by
        /// Length. The byte sum of count, address, type, data and checksum must be zero modulo 256,
        /// otherwise an exception is thrown. For ':00000001FF' the sum is 0x01 + 0xFF = 0x100,
        /// which passes, and Length is 11.
        /// </summary>
        public static HexIntel Extract(string src, ref int Offset, out int Length)
        {
            System.Globalization.NumberStyles ns = System.Globalization.NumberStyles.HexNumber;

            if (src[Offset] == ':')
            {
                HexIntel i = new HexIntel();
                byte b, check;
                int ptr = 1;
                Length = 0;
                // The two-digit count field sizes the payload, so at most 255 data bytes are read.
                i.databuffer = new byte[int.Parse(src.Substring(Offset + ptr, 2),ns)];
                ptr += 2;
                check = (byte)i.databuffer.Length;
                i.address = int.Parse(src.Substring(Offset + ptr, 4), ns);
                ptr += 4;
                b = (byte)(i.address >> 8 & 0xff);
                check += b;
                b = (byte)(i.address & 0xff);
                check += b;
                i.recordType = byte.Parse(src.Substring(Offset + ptr, 2), ns);
                ptr += 2;
                check += i.recordType;
                for (int pos = 0; pos < i.databuffer.Length; pos++)
                {
                    b = byte.Parse(src.Substring(Offset + ptr, 2), ns);
                    i.databuffer[pos] = b;
                    check += b;
                    ptr += 2;
                }
                b = byte.Parse(src.Substring(Offset + ptr, 2), ns);
                ptr += 2;
                if ((check + b & 0xff) != 0)
                    throw new Exception("BAD Ckecksum");
                Length = ptr;
                return i;
            }else
                throw new Exception("Illegal format");
        }
        public static HexIntel CreateEndOfFile()
        {
            HexIntel i = new HexIntel();
            i.databuffer = new byte[0];
            i.recordType = 01;
            i.address = 0;
            return i;
        }
        public static HexIntel CreateExtendedSegmentAddress(ushort CS)
        {
            HexIntel i = new HexIntel();
            // CS is stored high byte first: 0x1234 becomes the payload 12 34.
            i.databuffer = new byte[2] { (byte)(CS>>8&0xff), (byte)(CS & 0xff) };
            i.recordType = 02;
            i.address = 0;
            return i;
        }
        public static HexIntel CreateStartSegmentAddress(ushort CS, ushort IP)
        {
            HexIntel i = new HexIntel();
            i.databuffer = new byte[4] { (byte)(CS >> 8 & 0xff), (byte)(CS & 0xff),
                                        (byte)(IP >> 8 & 0xff),(byte)(IP & 0xff) };
            i.recordType = 03;
            i.address = 0;
            return i;
        }
        public static HexIntel CreateExtendedLinearAddress(ushort Address)
        {
            HexIntel i = new HexIntel();
            i.databuffer = new byte[2] { (byte)(Address >> 8 & 0xff), (byte)(Address & 0xff) };
            i.recordType = 04;
            i.address = 0;
            return i;
        }
        /// <summary>
        /// The 32-bit start address is stored most significant byte first, so 0x00012345 becomes 00
        /// 01 23 45.
        /// </summary>
        public static HexIntel CreateStartLinearAddress(uint Address)
        {
            HexIntel i = new HexIntel();
            i.databuffer = new byte[4] { (byte)(Address >> 24 & 0xff), (byte)(Address >>16 & 0xff),
                                        (byte)(Address>>8&0xff),(byte)(Address&0xff) };
            i.recordType = 05;
            i.address = 0;
            return i;
        }
        /// <summary>
        /// Appends one byte to a data record and returns the new payload length; any other record
        /// type throws NotImplementedException.
        /// </summary>
        public int Add(byte b)
        {
            if (recordType == 0)
            {
                byte[] temp = new byte[databuffer.Length + 1];
                Array.Copy(databuffer, temp, databuffer.Length);
                temp[databuffer.Length] = b;
                databuffer = temp;
                return databuffer.Length;
            }else
                throw new NotImplementedException();
        }
        public int Add(byte[] b)
        {
            if (recordType == 0)
            {
                byte[] temp = new byte[databuffer.Length + b.Length];
                Array.Copy(databuffer, temp, databuffer.Length);
                Array.Copy(b, 0, temp, databuffer.Length, b.Length);
                databuffer = temp;
                return databuffer.Length;
            }
            else
                throw new NotImplementedException();
        }
        /// <summary>
        /// Appends Length bytes of src starting at Offset. If that range lies outside src,
        /// Array.Copy throws before the payload is replaced.
        /// </summary>
        public int Add(byte[] src, int Offset, int Length)
        {
            if (recordType == 0)
            {
                byte[] temp = new byte[databuffer.Length + Length];
                Array.Copy(databuffer, temp, databuffer.Length);
                Array.Copy(src, Offset, temp, databuffer.Length, Length);
                databuffer = temp;
                return databuffer.Length;
            }else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Emits ':' followed by count, address, type, data and checksum, each as two-digit
        /// uppercase hex; only the low 16 bits of address are written.
        /// </summary>
        public override string ToString()
        {
            byte b;
            byte check = 0;
            StringBuilder s = new StringBuilder(":");
            s.Append(databuffer.Length.ToString("X2"));
            check += (byte)databuffer.Length;
            b = (byte)(address >> 8 & 0xff);
            s.Append(b.ToString("X2"));
            check += b;
            b = (byte)(address & 0xff);
            s.Append(b.ToString("X2"));
            check += b;
            s.Append(recordType.ToString("X2"));
            check += recordType;
            foreach (byte by in this.databuffer) 
            {
                s.Append(by.ToString("X2"));
                check += by;
            }
            // The checksum is the two's complement of the byte sum: for an end-of-file record the
            // sum is 1, and -1 as a byte is 0xFF.
            b = (byte)(-check);
            s.Append(b.ToString("X2"));
            return s.ToString();
        }
    }
}
