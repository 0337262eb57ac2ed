/*
 * Abstract base for the event managers: it holds the running event, repository and client notifier
 * that subclasses share, and supplies do-nothing XML and dispose defaults for subclasses to
 * override.
 */
#region Using Directives

using CALLAREL.EventModel;
using CALLAREL.CFEModel.Interfaces;
using System;
using System.Xml.Linq;

using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using CALLAREL.EventLoggerRepositories;

#endregion

namespace CALLAREL.EventLogger.Managers
{
    public abstract class BaseManager : IXmlObject, IDisposable
    {
        protected Logger _logger = LogManager.GetCurrentClassLogger();

        protected RunningEvent _runningEvent;
        protected IEventLoggerRepository _eventRepository;
        protected IEventClientNotifier _eventClientComms;

        public BaseManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms)
        {
            _runningEvent = rEvt;
            _eventRepository = elRepo;
            _eventClientComms = eventClientComms;
        }

        #region IXMLObject
        public virtual XElement GetXml()
        {
            return null;
        }

        public virtual void LoadXml(XElement xml)
        {
        }

        /// <summary>
        /// Parses the text and passes it to the XElement overload, so a subclass only needs to
        /// override that overload. Malformed text makes XElement.Parse throw before that overload
        /// is reached.
        /// </summary>
        public virtual void LoadXml(string xml)
        {
            LoadXml(XElement.Parse(xml));
        }

        public virtual void Dispose()
        {

        }
        #endregion
    }
}
