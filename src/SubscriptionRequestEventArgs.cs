/*
 * Carries one subscription request as a list of per-process entries, filled through Add and read
 * back through RequestList.
 */
using System;
using System.Collections.Generic;

namespace Zalnozo.Logging
{
    public class SubscriptionRequestEventArgs : EventArgs
    {
        List<SubscriptionRequestData> requestList = new List<SubscriptionRequestData>();

        public void Add(SubscriptionRequestData data)
        {
            requestList.Add(data);
        }

        /// <summary>
        /// The entries in the order they were added.
        /// </summary>
        public List<SubscriptionRequestData> RequestList
        {
            // Returns the stored list itself rather than a copy, so callers' changes alter this
            // request.
            get { return requestList; }
        }
    }
}
