namespace GalneTra.Annotations
{
  /// <summary>
  ///   Specifies the declaration that should be considered implicitly used.
  /// </summary>
  [System.Flags]
  public enum ImplicitUseTargetFlags
  {
    /// <summary>
    ///   Only entity marked with attribute considered used.
    /// </summary>
    Default = Itself,
    /// <summary>
    ///   Only entity marked with attribute considered used.
    /// </summary>
    Itself = 1,
    /// <summary>
    ///   Members of an entity marked with attribute are considered used.
    /// </summary>
    Members = 2,
    /// <summary>
    ///   Entity marked with attribute and all its members considered used.
    /// </summary>
    WithMembers = Itself | Members,
    /// <summary>
    ///   Inheritors of an entity marked with attribute are considered used.
    /// </summary>
    WithInheritors = 4
  }
}
