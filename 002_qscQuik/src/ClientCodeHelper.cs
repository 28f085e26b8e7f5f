/*
 * Adds an application tag to a client code. It takes the first form that fits in 20 characters:
 * the full name with the version, then the short name with the version, then the short name alone,
 * and otherwise the raw code.
 */
using System;
using TaldaNix.Connector;

namespace qsc.Quik
{

  internal static class ClientCodeHelper
  {

    private const string shortAppName = "QS";
    private const int maxLength = 20;

    private const string delimiter = "//";

    public static string CreateFullCode(string rawCode, IConnectorContext cc)
    {
      string ver = cc.AppVersion.ToString(2);
      int count = rawCode.Length + delimiter.Length;
      // For example, raw "C123" (4+2) with AppName "App" and version "1.2" gives 6+3+1+3 = 13, so
      // the result is "C123//App 1.2". A raw code longer than 18 characters is returned unchanged.
      if (count + cc.AppName.Length + 1 + ver.Length <= maxLength)
        return String.Concat(
          rawCode, delimiter, cc.AppName, " ", ver);
      else if (count + shortAppName.Length + 1 + ver.Length <= maxLength)
        return rawCode + "//QS " + ver;
      else if (count + shortAppName.Length <= maxLength)
        return rawCode + "//QS";
      else
        return rawCode;
    }
  }

}
