using System;
using System.Text;
using System.Reflection;
using System.IO;
using log4net;
using log4net.Config;

namespace MelleVia
{
    public static class Log
    {
        private static object lockObject = new object();

        public static void Initialize()
        {
            string execPath = Assembly.GetExecutingAssembly().Location;
            string dirPath = Path.GetDirectoryName(execPath);
            FileInfo log4netConfig = new FileInfo(Path.Combine(dirPath, "log4net.xml"));
            XmlConfigurator.Configure(log4netConfig);
        }

        public static void WriteException(Exception ex)
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            StringBuilder strBuild = new StringBuilder();

            strBuild.AppendFormat("{0}\n", ex.GetType().FullName);
            strBuild.AppendFormat("{0}\n{1}\n{2}\n", ex.Message, ex.Source, ex.StackTrace);
            for (Exception subEx = ex.InnerException; subEx != null; subEx = subEx.InnerException)
            {
                strBuild.AppendFormat("InnerException:{0}\n", subEx.GetType().FullName);
                strBuild.AppendFormat("{0}\n{1}\n{2}\n", subEx.Message, subEx.Source, subEx.StackTrace);
            }

            log.Error(strBuild.ToString());
        }

        public static void Write(string text)
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            log.Info(text);
        }

        public static void WriteDebug(string text)
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            log.Debug(text);
        }
    }
}
