/*
 * Carries the caller's list of prescanned devices, kept by reference rather than copied; it does
 * not derive from EventArgs.
 */
using System.Collections.Generic;

namespace GarneNor.Classes.EventHelpers
{
    public class clsPrescanEventArgs
    {
        public List<string> prescannedDevices = new List<string>();

        public clsPrescanEventArgs(List<string> _prescannedDevices)
        {
            this.prescannedDevices = _prescannedDevices;
        }
    }
}
