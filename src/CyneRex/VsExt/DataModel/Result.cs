/*
 * The success flag of a call; a bool converts to it only by an explicit cast.
 */
namespace CyneRex.VsExt.DataModel
{
    public class Result
    {
        public Result(bool success)
        {
            Success = success;
        }

        public bool Success { get; set; }

        public static explicit operator Result(bool success) => new Result(success);
    }
}
