/*
 * Names the four modes in which an update may be applied.
 */
namespace JallaBex.Updater.Model
{
    public enum UpdateMode
    {
        Forced,

        Immediate,

        Deferred,

        Manual
    }
}
