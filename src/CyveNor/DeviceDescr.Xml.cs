/*
 * Builds a device description from an XML mcu element. Its name attribute gives the target code.
 * Its Manufacturer child gives the manufacturer name, the address span covered by the segments
 * under it, and the programming algorithm with its chunk size.
 */
using System;
using System.Xml;

namespace CyveNor {
  /// <summary>
  /// Defines parameters and attributes of a single programmable device.
  /// </summary>
  public partial class DeviceDescr {
    private string _Manufacturer;

    /// <summary>
    /// Manufacturer of microcontroller
    /// </summary>
    public string Manufacturer { get { return _Manufacturer; } }

    /// <summary>
    /// Starts with an empty range, memLo above memHi, ready for minimum and maximum scanning.
    /// </summary>
    public DeviceDescr() {
      memHi = 0; memLo = 0xFFFFFFFF;
    }


    public DeviceDescr(XmlNode mcunode) {
      XmlNodeList stlist;
      XmlNode algnode, manuf;
      uint u;
      
      // These defaults stand when mcunode, or its Manufacturer or algorithm element, is absent.
      memHi = 0; memLo = 0xFFFFFFFF; targetcode = Code.C88614122; algr = Algorithm.STDPGM;
      u = memLo;
      if (mcunode != null) {
        targetcode = (Code)Enum.Parse(typeof(Code), mcunode.Attributes["name"].Value, true);
        manuf = mcunode.SelectSingleNode("Manufacturer");
        if (manuf != null) {
          _Manufacturer = manuf.Attributes["name"].Value;
          stlist = manuf.SelectNodes("segments/segment");
          foreach (XmlNode stnode in stlist) {
            // Addresses and sizes are hex; memLo takes the lowest start and memHi the highest end.
            // For example, segments 1000/800 and 0/400 give memLo 0 and memHi 0x1800.
            uint addr = uint.Parse(stnode.Attributes["addr"].Value, System.Globalization.NumberStyles.HexNumber);
            if (addr < u) u = addr;
            addr += uint.Parse(stnode.Attributes["size"].Value, System.Globalization.NumberStyles.HexNumber);
            if (addr > memHi) memHi = addr;
          }
          // With no segment elements u is still 0xFFFFFFFF, so memLo keeps its default.
          memLo = u;

          algnode = manuf.SelectSingleNode("algorithm");
          if (algnode != null) {
            algr = (Algorithm)Enum.Parse(typeof(Algorithm), algnode.Attributes["name"].Value, true);
            switch (algr) {
              // STDPGM takes its hex chunk size from the algorithm element; every other algorithm
              // takes it from the mcu element.
              case Algorithm.STDPGM: chunksize = int.Parse(algnode.Attributes["chunk"].Value, System.Globalization.NumberStyles.HexNumber); break;
              default: chunksize = int.Parse(mcunode.Attributes["chunk"].Value, System.Globalization.NumberStyles.HexNumber); break;
            }
          }
        }
      }
    }
  }
}
