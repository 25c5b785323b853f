/*
 * Holds fixed context for one handler call: an InvokeOrigin value, a numeric source ID and an
 * untyped source object, all set once in the constructor.
 */
using System;

namespace PrinoVex.Web.Common
{
    public class HandlerContext
    {
        public InvokeOrigin InvokeOrigin { get; private set; }

        public long InvokeSourceID { get; private set; }

        public Object CurrentSourceInstance { get; private set; }

        public HandlerContext(InvokeOrigin InvokeOrigin, long InvokeSourceID, object CurrentSourceInstance)
        {
            this.InvokeOrigin = InvokeOrigin;
            this.InvokeSourceID = InvokeSourceID;
            this.CurrentSourceInstance = CurrentSourceInstance;
        }
    }
}
