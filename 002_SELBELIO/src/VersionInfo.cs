//****************************************************************************
// VersionInfo.cs

using System;
using System.Reflection;

//****************************************************************************

namespace SELBELIO
{
  // class VersionInfo

  public static class VersionInfo
  {
    public static string TPD_DRIVERVERSION
    {
      get
      {
        // The version is read from the assembly that holds this code, and it is read again on
        // every get.
        Version v = Assembly.GetExecutingAssembly().GetName().Version;
        return v.Major.ToString("D02") + v.Minor.ToString("D02") + v.Build.ToString("D04") + v.Revision.ToString("D04");
      }
    }
  }  
}
