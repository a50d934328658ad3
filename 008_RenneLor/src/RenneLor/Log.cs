/*
 * Writes to log4net through a logger named after the Log class, once Initialize has loaded
 * log4netUninst.xml from the folder of the executing assembly; messages go out at Info, Debug or,
 * for exceptions, Error.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;
using System.Reflection;
using System.Text;


namespace RenneLor
{
    public static class Log
    {
        private static object _lock = new object();

        public static void Initialize()
        {
            // Must run before the Write methods, or log4net is left unconfigured when they log.
            XmlConfigurator.Configure(new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "log4netUninst.xml")));
        }

        public static void WriteException(Exception ex)
        {
            ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

            StringBuilder sb = new StringBuilder();

            //Exception
            sb.AppendFormat("{0}\n", ex.GetType().FullName);
            sb.AppendFormat("{0}\n{1}\n{2}\n", ex.Message, ex.Source, ex.StackTrace);

            // Walks the whole InnerException chain, adding each type's full name followed by its
            // message, source and stack trace, so one Error entry holds every level.
            Exception ie = ex.InnerException;
            while (ie != null)
            {
                sb.AppendFormat("InnerException:{0}\n", ie.GetType().FullName);
                sb.AppendFormat("{0}\n{1}\n{2}\n", ie.Message, ie.Source, ie.StackTrace);
                ie = ie.InnerException;
            }

            log.Error(sb.ToString());
        }

        public static void Write(string text)
        {
            ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            log.Info(text);
        }

        public static void WriteDebug(string text)
        {
            ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            log.Debug(text);
        }
    }
}
