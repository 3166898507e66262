/*
 * Two view choices, with Limited as 0 and Unlimited as 1.
 */
namespace Zalnozo.Logging
{
    public enum LogViewMode
    {
        Limited,
        Unlimited
    }
}
