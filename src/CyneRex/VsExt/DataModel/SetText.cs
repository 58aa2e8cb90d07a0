/*
 * Carries one string of text in the settable Text property.
 */
namespace CyneRex.VsExt.DataModel
{
    public class SetText
    {
        public string Text { get; set; }
    }
}
