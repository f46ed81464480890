using System;
using System.Xml;

namespace CyveNor {
  /// <summary>
  /// Defines parameters and attributes of a single programmable device.
  /// </summary>
  public class DeviceDescr {
    /// <summary>
    /// Microcontroller
    /// </summary>
    public enum Code {
      C88614122, CGM85, PGM86, EGM87, EGM87_2, DMR121, WCN122, LDM84a,
      DAD141, LDM88, DAP191, C8051120A, DEM354, LDM36530, LDM42130, LDM64, H3664,
      H3687, STM32F3050, r9c51, at89c51, p89c51
    };

    private uint _memLo;
    private uint _memHi;
    private int _chunksz;
    private Algorithm _prgrm_algorithm;
    private Code _target;
    private string _Manufacturer;

    public enum Algorithm {
      STDPGM, //standard Dialog pager programming algorithm
      AT89C51, //Atmel flash - all programming in Application mode
      H83664, // H8 3664 Hitachi F-ZTAT 
      P89C51, //ISP-programming algorithm standard for Philips Co.
      STM32F, //STM32F3xx programming algorithm
    }

    /// <summary>
    /// Minimum valid address of program memory. 
    /// </summary>
    public uint MemLo { get { return _memLo; } }

    /// <summary>
    /// Maximum valid address of program memory
    /// </summary>
    public uint MemHi { get { return _memHi; } }

    /// <summary>
    /// Maximum length of a data chunk that may be programmed at once.
    /// </summary>
    public int ChunkSize { get { return _chunksz; } }

    /// <summary>
    /// Programming algorithm
    /// </summary>
    public Algorithm PrgrmAlgorithm { get { return _prgrm_algorithm; } }

    /// <summary>
    /// Microcontroller
    /// </summary>
    public Code Target { get { return _target; } }
    /// <summary>
    /// Manufacturer of microcontroller
    /// </summary>
    public string Manufacturer { get { return _Manufacturer; } }

    public DeviceDescr() {
      // MemLo starts at the highest uint and MemHi at zero so the first segment read replaces
      // both; with no segments MemLo stays above MemHi.
      _memHi = 0; _memLo = 0xFFFFFFFF;
    }


    public DeviceDescr(XmlNode mcunode) {
      XmlNodeList stlist;
      XmlNode algnode, manuf;
      uint u;
      
      _memHi = 0; _memLo = 0xFFFFFFFF; _target = Code.C88614122; _prgrm_algorithm = Algorithm.STDPGM;
      u = _memLo;
      if (mcunode != null) {
        // The "name" attribute must match a Code member, case ignored; an unknown name makes
        // Enum.Parse throw and the constructor fails.
        _target = (Code)Enum.Parse(typeof(Code), mcunode.Attributes["name"].Value, true);
        manuf = mcunode.SelectSingleNode("Manufacturer");
        if (manuf != null) {
          _Manufacturer = manuf.Attributes["name"].Value;
          stlist = manuf.SelectNodes("segments/segment");
          foreach (XmlNode stnode in stlist) {
            // Segment addr and size are hex strings. MemHi is one past the last byte: addr 1000,
            // size 800 gives MemHi 1800, not 17FF.
            uint addr = uint.Parse(stnode.Attributes["addr"].Value, System.Globalization.NumberStyles.HexNumber);
            if (addr < u) u = addr;
            // addr plus size can wrap past uint.MaxValue without an error, which would give a
            // small MemHi.
            addr += uint.Parse(stnode.Attributes["size"].Value, System.Globalization.NumberStyles.HexNumber);
            if (addr > _memHi) _memHi = addr;
          }
          _memLo = u;

          algnode = manuf.SelectSingleNode("algorithm");
          if (algnode != null) {
            _prgrm_algorithm = (Algorithm)Enum.Parse(typeof(Algorithm), algnode.Attributes["name"].Value, true);
            switch (_prgrm_algorithm) {
              // STDPGM reads the hex chunk size from the algorithm node, the other algorithms from
              // the device node; without an algorithm node ChunkSize stays 0.
              case Algorithm.STDPGM: _chunksz = int.Parse(algnode.Attributes["chunk"].Value, System.Globalization.NumberStyles.HexNumber); break;
              default: _chunksz = int.Parse(mcunode.Attributes["chunk"].Value, System.Globalization.NumberStyles.HexNumber); break;
            }
          }
        }
      }
    }
  }
}
