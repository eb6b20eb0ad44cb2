/*
 * Abstract base for queued work items: each subclass passes a fixed WorkItemType to this
 * constructor, and TypeCode returns it unchanged for callers to switch on.
 */
using System;

using Microsoft.VisualStudio.Debugger.Symbols;

namespace RennoLix.RtBaseDm
{
    public abstract class EventQueueWorkItem
    {
        #region Public APIs

        public EventQueueWorkItem(WorkItemType typeCode)
        {
            m_typeCode = typeCode;
        }

        public WorkItemType TypeCode
        {
            get { return m_typeCode; }
        }

        #endregion

        #region Private APIs

        private WorkItemType m_typeCode;

        #endregion
    }
}
