using System;

namespace SOLRIMEX.ServiceLayer.Annotations
{
    /// <summary>
    /// Specify what is considered to be used implicitly
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>Only entity marked with attribute considered used</summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>Indicates implicit access to a member (e.g. via reflection)</summary>
        Access = 1 << 0,

        /// <summary>Indicates implicit assignment (e.g. via reflection)</summary>
        Assign = 1 << 1,

        /// <summary>Indicates implicit instantiation of a type with fixed constructor signature (e.g. via reflection)</summary>
        InstantiatedWithFixedConstructorSignature = 1 << 2,

        /// <summary>Indicates implicit instantiation of a type</summary>
        InstantiatedNoFixedConstructorSignature = 1 << 3,
    }

    /// <summary>
    /// Specify what is considered to be used implicitly
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Itself is declared on the next line. Enum members may refer to one another regardless of
        /// order.
        /// </summary>
        Default = Itself,
        Itself = 1 << 0,

        /// <summary>Members of entity marked with attribute are considered used</summary>
        Members = 1 << 1,

        /// <summary> Entity marked with attribute and all its members considered used </summary>
        WithMembers = Itself | Members
    }
}
