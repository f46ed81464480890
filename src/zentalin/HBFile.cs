/*
 * Loads a firmware image from a path, a FileInfo or a URI and serves its contents by address, for
 * example as Intel HEX text lines. ReadSource fills fileType, header and pData, which every other
 * member reads. It first treats the bytes as a container whose CRC-checked body is either a binary
 * image or text. GetHexRecord and GetHexRecordEnd build hex lines, GetDataChunk and IsBlankData
 * read raw bytes, and ToString reports the detected type.
 */
using System;
using System.Linq;
using System.Text;

namespace zentalin
{
    /// <summary>
    /// Wrapper of a ProgramData with HBFileHeader and
    /// Data Conversion( SREC or Hex to raw binary)
    /// </summary>
    public class HBFile
    {
        protected TFileType fileType;
        protected ProgramData pData;
        protected HBFileHeader header;

        /// <summary>
        /// Read file.
        /// </summary>
        /// <param name="FileName">the full path of a file</param>
        public HBFile(string FileName)
        {
            // A missing file throws FileNotFoundException; an existing path is turned into a URI
            // and loaded the same way as in the Uri constructor.
            System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
            if (fi.Exists)
                ReadSource(new Uri(fi.FullName));
            else
                throw new System.IO.FileNotFoundException();
        }

        public HBFile(System.IO.FileInfo fi)
        {
            if (fi.Exists)
                ReadSource(new Uri(fi.FullName));
            else
                throw new System.IO.FileNotFoundException();
        }
        /// <summary>
        /// Read file.
        /// </summary>
        /// <param name="SrcUri">Source URI</param>
        public HBFile(Uri SrcUri)
        {
            ReadSource(SrcUri);
        }
        /// <summary>
        /// Tries the file as a container with header and CRC; if a ZentalinException is raised, the
        /// whole buffer is parsed as plain text firmware instead.
        /// </summary>
        protected void ReadSource(Uri SrcUri)
        {
            fileType = TFileType.UNK_FILE;

            byte[] buffer;
            using (System.Net.WebClient webClient = new System.Net.WebClient())
                buffer = webClient.DownloadData(SrcUri);
            try
            {
                header = new HBFileHeader(buffer);
                // The program body starts at offset header.Prgrm and runs to the end of the
                // buffer.
                byte[] progData = new byte[buffer.Length - header.Prgrm];
                Array.Copy(buffer, header.Prgrm, progData, 0, progData.Length);
                crc32 tmpcrc;
                // Header version 0 selects crc32_V0 and any other version selects crc32_V1; the
                // computed CRC must equal Signature2.
                if (header.HdVersion == 0)
                    tmpcrc = new crc32_V0();
                else
                    tmpcrc = new crc32_V1();
                
                uint cks = tmpcrc.CalcCRC32(progData, progData.Length);
                
                if (header.Signature2 == cks)
                {
                    // BodyFormat 0 marks a raw binary body; any other value is parsed as text.
                    if (header.BodyFormat == 0)
                        pData = ProgramData.CreatefromBinImage(progData);
                    else
                        pData = ProgramData.CreatefromAscii(progData);
                    fileType = TFileType.ZENTALIN_FILE;
                }
                else
                {
                    throw new ZentalinException("Invalid HB File Signature");
                }
            }
            catch (ZentalinException)
            {
                // In the fallback, the file type is the one the text parser detected. Exceptions
                // other than ZentalinException are not caught here.
                pData = ProgramData.CreatefromAscii(buffer);
                fileType = pData.TFileType;
            }
        }
        public ProgramData ProgramData{get{return pData;}}
        public TFileType FileType { get { return fileType; } }
        public HBFileHeader HBFileHeader { get { return header; } }
        public string GetHexRecord(uint Address)
        {
            return GetHexRecord(Address, 0);
        }
        /// <summary>
        /// Size is capped at 0xFE bytes. A positive Size builds a type 00 data record for the low
        /// 16 bits of Address. For 0x1234 with bytes AB CD, the sum 0x02+0x12+0x34+0xAB+0xCD =
        /// 0x1C0 gives checksum 0x40 and the line ':02123400ABCD40'.
        /// </summary>
        public string GetHexRecord(uint Address, int Size)
        {
            int check = 0;
            StringBuilder s = new StringBuilder(":");
            if (Size > 0xfe)
                Size = 0xfe;
            if (Size > 0)
            {
                byte[] datachunk = pData.GetDataChunk(Address, Size);
                int pos = 0;
                s.Append(Size.ToString("X2"));
                check = Size;
                byte b = (byte)((Address >> 8) & 0xff);
                byte c = (byte)(Address & 0xff);
                s.Append(b.ToString("X2"));
                s.Append(c.ToString("X2"));
                check += b;
                check += c;
                s.Append("00");
                while (Size-- > 0)
                {
                    byte k = datachunk[pos++];
                    s.Append(k.ToString("X2"));
                    check += k;
                }
            }
            else
            {

                // Size 0 builds a type 04 extended linear address record carrying the top 16 bits
                // of Address; 6 is the sum of its fixed bytes 02, 00, 00 and 04. For Address
                // 0x00012345 the sum is 7, giving ':020000040001F9'.
                s.Append("02000004");
                check = 6;
                // Output data in Hex
                byte b = (byte)((Address >> 24) & 0xff);
                byte c = (byte)((Address >> 16) & 0xff);
                s.Append(b.ToString("X2"));
                s.Append(c.ToString("X2"));
                check += b;
                check += c;
            }
            // Two's complement of the low byte of the sum, so all bytes of the record add up to
            // zero modulo 256.
            check = -check & 0xff;
            s.Append(check.ToString("X2"));// check byte
            return s.ToString();
        }
        public String GetHexRecordEnd()
        {
            // Fixed Intel HEX end-of-file record.
            return ":00000001FF";
        }
        public bool IsBlankData(uint CurrentAddress, int Size)
        {
            // ANDs every byte together, so the result stays 0xFF only if all bytes are 0xFF; an
            // empty chunk counts as blank.
            byte tmp=0xff;
            byte[] buf=GetDataChunk(CurrentAddress, Size);
            foreach (byte b in buf)
                tmp&=b;
            return tmp==0xff;
        }
        public byte[] GetDataChunk(uint CurrentAddress, int Size)
        {
            return pData.GetDataChunk(CurrentAddress, Size);
        }
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            switch(fileType)
            {
            case TFileType.HEX_FILE:
                s.Append("HEX:");
                break;
            case TFileType.SREC_FILE:
                s.Append("SREC:");
                break;
            case TFileType.ZENTALIN_FILE:
                s.Append("ZENTALIN");
                break;
            default:
                s.Append("Unknown");
                break;
            }
            // HEX and SREC files append only the data description. Container files append the
            // header text if there is one, then ':' and the data. Unknown files get nothing more.
            switch (fileType)
            {
            case TFileType.HEX_FILE:
            case TFileType.SREC_FILE:
                s.Append(this.ProgramData.ToString());
                break;
            case TFileType.ZENTALIN_FILE:
                if (header != null)
                    s.Append(header.ToString());
                s.Append(':');
                s.Append(ProgramData.ToString());
                break;
            }
            return s.ToString();
        }
    }
}
