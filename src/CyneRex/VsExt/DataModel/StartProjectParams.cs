namespace CyneRex.VsExt.DataModel
{
    /// <summary>
    /// Starting a project takes no parameters yet; the hub method keeps this type for its callers.
    /// </summary>
    public class StartProjectParams
    {
    }
}
