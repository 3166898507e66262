/*
 * Three named file save choices, numbered 0 to 2 starting from None.
 */
namespace Zalnozo.Logging
{
    public enum FileSaveMode
    {
        None,
        Overwrite,
        Unlimited
    }
}
