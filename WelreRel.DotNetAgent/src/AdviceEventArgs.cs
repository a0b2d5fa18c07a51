/*
 * Carries one payload object to event handlers, which read it through Data.
 */
using System;

namespace WelreRel.DotNetAgent
{
    public class AdviceEventArgs : EventArgs
    {
        public AdviceEventArgs(object data)
        {
            this.Data = data;
        }
        public object Data { get; private set; }
    }
}
