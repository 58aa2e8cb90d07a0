namespace GalneTra.Annotations
{
  /// <summary>
  ///   Specifies which usage kinds should be reported as the implicit use.
  /// </summary>
  [System.Flags]
  public enum ImplicitUseKindFlags
  {
    /// <summary>
    ///   Implicit access, assignment and instantiation with fixed constructor signature.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    /// <summary>
    ///   Indicates implicit assignment to a member.
    /// </summary>
    Assign = 2,
    /// <summary>
    ///   Indicates implicit instantiation of a type with fixed constructor signature.
    ///   That means any unused constructor parameters won't be reported as such.
    /// </summary>
    InstantiatedWithFixedConstructorSignature = 4,
    /// <summary>
    ///   Indicates implicit instantiation of a type.
    /// </summary>
    InstantiatedNoFixedConstructorSignature = 8,
    /// <summary>
    ///   Indicates implicit access to a member.
    /// </summary>
    Access = 1
  }
}
