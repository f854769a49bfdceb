/*
 * Completion event payload whose only state, DoOverride, starts false and a handler may set it.
 */
using System;

namespace GarneNor.Classes.EventHelpers
{
    public class clsCompleteEventArgs : EventArgs
    {

        public bool DoOverride { get; set; }

        public clsCompleteEventArgs()
        {
            this.DoOverride = false;
        }
    }
  
}
