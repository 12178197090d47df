/*
 * Parses a monitor's EDID block, accepted only as a byte array of at least 128 bytes, into
 * manufacturer letters, a PnP ID, a serial string, a model description and the first detailed
 * timing. Text fields come from the four 18-byte descriptor slots starting at offset 54, chosen by
 * their tag byte. Manufacturer and serial are cached in fields once non-empty; PnP ID, description
 * and timing are recomputed per call. Parsing errors are logged and give defaults instead of
 * exceptions.
 */
using System;
using System.Text;
using DTuneInterface;

namespace telviVia
{
  public class EDID
  {
    // constants
    private const uint Details   = 54;

    // fields
    private byte[] m_edidBuff = null;
    private string _manufacturer = "";
    private string _serial = "";
    // constructor
    private EDID()
    {
      m_edidBuff = null;
    }

    /// <summary>
    /// Anything other than a byte array, or fewer than 128 bytes, leaves the buffer null, and every
    /// getter then returns its default.
    /// </summary>
    public EDID(object edidData)
    {
        m_edidBuff = edidData as byte[];
        if (m_edidBuff != null && m_edidBuff.Length < 128)
        {
            m_edidBuff = null;
        }

    }

    /// <summary>
    /// Compares buffers element by element, against another EDID's buffer (exact type only) or a
    /// raw value. A null argument, or an EDID whose buffer is null, throws inside the try and
    /// yields false.
    /// </summary>
    public bool IsSameEdid(object edid)
    {
      bool ret = false;

      try
      {
        if(typeof(EDID) == edid.GetType())
          ret = IsSameEdid(((EDID)edid).m_edidBuff);
        else
          ret = System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(m_edidBuff, edid);
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return ret;
    }

    // properties

    public string SerialNumber
    {
      get { return GetSerialNumber(m_edidBuff); }
    }

    public string Manufacturer
    {
      get { return GetManufacturer(m_edidBuff); }
    }

    public string PnpId
    {
        get { return GetPnpID(m_edidBuff); }
    }

    public string Description
    {
      get { return GetDescription(m_edidBuff); }
    }

    public bool GetPreferedResolution(ref uint Horz, ref uint Vert, ref uint Freq)
    {
      return GetPreferedResolution(m_edidBuff, ref Horz, ref Vert, ref Freq);
    }

    #region Private Methods

    private string GetManufacturer(object edid)
    {
        if (_manufacturer.Length > 0)
            return _manufacturer;

        try
      {
        byte[] edidBuff = edid as byte[];
        if (edidBuff != null && edidBuff.Length >= 128)
        {
          // Bytes 8 and 9 form a big-endian word of three 5-bit letters, each added to 0x40; bytes
          // 0x04, 0x43 give 0x0443 = 1091, split into 1, 2, 3, giving ABC.
          byte[] val = { edidBuff[9], edidBuff[8] };
          ushort V = BitConverter.ToUInt16(val, 0);
          StringBuilder builder = new StringBuilder();
          char c = (char)(((V >> 10) & 0x1F) + 0x40);
          builder.Append(c);
          c = (char)(((V >> 5) & 0x1F) + 0x40);
          builder.Append(c);
          c = (char)((V & 0x1F) + 0x40);
          builder.Append(c);

          _manufacturer = builder.ToString();
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return _manufacturer;
    }

    private string GetSerialNumber(object edid)
    {
        if (_serial.Length > 0)
            return _serial;

        try
      {
        byte[] edidBuff = edid as byte[];
        if (edidBuff != null && edidBuff.Length >= 128)
        {
          bool regNumFound = false;
          uint detail = Details;
          // Scans the slots at 54, 72, 90 and 108 for zero header bytes and tag byte 255; its text
          // is up to 13 bytes from offset +5, ending early at 0x0A.
          for (uint i=0; i<4; i++)
          {
            if (edidBuff[detail]==0 && edidBuff[detail+1]==0 &&
                edidBuff[detail+4]==0 && edidBuff[detail+3]==255)
            {
              // Found display registration number
              uint index = detail+5;
              StringBuilder builder = new StringBuilder();
              for(uint j=0; j<13; j++)
              {
                if(edidBuff[index+j]==0x0a)
                  break;

                char c = (char)edidBuff[index+j];
                builder.Append(c);
              }

              _serial = builder.ToString();
              // For manufacturer ACR the serial gets a prefix chosen by byte +4 of the slot.
              if (Manufacturer.Equals("ACR"))
              {
                  if (edidBuff[detail + 4] == 48)
                      _serial = "ET" + _serial;
                  else
                      _serial = "MM" + _serial;

              }

              regNumFound = true;
              break;
            }

            detail += 18;
          }

          // if registration number is not found in the EDID information then
          // use the manufacture-specified serial number instead         
          if(!regNumFound)
          {
            // Fallback: bytes 0x0C to 0x0F as hex in stored order, so 01 02 03 04 gives 01020304.
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("{0:X2}{1:X2}{2:X2}{3:X2}",
                edidBuff[0x0C], edidBuff[0x0D], edidBuff[0x0E], edidBuff[0x0F]);
            _serial = builder.ToString();
          }
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

        // An empty result is not cached, so a later call parses again before falling back to
        // 00000000.
        if (_serial.Length <= 0)
            return "00000000";

        return _serial;
    }

    private string GetPnpID(object edid)
    {
      string pnpId = "";

      try
      {
        byte[] edidBuff = edid as byte[];
        if (edidBuff != null && edidBuff.Length >= 128)
        {
          StringBuilder builder = new StringBuilder();
          builder.Append(GetManufacturer(edid));
          // Three letters plus bytes 11 then 10 as hex: ABC with byte 11 = 0x12 and byte 10 = 0x34
          // gives ABC1234.
          builder.AppendFormat("{0:X02}{1:X02}", edidBuff[11], edidBuff[10]);

          pnpId = builder.ToString();
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return pnpId;
    }

    private string GetDescription(object edid)
    {
      string Description = "Plug&Play Monitor";

      try
      {
        byte[] edidBuff = edid as byte[];
        if (edidBuff != null && edidBuff.Length >= 128)
        {
          uint detail = Details;
          for (uint i=0; i<4; i++)
          {
            // Same slot scan as the serial but for tag 252; with no such slot the description
            // stays Plug&Play Monitor.
            if (edidBuff[detail]==0 && edidBuff[detail+1]==0 && edidBuff[detail+1]==0 && edidBuff[detail+3]==252)
            {
              // Found display device ID
              uint index = detail+5;
              StringBuilder builder = new StringBuilder();
              for(uint j=0; j<13; j++)
              {
                if(edidBuff[index+j]==0x0a)
                  break;

                char c = (char)edidBuff[index+j];
                builder.Append(c);
              }

              Description = builder.ToString();
              break;
            }

            detail += 18;
          }
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return Description;
    }

    private bool GetPreferedResolution(object edid, ref uint Horz, ref uint Vert, ref uint Freq)
    {
      bool ret = false;

      try
      {
        byte[] edidBuff = edid as byte[];
        // Requires bit 0x2 of byte 24; otherwise the ref arguments keep the caller's values and
        // false is returned.
        if (edidBuff != null && edidBuff.Length >= 128 && (edidBuff[24] & 0x2) != 0)
        {
          uint d = Details;
          // Sizes are 12-bit: high nibble of byte +4 over byte +2, so nibble 7 and 0x80 give 1920.
          // Hblk and Vblk add the blanking, giving total line and frame lengths.
          Horz      = ((uint) (edidBuff[d+4] & 0xF0)<<4) + edidBuff[d+2];
          Vert      = ((uint) (edidBuff[d+7] & 0xF0)<<4) + edidBuff[d+5];
          uint Hblk = ((uint) (edidBuff[d+4] & 0x0F)<<8) + edidBuff[d+3] + Horz;
          uint Vblk = ((uint) (edidBuff[d+7] & 0x0F)<<8) + edidBuff[d+6] + Vert;
          // Bytes +0 and +1 are the pixel clock in 10 kHz units; refresh is clock*10000 over
          // Htotal*Vtotal, rounded, so 14850 with 2200 by 1125 gives 60. The product fits an int
          // for any 16-bit clock.
          ushort P  = System.BitConverter.ToUInt16(edidBuff, (int)d);
          if(P != 0)
          {
              Freq = (uint)( ((double)(P * 10000)) / ((double)Hblk * (double)Vblk) + 0.5);
              // Rounded rates of 59 or 61 are reported as 60.
              if (Freq == 59 || Freq == 61)
                  Freq = 60;
          }
          else
          {
            // A zero clock gives frequency 0, which SetResolution treats as keeping the current
            // rate.
            Freq = 0;
          }

          ret = true;
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return ret;
    }

    #endregion Private Methods
  }
}
