using System.IO;
using log4net;
using log4net.Config;

namespace NORLELIO.Application.Logging
{
  /// <summary>
  /// Central logging set-up: setting the path of a log4net configuration file configures log4net from it.
  /// </summary>
  public static class LogCentral
  {
    static string configPath;

    public static string ConfigPath
    {
      get
      {
        return configPath;
      }
      set
      {
        configPath = value;
        XmlConfigurator.Configure(LogManager.GetRepository(typeof(LogCentral).Assembly), new FileInfo(value));
      }
    }
  }
}
