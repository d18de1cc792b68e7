using System;

namespace Com.HP.HPXML.DD.LEDMObjects
{
    public class DiscoveryTreeException : Exception
    {
        public DiscoveryTreeException(string message) : base(message)
        {
        }
    }
}
