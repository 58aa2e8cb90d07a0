namespace CyneRex.VsExt.DataModel
{
    /// <summary>
    /// The hub that clients call; its methods are found by the hub's own type.
    /// </summary>
    public interface IVsHub
    {
    }
}
