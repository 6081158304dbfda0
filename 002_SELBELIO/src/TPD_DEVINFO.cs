//****************************************************************************
// TPD_DEVINFO.cs


//****************************************************************************

namespace SELBELIO
{
  // class TPD_DEVINFO

  public class TPD_DEVINFO
  {
    /// <summary>
    /// Each property has a private setter and is assigned only in the constructor, so the values
    /// cannot change from outside once the object exists.
    /// </summary>
    public string ID { get; private set; }
    public bool Available { get; private set; }
    public bool IsEEPROM { get; private set; }
    public bool IsFirmCalib { get; private set; }
    public bool IsDigitalMode { get; private set; }

    //-------------------------

    public TPD_DEVINFO(string id, bool available, bool isEEPROM, bool isFirmCalib, bool isDigitalMode)
    {
      // Arguments are stored exactly as passed, with no checks, so a null or empty id is kept as
      // given.
      ID = id;
      Available = available;
      IsEEPROM = isEEPROM;
      IsFirmCalib = isFirmCalib;
      IsDigitalMode = isDigitalMode;
    }
  }
}
