/*
 * Checks once, in the static constructor, whether Type.GetType resolves a type name taken from
 * Strings.dkd. Any failure is cached as false.
 */
using System;

internal static class TypeAvailability
{
    private static readonly bool isTypeAvailable;

    static TypeAvailability()
    {
        try
        {
            isTypeAvailable = Type.GetType(Strings.dkd(-281341905)) != null;
        }
        catch
        {
            isTypeAvailable = false;
        }
    }

    public static bool IsAvailable()
    {
        return isTypeAvailable;
    }
}
