/*
 * Adds log4net layout support for writing properties of a logged message object. MyLayout
 * registers LogInfoPatternConverter under the pattern name property. When a pattern gives that
 * converter an option, it uses reflection to read the public property with that name from the
 * event's message object, such as a LogContent instance.
 */
using log4net;
using log4net.Layout;
using log4net.Layout.Pattern;
using log4net.Util;
using System;

namespace Log4NetApply
{
    public class LogContent
    {
        public LogContent(string macAddress, string computerName, string actionsclick, string description)
        {
            // The arguments map by position: macAddress fills UserIP and computerName fills
            // UserName.
            UserIP = macAddress;
            UserName = computerName;
            ActionsClick = actionsclick;
            Message = description;
        }
        public string UserIP { get; set; }
        public string UserName { get; set; }
        public string ActionsClick { get; set; }

        public string Message { get; set; }
    }


    /// <summary>
    /// log 输出格式化类
    /// </summary>
    public class MyLayout : PatternLayout
    {
        public MyLayout()
        {
            AddConverter("property", typeof(LogInfoPatternConverter));
        }
    }

    public class LogInfoPatternConverter : PatternLayoutConverter
    {
        protected override void Convert(System.IO.TextWriter writer, log4net.Core.LoggingEvent loggingEvent)
        {
            if (Option != null)
            {
                WriteObject(writer, loggingEvent.Repository, LookupProperty(Option, loggingEvent));
            }
            else
            {
                // Without an option, the converter writes all of the event's properties as a
                // dictionary.
                WriteDictionary(writer, loggingEvent.Repository, loggingEvent.GetProperties());
            }
        }
        private object LookupProperty(string property, log4net.Core.LoggingEvent loggingEvent)
        {
            // A missing property yields an empty string, so %property{Message} on a message object
            // without a Message property writes nothing.
            object propertyValue = string.Empty;
            var propertyInfo = loggingEvent.MessageObject.GetType().GetProperty(property);
            if (propertyInfo != null)
            {
                propertyValue = propertyInfo.GetValue(loggingEvent.MessageObject, null);
            }
            return propertyValue;
        }
    }
}
