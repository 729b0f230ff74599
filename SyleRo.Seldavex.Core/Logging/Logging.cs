/*
 * Wraps a log4net logger named "classname(id)", where the id is a time-of-day string shared by all
 * instances. The autoConfig constructor loads the XML configuration and resets the id first. Later
 * loggers get the new id, while earlier ones keep their old names.
 */
using System;
using log4net;
using log4net.Config;

namespace SyleRo.Seldavex.Core.Logging
{
	public class Logging
	{
        static string _id = DateTime.Now.TimeOfDay.ToString();
        private string _classname;
		
        public ILog Log { get; private set; }

        public Logging(string classname, bool autoConfig)
        {
            if (autoConfig)
                ConfigureLog();
            InitClass(classname);
        }
        public Logging(string classname)
        {
            InitClass(classname);
        }
        private void InitClass(string classname)
        {
            _classname = String.Format("{0}({1})", classname, _id);
            GetLogger();
        }
        static void ConfigureLog()
        {
            _id = DateTime.Now.TimeOfDay.ToString();
            XmlConfigurator.Configure();
        }
        private void GetLogger()
        {
            Log = LogManager.GetLogger(_classname);
        }
    }
}
