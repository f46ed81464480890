/*
 * Builds a sparse memory map of 64 KB pages from Intel HEX or Motorola S-record text, or from a
 * raw image whose first four bytes give the load address. It also builds or reads the header that
 * precedes an image, with its two CRC signatures. ProgramData keys pages by address >> 16, creates
 * each page filled with 0xFF, and tracks the lowest start and highest end written. HBFileHeader
 * keeps a little-endian fixed header followed by a target list and a description; its setters
 * re-sign the header, and SetSignature runs the memory map through a crc32 calculator chosen by
 * header version.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;

namespace zentalin
{
    /// <summary>
    /// Программные данные в формате спреса - карта памяти
    /// </summary>
    public class ProgramData
    {
        /// <summary>
        /// Pages keyed by page number (address &gt;&gt; 16); each value is a 0x10000-byte array,
        /// and bytes never written stay 0xFF.
        /// </summary>
        private SortedList<int, byte[]> memList;
        /// <summary>
        /// addrLo is the lowest address written and addrHi is one past the highest, so the covered
        /// range is [addrLo, addrHi); both are 0 for an empty map.
        /// </summary>
        private uint addrLo, addrHi;

        /// <summary>
        /// Нижний адрес карты памяти
        /// </summary>
        public uint StartAddr
        {
            get { return addrLo; }
        }

        /// <summary>
        /// Верхний адрес карты памяти
        /// </summary>
        public uint EndAddr
        {
            get { return addrHi; }
        }

        private TFileType ft;

        /// <summary>
        /// Тип фала, из которого были извлечены данные
        /// </summary>
        public TFileType TFileType
        {
            get { return ft; }
        }

        /// <summary>
        /// Строка заголовка, если исходный файл был в формате SREC
        /// </summary>
        public string Header;
        
        
        /// <summary>
        /// Конструктор для создания пустого экземпляра класса
        /// </summary>
        public ProgramData()
        {
            memList = new SortedList<int, byte[]>();
            addrHi = addrLo = 0;
            Header = null;
            ft = TFileType.UNK_FILE;
        }

        /// <summary>
        /// Разбирает текстовые данные в формате Intel HEX или Motorola S-record в карту памяти.
        /// Формат определяется автоматически.
        /// </summary>
        /// <param name="src">Исходный массив символов</param>
        /// <returns>Карта памяти</returns>
        public static ProgramData CreatefromAscii(byte[] src)
        {
            // W collects the two data bytes of an Intel HEX type 04 record, W._b1 first and then
            // W._b0; W._w0 is read when that record passes its checksum.
            UValue W = new UValue();
            // state drives a character-level parser: 0 waits for ':' or 'S', states 1–22 and
            // 100–103 read Intel HEX fields, and 200–215 read S-record fields. nBytes is the
            // running byte-sized checksum and bytes holds the record's count field.
            int state = 0;
            int bytes = 0;
            byte rType = 0;
            byte nBytes = 0;
            int offset = 0;
            int address = 0;
            byte[] dataBytes = null;
            byte tmpB;
            int ix = 0;
            ProgramData result = new ProgramData();

            foreach (byte tmp in src)
            {
                // Each character becomes a nibble value in tmpB. Lowercase letters are shifted to
                // uppercase first, so 'a'–'f' give 10–15; other lowercase letters give values
                // above 15 and are not treated as separators.
                if (tmp >= (byte)'a' && tmp <= (byte)'z')
                {
                    tmpB = (byte)(tmp - 0x20 - (byte)'7');
                }
                else if (tmp >= (byte)'0' && tmp <= (byte)'9')
                {
                    tmpB = (byte)(tmp - (byte)'0');
                }
                else if (tmp >= (byte)'A' && tmp <= (byte)'F')
                {
                    tmpB = (byte)(tmp - (byte)'7');
                }
                else
                {
                    // Any other character ends the current record. ':' and 'S' fall through to
                    // case 0 to start a new one, while line breaks and other characters just reset
                    // state and are skipped. Uppercase 'G'–'Z' other than 'S' also land here.
                    tmpB = 0xFF;
                    switch (tmp)
                    {
                        case (byte)':':
                        case (byte)'S':
                            state = 0;
                            break;
                        default:
                            state = 0;
                            continue;
                    }
                }
                switch (state)
                {
                    // These states consume the rest of an ignored Intel HEX record (types 1, 2, 3
                    // and 5) until the next ':' or 'S' resets state.
                    case 40:
                    case 60:
                    case 80:
                    case 120:
                        break;
                    case  0:
                        if (tmp == (byte)':') state = 1;
                        if (tmp == (byte)'S') state = 200;
                        break;
                    case  1:
                        // Each byte arrives as two nibbles: the high nibble shifted left 4, then
                        // OR'ed with the low one.
                        bytes = tmpB << 4;
                        state++;
                        break;
                    case  2:
                        bytes |= tmpB;
                        // nBytes starts as the count byte, and every later byte of the record is
                        // added to it, wrapping at 256.
                        nBytes = (byte)bytes;
                        state++;
                        break;
                    case  3:
                        offset = tmpB << 12;
                        state++;
                        break;
                    case  4:
                        offset |= tmpB << 8;
                        // Only the high byte of the offset is added here; the low byte is added
                        // once it is complete, in state 6.
                        nBytes += (byte)(offset >> 8);
                        state++;
                        break;
                    case  5:
                        offset |= tmpB << 4;
                        state++;
                        break;
                    case  6:
                        offset |= tmpB;
                        nBytes += (byte)(offset & 0xFF);
                        state++;
                        break;
                    case  7:
                        rType = (byte)(tmpB << 4);
                        state++;
                        break;
                    case  8:
                        rType |= tmpB;
                        nBytes += rType;
                        // Jumps by record type: type 0 goes to 20 for data bytes and type 4 to 100
                        // for two base-address bytes. Types 1, 2, 3 and 5 go to 40, 60, 80 and
                        // 120, which are ignored. Larger types reach the default case and reset.
                        state = ((rType + 1) * 20);
                        break;
                    case 10:
                        nBytes += (byte)(tmpB << 4);
                        state++;
                        break;
                    case 11:
                        nBytes += tmpB;
                        // An Intel HEX record is valid when count, offset bytes, type, data and
                        // the checksum byte sum to 0 modulo 256. Example: count 01, offset 0000,
                        // type 00 and data 41 sum to 0x42, and checksum BE brings the total to
                        // 0x100, which wraps to 0. Records that fail are dropped silently.
                        if (nBytes == 0)
                        {
                            switch (rType)
                            {
                                case 4:
                                    // The value in W._w0 shifted left 16 bits becomes the base
                                    // added to every later data record's offset: a base of
                                    // 0x08000000 with offset 0x0010 stores data at 0x08000010.
                                    address = W._w0 << 16;
                                    break;
                                case 5:    /* Старт-адрес в 32-битном режиме */
                                    break;
                                case 2:
                                    address = W._w0 << 4; 
                                    break;
                                case 0:
                                    if (dataBytes != null)
                                    {
                                        // The first accepted data record marks the result as
                                        // HEX_FILE; text with no accepted records keeps UNK_FILE.
                                        result.Add((uint)(address + offset), dataBytes);
                                        result.ft = TFileType.HEX_FILE;
                                    }
                                    break;
                            }
                        }
                        state = 0;
                        break;
                    // The array is sized from the count field, and its first high nibble is stored
                    // before the jump to 22 for the matching low nibble.
                    case 20:
                        dataBytes = new byte[bytes];
                        ix = 0;
                        dataBytes[ix] = (byte)(tmpB << 4);
                        state += 2;
                        break;
                    case 21:
                        dataBytes[ix] = (byte)(tmpB << 4);
                        state++;
                        break;
                    case 22:
                        dataBytes[ix] |= tmpB;
                        // After each full byte, state goes back to 21 for the next high nibble
                        // until count bytes are read, then to 10 for the checksum.
                        nBytes += dataBytes[ix++];
                        if (ix < bytes) state--; else 
                        {
                            state = 10; 
                        }
                        break;
                    // States 100–103 read the two type 04 data bytes, adding each to the checksum,
                    // then share checksum states 10 and 11.
                    case 100:
                        W._b1 = (byte)(tmpB << 4);
                        state++;
                        break;
                    case 101:
                        W._b1 += tmpB;
                        nBytes += W._b1;
                        state++;
                        break;
                    case 102:
                        W._b0 = (byte)(tmpB << 4);
                        state++;
                        break;
                    case 103:
                        W._b0 += tmpB;
                        nBytes += W._b0;
                        state = 10;
                        break;

                    // The character right after 'S' is the record type and is compared as a
                    // character, not through tmpB.
                    case 200:
                        switch ((char)tmp)
                        {
                            case '0':
                                rType = 0;
                                break;
                            case '1':
                                rType = 1;
                                break;
                            case '2':
                                rType = 2;
                                break;
                            case '3':
                                rType = 3;
                                break;
                            case '5':
                                rType = 5;
                                break;
                            case '7':
                                rType = 7;
                                break;
                            case '8':
                                rType = 8;
                                break;
                            case '9':
                                rType = 9;
                                break;
                            default:
                                // Other types are skipped: the increment below leaves state 0,
                                // which waits for the next ':' or 'S'.
                                state = -1;
                                break;
                        }
                        state++;
                        break;
                    case 201:
                        bytes = tmpB << 4;
                        state++;
                        break;
                    case 202:
                        bytes |= tmpB;
                        // The S-record count covers the address, data and checksum bytes, and it
                        // starts the checksum just as the Intel HEX count does.
                        nBytes = (byte)bytes;
                        state++;
                        break;
                    case 203:
                        address = tmpB << 12;
                        state++;
                        break;
                    case 204:
                        address |= tmpB << 8;
                        nBytes += (byte)(address >> 8);
                        state++;
                        break;
                    case 205:
                        address |= tmpB << 4;
                        state++;
                        break;
                    case 206:
                        address |= tmpB;
                        nBytes += (byte)(address & 0xFF);
                        // After two address bytes an S0 or S1 record has its full 16-bit address
                        // and goes to the data states (206 + 5 = 211). S2 and S3 shift the address
                        // left and read more bytes. Start-address types skip ahead to the checksum
                        // at 214.
                        switch (rType)
                        {
                            case 0:
                            case 1:
                                state += 5;
                                break;
                            case 2:
                            case 3:
                                address <<= 8;
                                state++;
                                break;
                            case 5:
                            case 7:
                            case 8:
                            case 9:
                                state += 8;
                                break; /* Start Address */
                            default:
                                state = 0;
                                break;
                        }
                        break;
                    case 207:
                        address |= tmpB << 4;
                        state++;
                        break;
                    case 208:
                        address |= tmpB;
                        nBytes += (byte)(address & 0xFF);
                        switch (rType)
                        {
                            case 0:
                                state += 6;
                                break;
                            case 2:
                                state += 3;
                                break;
                            case 3:
                                address <<= 8;
                                state++;
                                break;
                            case 5:
                            case 7:
                            case 8:
                            case 9:
                                state += 6;
                                break; /* Start Address */
                            default:
                                state = 0;
                                break;
                        }
                        break;
                    case 209:
                        address |= tmpB << 4;
                        state++;
                        break;
                    case 210:
                        address |= tmpB;
                        nBytes += (byte)(address & 0xFF);
                        state++;
                        break;
                    case 211:
                        switch (rType)
                        {
                            case 0:
                            case 1:
                                // Data length is the count minus the address bytes and the
                                // checksum byte: 2 + 1 for S0/S1, 3 + 1 for S2 and 4 + 1 for S3.
                                // Example: an S1 count of 0x13 gives 16 data bytes.
                                dataBytes = new byte[bytes - 3];
                                break;
                            case 2:
                                dataBytes = new byte[bytes - 4];
                                break;
                            case 3:
                                dataBytes = new byte[bytes - 5];
                                break;
                        }
                        ix = 0;
                        dataBytes[ix] = (byte)(tmpB << 4);
                        state += 2;
                        break;
                    case 212:
                        dataBytes[ix] = (byte)(tmpB << 4);
                        state++;
                        break;
                    case 213:
                        dataBytes[ix] |= tmpB;
                        nBytes += dataBytes[ix++];
                        // Loops between 212 and 213 until the array is full, then moves to 214 for
                        // the checksum.
                        if (ix < dataBytes.Length) state--; else state++;
                        break;
                    case 214:
                        nBytes += (byte)(tmpB << 4);
                        state++;
                        break;
                    case 215:
                        nBytes += tmpB;
                        // An S-record is valid when count, address and data bytes plus the
                        // checksum byte sum to 0xFF modulo 256. Example: count 04, address 0000
                        // and data 41 sum to 0x45, and checksum BA gives 0xFF.
                        if (nBytes == (byte)0xFF)
                        {
                            switch (rType)
                            {
                                case 4:
                                    break;
                                case 0:     /* Заголовки */
                                    // S0 data is taken as text, one byte per character; several S0
                                    // records are joined with a space.
                                    StringBuilder SB = new StringBuilder();
                                    foreach (byte hd in dataBytes)
                                        SB.Append((char)hd);
                                    if (result.Header == null)
                                        result.Header = SB.ToString();
                                    else
                                        result.Header += " " + SB.ToString();
                                    result.ft = TFileType.SREC_FILE;
                                    break;
                                case 1:
                                case 2:
                                case 3: /* Задание блока данных */
                                    if (dataBytes != null)
                                    {
                                        // The address here is the full 16-, 24- or 32-bit record
                                        // address; S-records use no separate base.
                                        result.Add((uint)address, dataBytes);
                                        result.ft = TFileType.SREC_FILE;
                                    }
                                    break;
                                default:    /* Start Address - только для генераторов*/
                                    break;
                            }
                        }
                        state = 0;
                        break;
                    default:
                        state = 0;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Создает карту памяти из "сырого" образа (файла .bin). Первые 4 байта - адрес загрузки, LSB первым
        /// </summary>
        /// <param name="src">"Сырой" образ</param>
        /// <returns>Карта памяти</returns>
        public static ProgramData CreatefromBinImage(byte[] src)
        {
            // The load address is little-endian: leading bytes 01 00 00 08 give 0x08000001.
            uint address = ((uint)src[3] << 24)
                + ((uint)src[2] << 16)
                + ((uint)src[1] << 8)
                + (uint)src[0];
            int offs = (int)address & 0xFFFF;
            int page = (int)(address >> 16);
            ProgramData result = new ProgramData();
            // len excludes the 4 address bytes; a src shorter than 4 bytes throws on the reads
            // above.
            int len = src.Length - 4;
            result.addrLo = address;
            result.addrHi = (uint)(result.addrLo + len);
            int srcPos = 4;
            // Fills consecutive pages from the start page until a page starts at or beyond addrHi.
            // Example: address 0x0800FFF0 with 32 data bytes gives offs 0xFFF0, so 16 bytes go to
            // page 0x0800 and the remaining 16 to the start of page 0x0801.
            while ((page << 16) < result.addrHi)
            {
                byte[] Page = new byte[0x10000];
                for (int x = 0; x < 0x10000; x++)
                    Page[x] = 0xFF;
                result.memList.Add(page, Page);
                int chunk = len;
                if (chunk > (0x10000 - offs)) chunk = 0x10000 - offs;
                System.Array.Copy(src, srcPos, Page, offs, chunk);
                ++page;
                srcPos += chunk;
                len -= chunk;
                offs = 0;
            }
            return result;
        }

        /// <summary>
        /// Вносит в карту памяти данные по указанному адресу. Вход в режиме 24 бита, заполняет все 32 бита
        /// Обрабатывает пересечение страниц
        /// </summary>
        /// <param name="Address">Адрес начала</param>
        /// <param name="data">Последовательность байт</param>
        public void Add(uint Address, byte[] data)
        {
            int page = (int)(Address >> 16);
            int offs = (int)Address & 0xFFFF;
            // The first Add sets the range outright; later calls only widen it, so gaps between
            // blocks stay inside [StartAddr, EndAddr).
            if (memList.Count == 0)
            {
                addrLo = Address;
                addrHi = (uint)(Address + data.Length);
            }
            else
            {
                if (addrLo > Address)
                    addrLo = (uint)Address;
                if (addrHi < (uint)(Address + data.Length))
                    addrHi = (uint)(Address + data.Length);
            }
            // A new page is allocated filled with 0xFF, so unwritten bytes read as 0xFF.
            if (!memList.ContainsKey(page))
            {
                byte[] PageData = new byte[0x10000];
                for (int i = 0; i < 0x10000; i++)
                    PageData[i] = (byte)0xFF;
                memList.Add(page, PageData);
            }
            byte[] Current = memList[page];
            // Data crossing the 64 KB boundary is split: the part that fits is copied here and the
            // rest is added at the start of the next page, recursively if needed. Example: 16
            // bytes at 0x1FFF8 put 8 bytes at the end of page 1 and 8 at 0x20000.
            if (offs + data.Length > 0x10000)
            {   // Разбить данные на страницы
                byte[] b2 = new byte[offs + data.Length - 0x10000];
                Array.Copy(data, 0, Current, offs, data.Length - b2.Length);
                Array.Copy(data, data.Length - b2.Length, b2, 0, b2.Length);
                Add((uint)((page + 1) << 16), b2);
            }
            else
            {   // Уместится на одной странице
                // Overlapping blocks overwrite earlier bytes, so the last Add wins.
                Array.Copy(data, 0, Current, offs, data.Length);
            }
        }

        /// <summary>
        /// Выдает блок данных из карты памяти
        /// </summary>
        /// <param name="Address">Адрес начала</param>
        /// <param name="Size">Размер блока базовых единиц памяти</param>
        /// <returns>Последовательность байт</returns>
        public byte[] GetDataChunk(uint Address, int Size)
        {
            // Size is rounded up to a multiple of 4 (5 becomes 8), and the whole result starts as
            // 0xFF, so unmapped bytes read as 0xFF.
            byte[] result = new byte[(Size + 3) & ~3];
            int page = (int)(Address >> 16);
            int offs = (int)Address & 0xFFFF;
            for (int d = 0; d < result.Length; d++)
                result[d] = 0xFF;
            // If the start page is missing, the result stays all 0xFF even when later pages in the
            // range exist.
            if (memList.ContainsKey(page))
            {
                byte[] cp = memList[page];
                int rest = result.Length;
                int dx = 0;
                while (rest > 0)
                {
                    result[dx++] = cp[offs++];
                    if (--rest == 0)
                        break;
                    // On crossing into the next page the copy continues at its offset 0; a missing
                    // page stops the copy and leaves the rest 0xFF.
                    if (offs >= 0x10000)
                    {
                        offs -= 0x10000;
                        page++;
                        if (!memList.ContainsKey(page))
                            break;
                        cp = memList[page];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Позволяет читать и записывать байты по адресу
        /// </summary>
        /// <param name="Address">Адрес байта</param>
        /// <returns>Байт по адресу</returns>
        public byte this[uint Address]
        {
            get
            {
                // Reads from unmapped pages give 0xFF, matching the fill of allocated pages.
                byte result = 0xFF;
                int page = (int)(Address >> 16);
                if (memList.ContainsKey(page))
                {
                    result = memList[page][Address & 0xFFFF];
                }
                return result;
            }

            set
            {
                int page = (int)(Address >> 16);
                int offs = (int)Address & 0xFFFF;
                // Writes to an unmapped page are ignored; only Add and CreatefromBinImage create
                // pages.
                if (memList.ContainsKey(page))
                {
                    memList[page][offs] = value;
                }
            }
        }

        /// <summary>
        /// CRC по содержимому карты памяти.
        /// </summary>
        public uint CRC(crc32 Calculator)
        {
            // The CRC covers the 4 bytes of StartAddr, lowest first, then every byte in
            // [StartAddr, EndAddr) read through the indexer. Gaps therefore count as 0xFF, and the
            // result depends on both content and placement.
            Calculator.Reset();
            Calculator.RecountCRC((byte)(addrLo & 0xFF));
            Calculator.RecountCRC((byte)((addrLo >> 8) & 0xFF));
            Calculator.RecountCRC((byte)((addrLo >> 16) & 0xFF));
            Calculator.RecountCRC((byte)(addrLo >> 24));
            for (uint addr = addrLo; addr < addrHi; addr++)
            {
                Calculator.RecountCRC(this[addr]);
            }
            return Calculator.CrcResult;
        }

        /// <summary>
        /// Диапазон адресов содержимого карты памяти, а также заголовок.
        /// </summary>
        /// <returns>Строка</returns>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            if (Header != null && Header.Length > 0)
            {
                result.Append(Header);
                result.Append(',');
            }
            // Four hex digits are used when the end is below 0x10000, otherwise eight: a map from
            // 0x0000 up to 0x1000 prints as 0000-1000.
            if (addrHi < 0x10000)
            {
                result.Append(addrLo.ToString("X4"));
                result.Append('-');
                result.Append(addrHi.ToString("X4"));
            }
            else
            {
                result.Append(addrLo.ToString("X8"));
                result.Append('-');
                result.Append(addrHi.ToString("X8"));
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// Заголовок ЗБМ.
    /// </summary>
    public class HBFileHeader
    {
        /// <summary>
        /// Fixed header, 32 bytes when built here, all fields little-endian: 0–1 'H','B'; 2–3
        /// HdVersion; 4–7 SW_Version; 8–9 SW_Edition; 10–15 creation date and time; 16–17
        /// BodyFormat; 18–19 header size; 20–21 end of target list; 22–23 end of description; 24–27
        /// Signature1; 28–31 Signature2.
        /// </summary>
        private byte[] headerImage;

        private string description;
        /// <summary>
        /// Описание программного модуля
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        private List<uint> targetList;
        /// <summary>
        /// Список исполнителей программного модуля. Каждый задается 32-разрядным числом
        /// </summary>
        public List<uint> TargetList
        {
            get { return targetList; }
        }

        /// <summary>
        /// Конструктор для создания заголовка ЗПМ
        /// </summary>
        public HBFileHeader()
        {
            headerImage = new byte[32];
            headerImage[0] = (byte)'H';
            headerImage[1] = (byte)'B';
            targetList = new List<uint>();
            description = "";
            // Year takes two bytes. Minute is stored at 14 before hour at 15, so Time reads hour
            // as its high byte.
            DateTime currentTime = DateTime.Now;
            headerImage[10] = (byte)(currentTime.Year & 0xFF);
            headerImage[11] = (byte)((currentTime.Year >> 8) & 0xFF);
            headerImage[12] = (byte)currentTime.Month;
            headerImage[13] = (byte)currentTime.Day;
            headerImage[14] = (byte)currentTime.Minute;
            headerImage[15] = (byte)currentTime.Hour;
            // Fills the size and offset fields and signs bytes 0–23; with HdVersion 0 the
            // signature is a fixed constant.
            SetSignature1();
        }
        /// <summary>
        /// Конструктор для создания заголовка из заголовка, вычитанного из образа ЗПМ
        /// </summary>
        /// <param name="SrcData">Первые байты файла-образа.</param>
        public HBFileHeader(byte[] SrcData)
        {
            // Reads an image laid out as HeaderImage builds it. SrcData must reach the description
            // end given at bytes 22–23, otherwise an index exception is thrown.
            crc32 c = new crc32_V1();
            if (SrcData[0] != (byte)'H' || SrcData[1] != (byte)'B')
                throw new ZentalinException("Invalid ZENTALIN Header ID");
            uint sid = (uint)(SrcData[27] << 24) | (uint)((SrcData[26] << 16) & 0xFF0000) | (uint)((SrcData[25] << 8) & 0xFF00) | SrcData[24];
            // Accepts either a crc32_V1 CRC of bytes 0–23 or the fixed value that version 0
            // headers carry; the header version itself is not consulted here.
            if (sid != c.CalcCRC32(SrcData, 24) && sid != 0x13551719)
                throw new ZentalinException("Invalid ZENTALIN Header Signature");
            int headerFieldSize = (SrcData[19] << 8) + SrcData[18];
            int tgtListEnd = (SrcData[21] << 8) + SrcData[20];
            int descrEnd = (SrcData[23] << 8) + SrcData[22];
            int q = 0;
            // The fixed header length comes from bytes 18–19 of the input rather than a constant
            // 32.
            headerImage = new byte[headerFieldSize];
            Array.Copy(SrcData, headerImage, headerImage.Length);
            targetList = new List<uint>();
            // Targets are 4-byte little-endian values between the header end and the target-list
            // end.
            for (q = headerFieldSize; q < tgtListEnd; q += 4)
            {
                targetList.Add((uint)((SrcData[q + 3] << 24) | ((SrcData[q + 2] << 16) & 0xFF0000) | ((SrcData[q + 1] << 8) & 0xFF00) | SrcData[q]));
            }
            StringBuilder sb = new StringBuilder();
            for (q = tgtListEnd; q < descrEnd; q++)
            {
                // Zero bytes, such as the terminator and pad, are skipped; every other byte
                // becomes one char.
                if (SrcData[q] > 0) sb.Append((char)SrcData[q]);
            }
            description = sb.ToString();
        }

        public byte this[int index]
        {
            get { return headerImage[index]; }
        }

        /// <summary>
        /// Длина заголовка по полю hd_hdr_size.
        /// </summary>
        public int HeaderLength
        {
            get { return headerImage.Length; }
        }

        /// <summary>
        /// Длина образа файла.
        /// </summary>
        public int HeaderImageLength
        {
            get
            {
                int result = headerImage.Length;
                result += targetList.Count * 4;
                // The description takes its length plus a terminating zero, rounded up to an even
                // count: length 5 takes 6 bytes, and length 4 also takes 6 (terminator plus one
                // pad byte).
                result += (description.Length + 2) & ~1;
                return result;
            }
        }

        /// <summary>
        /// Редакция формата
        /// </summary>
        public ushort HdVersion
        {
            get { return (ushort)((headerImage[3] << 8) | headerImage[2]); }
            set
            {
                headerImage[2] = (byte)(value & 0xFF);
                headerImage[3] = (byte)((value >> 8) & 0xFF);
                // Each setter for a field within bytes 0–23 re-signs the header, so Signature1
                // stays valid for the new value; for HdVersion this also switches between the
                // constant and a CRC.
                SetSignature1();
            }

        }

        /// <summary>
        /// Версия программного модуля
        /// </summary>
        public uint SW_Version
        {
            get { return (uint)((headerImage[7] << 24) | (headerImage[6] << 16) | (headerImage[5] << 8) | headerImage[4]); }
            set
            {
                headerImage[4] = (byte)(value & 0xFF);
                headerImage[5] = (byte)((value >> 8) & 0xFF);
                headerImage[6] = (byte)((value >> 16) & 0xFF);
                headerImage[7] = (byte)((value >> 24) & 0xFF);
                SetSignature1();
            }

        }

        /// <summary>
        /// Редакция версии программного модуля
        /// </summary>
        public ushort SW_Edition
        {
            get { return (ushort)((headerImage[9] << 8) | headerImage[8]); }
            set
            {
                headerImage[8] = (byte)(value & 0xFF);
                headerImage[9] = (byte)((value >> 8) & 0xFF);
                SetSignature1();
            }

        }

        /// <summary>
        /// Год создания ПМ
        /// </summary>
        public ushort Year
        {
            get { return (ushort)((headerImage[11] << 8) | headerImage[10]); }
        }

        /// <summary>
        /// Месяц создания ПМ
        /// </summary>
        public byte Month
        {
            get { return headerImage[12]; }
        }

        /// <summary>
        /// День создания ПМ
        /// </summary>
        public byte Day
        {
            get { return headerImage[13]; }
        }

        /// <summary>
        /// Часы создания ПМ
        /// </summary>
        public byte Hours
        {
            get { return headerImage[15]; }
        }

        /// <summary>
        /// Минуты создания ПМ
        /// </summary>
        public byte Minutes
        {
            get { return headerImage[14]; }
        }

        /// <summary>
        /// Время создания ПМ
        /// </summary>
        public ushort Time
        {
            // Hour is the high byte and minute the low byte: 13:05 reads as 0x0D05.
            get { return (ushort)((headerImage[15] << 8) | headerImage[14]); }
        }

        /// <summary>
        /// ID формата тела ПМ
        /// </summary>
        public ushort BodyFormat
        {
            get { return (ushort)((headerImage[17] << 8) | headerImage[16]); }
            set
            {
                headerImage[16] = (byte)(value & 0xFF);
                headerImage[17] = (byte)((value >> 8) & 0xFF);
                SetSignature1();
            }

        }
        /// <summary>
        /// Поле заголовка со смещением 22 (конец описания)
        /// </summary>
        public ushort Prgrm
        {
            // Returns the stored description-end offset, which is the full image length as
            // HeaderImage builds it.
            get { return (ushort)((headerImage[23] << 8) | headerImage[22]); }
        }

        /// <summary>
        /// Сигнатура, покрывающая все области заголовка
        /// </summary>
        public uint Signature1
        {
            get { return (uint)((headerImage[27] << 24) | (headerImage[26] << 16) | (headerImage[25] << 8) | headerImage[24]); }
        }

        /// <summary>
        /// Сигнатура тела.
        /// </summary>
        public uint Signature2
        {
            get { return (uint)((headerImage[31] << 24) | (headerImage[30] << 16) | (headerImage[29] << 8) | headerImage[28]); }
            // No re-signing here, because Signature1 covers only bytes 0–23.
            set
            {
                headerImage[28] = (byte)(value & 0xFF);
                headerImage[29] = (byte)((value >> 8) & 0xFF);
                headerImage[30] = (byte)((value >> 16) & 0xFF);
                headerImage[31] = (byte)((value >> 24) & 0xFF);
            }
        }

        /// <summary>
        /// Order matters: the size and offset fields are written first because they lie inside
        /// bytes 0–23, which the CRC then covers. Changes to the target list or description alter
        /// bytes 20–23, so the signature is valid only after this runs again.
        /// </summary>
        private void SetSignature1()
        {
            uint csCRC;
            crc32 c;
            if (HdVersion == 0)
                c = new crc32_V0();
            else
                c = new crc32_V1();
            int dataSize = headerImage.Length;
            headerImage[18] = (byte)(dataSize & 0xFF);
            headerImage[19] = (byte)((dataSize >> 8) & 0xFF);
            // Example: a 32-byte header, two targets and the description "ABC" give a target-list
            // end of 40 and a description end of 40 + ((3 + 2) & ~1) = 44.
            int tgtListEnd = dataSize + targetList.Count * 4;
            headerImage[20] = (byte)(tgtListEnd & 0xFF);
            headerImage[21] = (byte)((tgtListEnd >> 8) & 0xFF);
            int descrEnd = tgtListEnd;
            if (description != null)
                descrEnd = tgtListEnd + ((description.Length + 2) & ~1);
            headerImage[22] = (byte)(descrEnd & 0xFF);
            headerImage[23] = (byte)((descrEnd >> 8) & 0xFF);
            // Version 0 headers carry a fixed constant instead of a CRC; the reading constructor
            // accepts that constant.
            if (HdVersion == 0)
                csCRC = 0x13551719;
            else
                csCRC = c.CalcCRC32(headerImage, 24);
            headerImage[24] = (byte)(csCRC & 0xFF);
            headerImage[25] = (byte)((csCRC >> 8) & 0xFF);
            headerImage[26] = (byte)((csCRC >> 16) & 0xFF);
            headerImage[27] = (byte)((csCRC >> 24) & 0xFF);
        }

        /// <summary>
        /// Устанавливает сигнатуру тела
        /// </summary>
        /// <param name="data"></param>
        public void SetSignature(ProgramData data)
        {
            // Signature2 is the memory-map CRC from ProgramData.CRC, using the V0 table for
            // version 0 and V1 otherwise. Bytes 28–31 lie outside the Signature1 range, so writing
            // them leaves Signature1 valid.
            SetSignature1();
            crc32 c;
            if (HdVersion == 0)
                c = new crc32_V0();
            else
                c = new crc32_V1();
            uint csCRC = data.CRC(c);
            headerImage[28] = (byte)(csCRC & 0xFF);
            headerImage[29] = (byte)((csCRC >> 8) & 0xFF);
            headerImage[30] = (byte)((csCRC >> 16) & 0xFF);
            headerImage[31] = (byte)((csCRC >> 24) & 0xFF);
        }

        /// <summary>
        /// Образ заголовка вместе со списком исполнителей и описанием
        /// </summary>
        public byte[] HeaderImage
        {
            get
            {
                int ptr = 0;
                // Keeps the stored offsets and signature in step with any target or description
                // changes made since the last setter call, before they are read.
                SetSignature1();
                // These offsets are the ones SetSignature1 has just written.
                int hrLen = (headerImage[19] << 8) | headerImage[18];
                int tgLen = (headerImage[21] << 8) | headerImage[20];
                int dscLen = (headerImage[23] << 8) | headerImage[22];
                // The result is exactly description-end bytes long, and a new array starts zeroed.
                byte[] result = new byte[dscLen];
                Array.Copy(headerImage, result, headerImage.Length);
                ptr = hrLen;
                foreach (uint u in targetList)
                {
                    result[ptr++] = (byte)(u & 0xFF);
                    result[ptr++] = (byte)((u >> 8) & 0xFF);
                    result[ptr++] = (byte)((u >> 16) & 0xFF);
                    result[ptr++] = (byte)((u >> 24) & 0xFF);
                }
                ptr = tgLen;
                // Each char is cast to a byte, keeping only its low 8 bits.
                foreach (char ch in description)
                {
                    result[ptr++] = (byte)ch;
                }
                // Terminating zero; when the description length is even, the pad byte after it,
                // counted in the offsets, is already zero.
                result[ptr++] = 0;
                if ((ptr % 1) > 0)
                    result[ptr++] = 0;
                return result;
            }
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append('[');
            if (targetList.Count > 0)
            {
                // Only the top 16 bits of the first target are shown; two known codes print fixed
                // names, and any other prints as four hex digits.
                uint s = targetList[0] >> 16;
                switch (s)
                {
                    case 0x1410:
                        result.Append("DAD141"); 
                        break;
                    case 0x8801:
                        result.Append("LDM88"); 
                        break;
                    default:
                        result.Append(s.ToString("X4")); 
                        break;
                }
            }
            if (description != null)
            {
                result.Append(',');
                result.Append(description);
            }
            result.Append(']');
            return result.ToString();
        }
    }

    /// <summary>
    /// Exception class
    /// </summary>
    public class ZentalinException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Message">Error description</param>
        public ZentalinException(string Message) : base(Message)
        {

        }
    }

    /// <summary>
    /// Вычислитель контрольных сумм
    /// </summary>
    public abstract class crc32
    {
        /// <summary>
        /// Полином контрольной суммы (обратный).
        /// </summary>
        protected const uint CrcPoly = 0xedb88320;

        /// <summary>
        /// Таблица значений контрольной суммы.
        /// </summary>
        protected uint[] CRCTable = new uint[256];

        /// <summary>
        /// Аккумулятор контрольной суммы.
        /// </summary>
        protected uint _acc;

        /// <summary>
        /// Результат вычисления контрольной суммы целиком
        /// </summary>
        /// <param name="src">Исходных данных</param>
        /// <param name="size">Размер в байтах</param>
        /// <returns>Значение КС</returns>
        public abstract uint CalcCRC32(byte[] src, int size);

        /// <summary>
        /// Конструктор
        /// </summary>
        public crc32()
        {
            // Builds the lookup table from the reflected polynomial CrcPoly. Each entry starts
            // from i shifted left one bit and goes through 8 shift/XOR rounds; the value after the
            // last round is kept.
            ushort i;
            for (i = 0; i < 0x100; i++)
            {
                CRCTable[i] = 0;
            }
            for (i = 0; i < 0x100; i++)
            {
                ushort j;
                uint crc = (uint)i << 1;
                for (j = 8; j > 0; j--)
                {
                    if ((crc & 1) == 0x01)
                    {
                        crc = (crc >> 1) ^ CrcPoly;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                    CRCTable[i] = crc;
                }
            }
        }

        /// <summary>
        /// Результат вычисления КС
        /// </summary>
        public uint CrcResult { get { return ~_acc; } }

        /// <summary>
        /// Сбросить КС
        /// </summary>
        public void Reset()
        {
            // Reset must run before a new run of RecountCRC calls; CalcCRC32 and ProgramData.CRC
            // call it themselves.
            _acc = 0xFFFFFFFF;
        }

        /// <summary>
        /// Вычислить КС с данным байтом
        /// </summary>
        /// <param name="b">Новый байт</param>
        public void RecountCRC(byte b)
        {
            // Table-driven step: the low byte of the accumulator XOR the new byte picks an entry,
            // which is XORed with the accumulator shifted right 8 bits.
            _acc = CRCTable[(byte)(_acc ^ b)] ^ ((_acc >> 8) & 0x00ffffff);
        }

        /// <summary>
        /// Compares the current result with obj; uint.Equals(object) needs a boxed uint, so an
        /// object of any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (~_acc).Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return CrcResult.ToString("X8");
        }
    }

    /// <summary>
    /// Вычислитель контрольных сумм - 8-битный
    /// </summary>
    public class crc32_V1 : crc32
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public crc32_V1()
        {

        }

        /// <summary>
        /// Результат вычисления контрольной суммы целиком
        /// </summary>
        /// <param name="src">Исходных данных</param>
        /// <param name="size">Размер в байтах</param>
        /// <returns>Значение КС</returns>
        public override uint CalcCRC32(byte[] src, int size)
        {
            int ptr = 0;
            Reset();
            // Processes the first min(size, src.Length) bytes, so a size beyond the array is
            // clipped.
            while (ptr < src.Length && ptr < size)
                RecountCRC(src[ptr++]);
            return CrcResult;
        }

    }

    /// <summary>
    /// Вычислитель контрольных сумм - 12-битный ("старый") 
    /// </summary>
    public class crc32_V0 : crc32
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public crc32_V0()
        {
            // The base constructor has already filled the table; this one rebuilds it with 9
            // rounds per entry instead of 8 (j runs from 8 down to 0). That table is the only
            // difference from crc32_V1.
            ushort i;
            for (i = 0; i < 0x100; i++)
            {
                CRCTable[i] = 0;
            }
            for (i = 0; i < 0x100; i++)
            {
                int j;
                uint crc = (uint)i << 1;
                for (j = 8; j >= 0; j--)
                {
                    if ((crc & 1) == 0x01)
                    {
                        crc = (crc >> 1) ^ CrcPoly;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                    CRCTable[i] = crc;
                }
            }
        }

        /// <summary>
        /// Результат вычисления контрольной суммы целиком
        /// </summary>
        /// <param name="src">Исходных данных</param>
        /// <param name="size">Размер в байтах</param>
        /// <returns>Значение КС</returns>
        public override uint CalcCRC32(byte[] src, int size)
        {
            int ptr = 0;
            Reset();
            for (; ptr < src.Length && ptr < size; ptr++)
                RecountCRC(src[ptr]);
            return CrcResult;
        }
    }
}
