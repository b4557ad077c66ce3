using System;

namespace Options
{
    /// <summary>
    /// None is zero, so it is the empty combination of flags.
    /// </summary>
    [Flags]
    public enum OptionFlags
    {
        None = 0,
    }
}
