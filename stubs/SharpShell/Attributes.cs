// Stand-in for SharpShell (not served here): the attributes the shell extensions carry.
using System;

namespace SharpShell.Attributes
{
    /// <summary>
    /// Which shell objects a context menu server is registered for.
    /// </summary>
    public enum AssociationType
    {
        Directory,
        AllFilesAndFolders
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType)
        {
            AssociationType = associationType;
        }

        public AssociationType AssociationType { get; }
    }

    /// <summary>
    /// The name a server is registered under (for icon overlays, the key Explorer sorts by).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegistrationNameAttribute : Attribute
    {
        public RegistrationNameAttribute(string registrationName)
        {
            RegistrationName = registrationName;
        }

        public string RegistrationName { get; }
    }
}
