/*
 * Reads a public instance property, named by a looked-up string, from any object through
 * reflection, and requires its value converted to an int to equal 2; in every other case it throws
 * InvalidOperationException.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static class DynamicStateVerifier
{
    internal static void VerifyDynamicState(object target)
    {
        if (target == null)
        {
            throw new InvalidOperationException(Strings.dkd(-281331339));
        }
        int state;
        try
        {
            var value = target.GetType().InvokeMember(Strings.dkd(-281331362), BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, null);
            if (value == null)
            {
                throw new InvalidOperationException(Strings.dkd(-281331387));
            }
            state = Convert.ToInt32(value);
        }
        catch (Exception ex)
        {
            // The null-value exception thrown inside the try is caught here as well, so it also
            // reaches the caller wrapped, with the innermost message appended.
            throw new InvalidOperationException(Strings.dkd(-281331418) + ex.GetBaseException().Message, ex);
        }
        if (state != 2)
        {
            throw new InvalidOperationException(Strings.dkd(-281331447));
        }
    }
}
