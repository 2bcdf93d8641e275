using System;

namespace Mirotix.Platform
{
    /// <summary>
    /// Marks a type or member to be kept by a linker that trims unused code; AllMembers keeps
    /// every member of the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }
}
