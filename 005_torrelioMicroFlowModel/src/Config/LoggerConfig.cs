/*
 * Mirrors a log4net XML configuration so it can be built in code and serialized. The root log4net
 * element holds logger and appender entries, and each logger points at an appender by name through
 * appender-ref. Every nested setting is an element whose value sits in a value or type attribute.
 * The field initializers give a ready rolling-file setup, so only names and the file path need
 * filling in.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Config
{
    [XmlRoot("log4net")]
    public class LoggerConfig
    {
        [XmlElement("logger")]
        public List<Logger> Logger = new List<Logger>();

        [XmlElement("appender")]
        public List<Appender> Appender = new List<Appender>();
    }

    [XmlRoot("logger")]
    public class Logger
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlElement("level")]
        public Level Level = new Level();

        /// <summary>
        /// Ref must equal the name attribute of one of the Appender entries for log4net to connect
        /// this logger to that appender.
        /// </summary>
        [XmlElement("appender-ref")]
        public Appenderref Appenderref = new Appenderref();
    }

    [XmlRoot("level")]
    public class Level
    {
        /// <summary>
        /// Defaults to ALL, so a logger created without a level passes every event on to its
        /// appenders.
        /// </summary>
        [XmlAttribute("value")]
        public string Value = "ALL";
    }

    [XmlRoot("appender-ref")]
    public class Appenderref
    {
        [XmlAttribute("ref")]
        public string Ref;
    }

    [XmlRoot("appender")]
    public class Appender
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("type")]
        public string Type = "torrelio.custom.log4net.Appender.RollingFileAppender";

        /// <summary>
        /// Each appender creates its own LogFile, AppendToFile and other setting objects, so
        /// changing one appender's settings leaves the others alone.
        /// </summary>
        [XmlElement("file")]
        public LogFile File = new LogFile();

        [XmlElement("appendToFile")]
        public AppendToFile AppendToFile = new AppendToFile();

        [XmlElement("maximumFileSize")]
        public MaximumFileSize MaximumFileSize = new MaximumFileSize();

        [XmlElement("maxSizeRollBackups")]
        public MaxSizeRollBackups MaxSizeRollBackups = new MaxSizeRollBackups();

        [XmlElement("layout")]
        public LoggerLayout Layout = new LoggerLayout();

        [XmlElement("lockingModel")]
        public LockingModel LockingModel = new LockingModel();

        [XmlElement("filter")]
        public Filter Filter = new Filter();
    }

    [XmlRoot("filter")]
    public class Filter
    {
        [XmlAttribute("type")]
        public string Type = "torrelio.custom.log4net.Filter.LevelRangeFilter";

        /// <summary>
        /// With LevelMax, the default filter accepts events from DEBUG through FATAL and drops the
        /// rest.
        /// </summary>
        [XmlElement("levelMin")]
        public Level LevelMin = new Level { Value = "DEBUG"};

        [XmlElement("levelMax")]
        public Level LevelMax = new Level { Value = "FATAL"};
    }

    [XmlRoot("file")]
    public class LogFile
    {
        /// <summary>
        /// Unlike the other appender settings, this has no default, so it must be set for each
        /// appender.
        /// </summary>
        [XmlAttribute("value")]
        public string Value;        
    }

    [XmlRoot("appendToFile")]
    public class AppendToFile
    {
        [XmlAttribute("value")]
        public string Value = "true";
    }

    [XmlRoot("maximumFileSize")]
    public class MaximumFileSize
    {
        [XmlAttribute("value")]
        public string Value = "2048KB";
    }

    [XmlRoot("maxSizeRollBackups")]
    public class MaxSizeRollBackups
    {
        [XmlAttribute("value")]
        public string Value = "100";
    }

    [XmlRoot("layout")]
    public class LoggerLayout
    {
        [XmlAttribute("type")]
        public string Type = "torrelio.custom.log4net.Layout.PatternLayout";

        [XmlElement("conversionPattern")]
        public LoggerConversionPattern ConversionPattern = new LoggerConversionPattern();
    }

    [XmlRoot("conversionPattern")]
    public class LoggerConversionPattern
    {
        [XmlAttribute("value")]
        public string Value = "[%thread]; %-5level; %date; %message; %newline";
    }

    [XmlRoot("lockingModel")]
    public class LockingModel
    {
        [XmlAttribute("type")]
        public string Type = "torrelio.custom.log4net.Appender.FileAppender+MinimalLock";
    }
}
