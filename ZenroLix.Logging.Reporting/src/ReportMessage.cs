/*
 * Abstract base for report messages, holding the source component, a message type with an optional
 * custom type name, and a local timestamp taken at construction. The first constructor picks a
 * standard type, while the second always marks the message Custom and records the caller's type
 * name. All four values stay settable afterwards, so a writer prints whatever GeneratedDate holds
 * when the line is written.
 */
using System;


namespace ZenroLix.Logging.Reporting
{
    public abstract class ReportMessage
    {
        /// <summary>
        /// Empty rather than null for messages built with a standard type.
        /// </summary>
        private string customMessageType = string.Empty;

        public ReportMessage(string component, ReportMessageType messageType)
        {
            this.component = component;
            this.messageType = messageType;
            this.generatedDate = DateTime.Now;
        }

        public ReportMessage(string component, string customMessageType)
        {
            this.component = component;
            this.customMessageType = customMessageType;
            this.messageType = ReportMessageType.Custom;
            this.generatedDate = DateTime.Now;
        }

        private string component;
        public string Component
        {
            get { return component; }
            set{ component = value;}
        }

        private ReportMessageType messageType;
        public ReportMessageType MessageType
        {
            get { return messageType; }
            set { messageType = value; }
        }
 
        public string CustomMessageType
        {
            get { return customMessageType; }
            set { customMessageType = value; }
        }
               
        private DateTime generatedDate;
        public DateTime GeneratedDate
        {
            get { return generatedDate; }
            set { generatedDate = value; }
        }
    }
}
