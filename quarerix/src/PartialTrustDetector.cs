/*
 * Decides once, in the static constructor, whether the assembly containing HandlerTableBuilder
 * allows partially trusted callers, and IsPartialTrustAllowed returns that cached answer. The
 * result is true only on runtime version 4 or later, when that assembly carries
 * AllowPartiallyTrustedCallersAttribute and has no SecurityRulesAttribute with a rule set other
 * than 2, the Level2 value of SecurityRuleSet.
 */
using System;
using System.Reflection;
using System.Security;

/// <summary>
/// 判断当前代码访问安全策略(CAS)
/// 在 Net 层面：代码是部分可信还是完全可信
/// </summary>
internal static class PartialTrustDetector
{
    private static readonly bool partialTrustAllowed;

    static PartialTrustDetector()
    {
        partialTrustAllowed = DetectPartialTrust();
    }

    private static bool DetectPartialTrust()
    {
        try
        {
            if (Environment.Version.Major < 4)
            {
                return false;
            }

            var current = typeof(HandlerTableBuilder).Assembly;
            object[] attributes;
            var flag = false;
            var assembly2 = typeof(SecurityCriticalAttribute).Assembly;
            attributes = current.GetCustomAttributes(false);
            foreach (var attribute in attributes)
            {
                if (attribute is AllowPartiallyTrustedCallersAttribute)
                {
                    flag = true;
                    continue;
                }

                var type = attribute.GetType();
                // The attribute is recognised by its full name within the core library's assembly,
                // and its RuleSet is read through reflection.
                if (type.Assembly == assembly2 && "System.Security.SecurityRulesAttribute"
                    .Equals(type.FullName, StringComparison.Ordinal))
                {
                    var value = (byte)type.GetProperty("RuleSet").GetValue(attribute, null);
                    if (value != 2)
                    {
                        return false;
                    }
                }
            }

            return flag;
        }
        catch
        {
            // Any reflection failure yields false rather than escaping the static constructor,
            // where an exception would make every later use of this type throw
            // TypeInitializationException.
            return false;
        }
    }

    public static bool IsPartialTrustAllowed()
    {
        return partialTrustAllowed;
    }
}
