//****************************************************************************
// TPDPACKET.cs

//****************************************************************************


namespace SELBELIO
{
  // class TPDPACKET

  public class TPDPACKET
  {
    /// <summary>
    /// The fields are public and writable, so any holder can change them. The MemberwiseClone below
    /// returns a new instance built from them, so editing the copy leaves the source packet alone.
    /// </summary>
    public byte STAT; public ushort X, Y;

    //-------------------------

    public TPDPACKET(byte stat, ushort x, ushort y){ this.STAT = stat; this.X = x; this.Y = y; }

    //-------------------------

    public TPDPACKET MemberwiseClone(){ return new TPDPACKET(STAT, X, Y); }
  }
};
