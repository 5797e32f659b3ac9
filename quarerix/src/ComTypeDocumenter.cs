/*
 * Reads named properties from COM or .NET objects through reflection and writes their text as
 * attributes on an XElement, choosing which properties to read by a type key. ApplyDocumentation
 * is the main path: GetTypeKey takes the runtime type name, replaces it with the ITypeInfo
 * documentation name for two runtime names, and maps the result through TypeNameAliases. A key not
 * yet known is registered; then the base attributes, a per-key writer, any registered delegate and
 * finally the recording of written attribute names run in that order. Every property read goes
 * through GetMemberValue, which checks a per-type member-name cache built from the object's
 * TYPEATTR data before invoking the property. The name sets, alias maps, writer registry and
 * member cache are static and shared by all callers, and CacheLock is taken only around the member
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static class ComTypeDocumenter
{
    /// <summary>
    /// ExactSpelling stops the marshaller from probing for A or W suffixed entry points;
    /// GetSysColor takes no strings, so CharSet has no effect on how it is called.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
    private static extern int GetSysColor(int nIndex);

    // Known control type names.
    public static readonly HashSet<string> KnownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Strings.dkd(-281332652), Strings.dkd(-281332666), Strings.dkd(-281332662), Strings.dkd(-281332698), 
        Strings.dkd(-281332695), Strings.dkd(-281332709), Strings.dkd(-281332726), Strings.dkd(-281331719), 
        Strings.dkd(-281331756), Strings.dkd(-281331752), Strings.dkd(-281392602), Strings.dkd(-281331768), 
        Strings.dkd(-281331781), Strings.dkd(-281331797), Strings.dkd(-281331816), Strings.dkd(-281331828), 
        Strings.dkd(-281331841), Strings.dkd(-281331858)
    };

    // Hints for the known control type names.
    private static readonly Dictionary<string, string> KnownNameAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { Strings.dkd(-281332652), Strings.dkd(-281392595) },
        { Strings.dkd(-281332666), Strings.dkd(-281392633) },
        { Strings.dkd(-281332662), Strings.dkd(-281381389) },
        { Strings.dkd(-281332698), Strings.dkd(-281381417) },
        { Strings.dkd(-281332695), Strings.dkd(-281381426) },
        { Strings.dkd(-281332709), Strings.dkd(-281381448) },
        { Strings.dkd(-281332726), Strings.dkd(-281381485) },
        { Strings.dkd(-281331719), Strings.dkd(-281381514) },
        { Strings.dkd(-281331756), Strings.dkd(-281381523) },
        { Strings.dkd(-281331752), Strings.dkd(-281381543) },
        { Strings.dkd(-281331768), Strings.dkd(-281381583) },
        { Strings.dkd(-281331781), Strings.dkd(-281381592) },
        { Strings.dkd(-281331797), Strings.dkd(-281381632) },
        { Strings.dkd(-281331816), Strings.dkd(-281381639) },
        { Strings.dkd(-281331828), Strings.dkd(-281381675) },
        { Strings.dkd(-281331841), Strings.dkd(-281381706) },
        { Strings.dkd(-281331858), Strings.dkd(-281381737) },
    };

    // Track all encountered control types at runtime
    private static readonly HashSet<string> RegisteredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Track properties encountered per control type (for debugging/logging)
    private static readonly Dictionary<string, HashSet<string>> MemberNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    // Registered attribute writers - maps control type name -> writer delegate
    private static readonly Dictionary<string, Action<object, System.Xml.Linq.XElement>> AttributeWriters =
        new Dictionary<string, Action<object, System.Xml.Linq.XElement>>(StringComparer.OrdinalIgnoreCase);

    // Binding flags used for property reads
    private static readonly System.Reflection.BindingFlags PropertyBindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty;

    // Cache of member names per type name to avoid repeated type info lookups
    // on the same COM object type.
    private static readonly Dictionary<string, HashSet<string>> MemberCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards MemberCache only. CollectComMemberNames runs while the lock is held, so a slow
    /// type-info query delays every other HasMember call until it finishes.
    /// </summary>
    private static readonly object CacheLock = new object();

    // Maps alternate type names to their known control type names.
    private static readonly Dictionary<string, string> TypeNameAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { Strings.dkd(-281332652), Strings.dkd(-281332652) },
        { Strings.dkd(-281381758), Strings.dkd(-281332652) },
        { Strings.dkd(-281381776), Strings.dkd(-281332652) },
        { Strings.dkd(-281332666), Strings.dkd(-281332666) },
        { Strings.dkd(-281381789), Strings.dkd(-281332666) },
        { Strings.dkd(-281381805), Strings.dkd(-281332666) },
        { Strings.dkd(-281332662), Strings.dkd(-281332662) },
        { Strings.dkd(-281381809), Strings.dkd(-281332662) },
        { Strings.dkd(-281381849), Strings.dkd(-281332662) },
        { Strings.dkd(-281332698), Strings.dkd(-281332698) },
        { Strings.dkd(-281381872), Strings.dkd(-281332698) },
        { Strings.dkd(-281381873), Strings.dkd(-281332698) },
        { Strings.dkd(-281332695), Strings.dkd(-281332695) },
        { Strings.dkd(-281380865), Strings.dkd(-281332695) },
        { Strings.dkd(-281380883), Strings.dkd(-281332695) },
        { Strings.dkd(-281332709), Strings.dkd(-281332709) },
        { Strings.dkd(-281380900), Strings.dkd(-281332709) },

        { Strings.dkd(-281332726), Strings.dkd(-281332726) },
        { Strings.dkd(-281380917), Strings.dkd(-281332726) },
        { Strings.dkd(-281331719), Strings.dkd(-281331719) },
        { Strings.dkd(-281380958), Strings.dkd(-281331719) },
        { Strings.dkd(-281331756), Strings.dkd(-281331756) },
        { Strings.dkd(-281380963), Strings.dkd(-281331756) },
        { Strings.dkd(-281380979), Strings.dkd(-281331756) },
        { Strings.dkd(-281331752), Strings.dkd(-281331752) },
        { Strings.dkd(-281381000), Strings.dkd(-281331752) },
        { Strings.dkd(-281381036), Strings.dkd(-281331752) },
        { Strings.dkd(-281331768), Strings.dkd(-281331768) },
        { Strings.dkd(-281381051), Strings.dkd(-281331768) },
        { Strings.dkd(-281381072), Strings.dkd(-281331768) },
        { Strings.dkd(-281331781), Strings.dkd(-281331781) },
        { Strings.dkd(-281381088), Strings.dkd(-281331781) },
        { Strings.dkd(-281381092), Strings.dkd(-281331781) },
        { Strings.dkd(-281331797), Strings.dkd(-281331797) },
        { Strings.dkd(-281381107), Strings.dkd(-281331797) },
        { Strings.dkd(-281381146), Strings.dkd(-281331797) },
        { Strings.dkd(-281331816), Strings.dkd(-281331816) },
        { Strings.dkd(-281381164), Strings.dkd(-281331816) },
        { Strings.dkd(-281381180), Strings.dkd(-281331816) },
        { Strings.dkd(-281392602), Strings.dkd(-281392602) },
        { Strings.dkd(-281381175), Strings.dkd(-281392602) },
        { Strings.dkd(-281381192), Strings.dkd(-281392602) },
        { Strings.dkd(-281331828), Strings.dkd(-281331828) },
        { Strings.dkd(-281381204), Strings.dkd(-281331828) },
        { Strings.dkd(-281381220), Strings.dkd(-281331828) },
        { Strings.dkd(-281331841), Strings.dkd(-281331841) },
        { Strings.dkd(-281381235), Strings.dkd(-281331841) },
        { Strings.dkd(-281381251), Strings.dkd(-281331841) },
        { Strings.dkd(-281331858), Strings.dkd(-281331858) },
        { Strings.dkd(-281381270), Strings.dkd(-281331858) },
        { Strings.dkd(-281381288), Strings.dkd(-281331858) },
    };

    /// <summary>
    /// A null or empty name is rejected before the lookup, so the HashSet is never asked about
    /// null.
    /// </summary>
    public static bool IsKnownName(string name)
    {
        return !string.IsNullOrEmpty(name) && KnownNames.Contains(name);
    }

    /// <summary>
    /// Expects a non-null name, since Dictionary.TryGetValue throws on a null key. Unknown names,
    /// and the one seeded name that has no hint, return null.
    /// </summary>
    public static string GetAlias(string name)
    {
        if (!KnownNameAliases.TryGetValue(name, out string alias))
        {
            return null;
        }
        return alias;
    }

    /// <summary>
    /// Null or empty names are ignored. A name is added to RegisteredNames only when it was new to
    /// KnownNames, so registering a seeded name, or the same name twice, leaves RegisteredNames
    /// unchanged.
    /// </summary>
    public static void RegisterName(string name, string alias)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // HashSet.Add returns false for a name that is already present (ignoring case), which
        // keeps seeded names out of RegisteredNames.
        if (KnownNames.Add(name))
        {
            RegisteredNames.Add(name);
        }

        // The first non-empty hint for a name wins. A later call with a different hint leaves the
        // stored one in place, and a null hint, as ApplyDocumentation passes, adds nothing.
        if (!string.IsNullOrEmpty(alias) && !KnownNameAliases.ContainsKey(name))
        {
            KnownNameAliases[name] = alias;
        }
    }

    /// <summary>
    /// Returns the live set rather than a copy, so the collection grows as ApplyDocumentation
    /// registers more type keys.
    /// </summary>
    public static IReadOnlyCollection<string> GetRegisteredNames()
    {
        return RegisteredNames;
    }

    /// <summary>
    /// Builds a header line holding the count of KnownNames, then one line per name with its hint.
    /// HashSet enumeration order is not guaranteed, so the line order is not fixed.
    /// </summary>
    public static string BuildSummary()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // The count includes both the seeded names and any added at run time by RegisterName.
        builder.AppendLine(string.Format(Strings.dkd(-281381301), KnownNames.Count));

        foreach (string name in KnownNames)
        {
            // Names without a hint, such as run-time names registered with a null hint, get the
            // fallback text so the format call always receives a non-null argument.
            string alias = GetAlias(name) ?? Strings.dkd(-281303713);
            builder.AppendLine(string.Format(Strings.dkd(-281381360), name, alias));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Lists only the type keys first seen at run time, each with its hint and the attribute names
    /// recorded for it.
    /// </summary>
    public static string BuildDetailReport()
    {
        // Returns null instead of an empty report when no new type key has been registered, so
        // callers must check for null.
        if (RegisteredNames.Count == 0)
        {
            return null;
        }

        // The StringBuilder starts with the header text, and AppendLine adds the line break after
        // it.
        System.Text.StringBuilder builder = new System.Text.StringBuilder(Strings.dkd(-281382429));
        builder.AppendLine();
        foreach (string name in RegisteredNames)
        {
            string alias = GetAlias(name) ?? Strings.dkd(-281303713);
            builder.Append(Strings.dkd(-281382460) + name + Strings.dkd(-281382451) + alias);
            // A name registered whose element has not yet been recorded, or whose recorded set is
            // empty, gets no member list, only its name and hint.
            if (MemberNames.TryGetValue(name, out HashSet<string> members) && members.Count > 0)
            {
                builder.Append(Strings.dkd(-281382467) + string.Join(Strings.dkd(-281341371), members));
            }
            builder.AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Records the names of every attribute currently on the element, including any that were there
    /// before ApplyDocumentation ran, not only those just written.
    /// </summary>
    internal static void RecordMemberAttributes(string typeName, System.Xml.Linq.XElement element)
    {
        // Names not in RegisteredNames, including all seeded names and the fallback key, are not
        // recorded at all.
        if (!RegisteredNames.Contains(typeName))
        {
            return;
        }

        string attributeName;
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // First collects the element's attribute names into a set that ignores case, so repeated
        // attributes or names differing only in case count once.
        foreach (System.Xml.Linq.XAttribute attribute in element.Attributes())
        {
            attributeName = attribute.Name.LocalName;
            // Six fixed attribute names are left out of the recorded set; four of them are also
            // members that WriteAllAttributes copies.
            if (attributeName == Strings.dkd(-281345310) || attributeName == Strings.dkd(-281345224) || attributeName == Strings.dkd(-281382488) || attributeName == Strings.dkd(-281382497) || attributeName == Strings.dkd(-281382523) || attributeName == Strings.dkd(-281382519))
            {
                continue;
            }
            names.Add(attributeName);
        }

        // On the first call for a type key, the freshly built set is stored directly as that key's
        // entry.
        if (!MemberNames.ContainsKey(typeName))
        {
            MemberNames[typeName] = names;
            return;
        }

        // On later calls the new names are merged into the stored set, so the entry only grows
        // over time.
        foreach (string name in names)
        {
            MemberNames[typeName].Add(name);
        }
    }

    // ---- Attribute writer registry ----
    // The writer receives (controlObject, XElement).

    /// <summary>
    /// Register an attribute writer for a control type name.
    /// </summary>
    public static void RegisterWriter(string typeName, Action<object, System.Xml.Linq.XElement> writer)
    {
        // A null or empty type name, or a null delegate, is ignored without error.
        if (string.IsNullOrEmpty(typeName) || writer == null)
            return;
        // The indexer assignment replaces any writer already stored under this name, compared
        // without regard to case.
        AttributeWriters[typeName] = writer;
    }

    /// <summary>
    /// Unregister the attribute writer for a control type name.
    /// </summary>
    public static void UnregisterWriter(string typeName)
    {
        // Removing a name with no registered writer does nothing.
        if (!string.IsNullOrEmpty(typeName))
            AttributeWriters.Remove(typeName);
    }

    /// <summary>
    /// Writes the attributes of a control. Runs the base and type-specific writers,
    /// then any registered writer, and records the written attribute names.
    /// </summary>
    public static void ApplyDocumentation(object target, System.Xml.Linq.XElement element)
    {
        // Does nothing when either the object or the element is null, so nothing is registered or
        // recorded either.
        if (target == null || element == null)
            return;

        // Detect the control type name first for the dispatch decisions.
        string typeName = GetTypeKey(target);

        // The fallback key that GetTypeKey returns for a null object or a failure is never
        // registered, which keeps it out of RegisteredNames and the reports.
        if (!KnownNames.Contains(typeName) && typeName != Strings.dkd(-281387748))
        {
            RegisterName(typeName, null);
        }

        // Order matters: XElement.SetAttributeValue replaces an attribute that already exists, so
        // a member written by the base list and again by the type-specific list or the delegate
        // keeps the later value. The delegate therefore has the last word, and
        // RecordMemberAttributes sees the final set of attributes.
        WriteBaseAttributes(target, element);

        // Type-specific writer by exact type name
        WriteTypeSpecificAttributes(target, element, typeName);

        // Registered writer (delegate), if any.
        if (AttributeWriters.TryGetValue(typeName, out Action<object, System.Xml.Linq.XElement> writer))
        {
            // An exception from the registered writer is swallowed, so attributes it set before
            // throwing remain on the element and recording still runs.
            try { writer(target, element); } catch (System.Exception) { }
        }

        // Record the attribute names written for newly seen control types
        RecordMemberAttributes(typeName, element);
    }

    /// <summary>
    /// Writes the full common set of attributes of a control.
    /// </summary>
    public static void WriteAllAttributes(object target, System.Xml.Linq.XElement element)
    {
        // A null object or element returns at once. This path does not resolve a type key,
        // register names, run delegates or record attribute names.
        if (target == null || element == null)
            return;

        // Each CopyMemberAttribute call writes an attribute named after the member, and only when
        // the member is readable and its text is neither empty nor the skip value.
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382523));
        CopyMemberAttribute(element, target, Strings.dkd(-281382519));
        CopyMemberAttribute(element, target, Strings.dkd(-281382488));
        CopyMemberAttribute(element, target, Strings.dkd(-281382497));
        // These three members go through the colour formatter, so their attribute holds the
        // formatted red, green and blue text rather than the raw number.
        SetFormattedAttribute(element, Strings.dkd(-281382548), target, Strings.dkd(-281382548));
        SetFormattedAttribute(element, Strings.dkd(-281300277), target, Strings.dkd(-281300277));
        SetFormattedAttribute(element, Strings.dkd(-281382564), target, Strings.dkd(-281382564));
        CopyMemberAttribute(element, target, Strings.dkd(-281382582));
        CopyMemberAttribute(element, target, Strings.dkd(-281382600));
        CopyMemberAttribute(element, target, Strings.dkd(-281382636));
        // Writes the font description attribute in place of the font object's own ToString text.
        SetTypeAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281382650));
        CopyMemberAttribute(element, target, Strings.dkd(-281382672));
        CopyMemberAttribute(element, target, Strings.dkd(-281382688));
        CopyMemberAttribute(element, target, Strings.dkd(-281382703));
        CopyMemberAttribute(element, target, Strings.dkd(-281382708));
        CopyMemberAttribute(element, target, Strings.dkd(-281382726));
        CopyMemberAttribute(element, target, Strings.dkd(-281382742));
        CopyMemberAttribute(element, target, Strings.dkd(-281382757));
        CopyMemberAttribute(element, target, Strings.dkd(-281382785));
        CopyMemberAttribute(element, target, Strings.dkd(-281382813));
        // SetBoolAttribute always writes its attribute, choosing between two fixed values, whether
        // or not the member exists.
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281382826));
        CopyMemberAttribute(element, target, Strings.dkd(-281382848));
        CopyMemberAttribute(element, target, Strings.dkd(-281382853));
        CopyMemberAttribute(element, target, Strings.dkd(-281382889));
        CopyMemberAttribute(element, target, Strings.dkd(-281382908));
        CopyMemberAttribute(element, target, Strings.dkd(-281300248));
    }

    /// <summary>
    /// Writes the attributes read for every control.
    /// </summary>
    private static void WriteBaseAttributes(object target, System.Xml.Linq.XElement element)
    {
        // Runs for every type key before the type-specific writer, so any member also listed by
        // that writer ends up with the value the later write produces.
        SetFormattedAttribute(element, Strings.dkd(-281382548), target, Strings.dkd(-281382548));
        SetFormattedAttribute(element, Strings.dkd(-281300277), target, Strings.dkd(-281300277));
        SetFormattedAttribute(element, Strings.dkd(-281382564), target, Strings.dkd(-281382564));
        CopyMemberAttribute(element, target, Strings.dkd(-281382582));
        CopyMemberAttribute(element, target, Strings.dkd(-281382600));
        CopyMemberAttribute(element, target, Strings.dkd(-281381901));
        // The font description is built from the font object's sub-properties, each read through
        // GetMemberValue and therefore subject to the same member cache.
        SetTypeAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281381917));
        CopyMemberAttribute(element, target, Strings.dkd(-281381934));
        CopyMemberAttribute(element, target, Strings.dkd(-281382636));
        CopyMemberAttribute(element, target, Strings.dkd(-281300293));
        CopyMemberAttribute(element, target, Strings.dkd(-281381948));
        CopyMemberAttribute(element, target, Strings.dkd(-281300248));
        CopyMemberAttribute(element, target, Strings.dkd(-281381943));
        CopyMemberAttribute(element, target, Strings.dkd(-281381982));
        CopyMemberAttribute(element, target, Strings.dkd(-281382908));
        CopyMemberAttribute(element, target, Strings.dkd(-281382000));
    }

    /// <summary>
    /// Dispatch control to type-specific handler based on exact control type name.
    /// </summary>
    private static void WriteTypeSpecificAttributes(object target, System.Xml.Linq.XElement element, string typeName)
    {
        // The tests use ==, which is case-sensitive; keys reach this method already mapped by
        // ResolveTypeAlias, so a key in TypeNameAliases arrives in its stored spelling. A run-time
        // key that is not in the alias table falls through to the default writer.
        if (typeName == Strings.dkd(-281332652))
        {
            WriteFunctionAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281332666))
        {
            WriteDelegateAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281332662))
        {
            WriteStructAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281332698))
        {
            WritePropertyAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281332695))
        {
            WriteMethodAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281332709))
        {
            WriteInterfaceAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281332726))
        {
            WriteClassAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331719))
        {
            WriteEnumAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331756))
        {
            WriteModuleAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331752))
        {
            WriteParameterAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281392602))
        {
            WriteTypeInfoAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331768))
        {
            WriteFieldAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331781))
        {
            WriteNamespaceAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331797))
        {
            WriteArrayAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331816))
        {
            WriteUnionAttributes(target, element);
        }
        else if (typeName == Strings.dkd(-281331858) || typeName == Strings.dkd(-281331828) || typeName == Strings.dkd(-281331841))
        {
            // The three type keys tested just above share one fixed member list and are written
            // with plain text copies only, with no colour, font or flag handling.
            foreach (string memberName in new[]
            {
                Strings.dkd(-281300281), Strings.dkd(-281382004), Strings.dkd(-281382020), Strings.dkd(-281382038), 
                Strings.dkd(-281382074), Strings.dkd(-281382094), Strings.dkd(-281382110), Strings.dkd(-281382103), 
                Strings.dkd(-281382119), Strings.dkd(-281382135), Strings.dkd(-281382170), Strings.dkd(-281382165), 
                Strings.dkd(-281382181), Strings.dkd(-281382195), Strings.dkd(-281382213), Strings.dkd(-281382252), 
                Strings.dkd(-281382260), Strings.dkd(-281382582), Strings.dkd(-281382908)
            })
            {
                CopyMemberAttribute(element, target, memberName);
            }
        }
        else
        {
            // Every key not matched above, including keys registered at run time and the fallback
            // key, gets the long default list.
            WriteDefaultAttributes(target, element);
        }
    }

    /// <summary>
    /// Copies a fixed member list; the single member read directly below is handled separately
    /// because it uses its own filter.
    /// </summary>
    private static void WriteFunctionAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382275));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281382316));
        CopyMemberAttribute(element, target, Strings.dkd(-281382332));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        // This value is written unless its text equals one fixed string, so, unlike
        // CopyMemberAttribute, empty text and the usual skip value are not filtered out here.
        object value = GetMemberValue(target, Strings.dkd(-281382361));
        // The null check runs first, so ToString is never called on null; ToString is called
        // twice, once for the test and once for the write.
        if (value != null && value.ToString() != Strings.dkd(-281382382))
        {
            element.SetAttributeValue(Strings.dkd(-281382361), value.ToString());
        }
        CopyMemberAttribute(element, target, Strings.dkd(-281382688));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382387));
        CopyMemberAttribute(element, target, Strings.dkd(-281379329));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281379368));
        CopyMemberAttribute(element, target, Strings.dkd(-281379405));
        CopyMemberAttribute(element, target, Strings.dkd(-281382038));
        CopyMemberAttribute(element, target, Strings.dkd(-281379412));
        CopyMemberAttribute(element, target, Strings.dkd(-281379450));
        CopyMemberAttribute(element, target, Strings.dkd(-281379469));
        CopyMemberAttribute(element, target, Strings.dkd(-281379474));
        CopyMemberAttribute(element, target, Strings.dkd(-281379513));
        CopyMemberAttribute(element, target, Strings.dkd(-281379524));
        CopyMemberAttribute(element, target, Strings.dkd(-281379562));
        CopyMemberAttribute(element, target, Strings.dkd(-281379560));
    }

    /// <summary>
    /// Besides plain copies, writes the flag attribute through SetBoolAttribute, which always adds
    /// that attribute for this type key.
    /// </summary>
    private static void WriteDelegateAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281379596));
    }

    /// <summary>
    /// Same shape as the delegate writer plus four more member copies; the flag attribute is always
    /// written.
    /// </summary>
    private static void WriteStructAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        CopyMemberAttribute(element, target, Strings.dkd(-281379602));
        CopyMemberAttribute(element, target, Strings.dkd(-281379632));
        CopyMemberAttribute(element, target, Strings.dkd(-281379643));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281379596));
    }

    /// <summary>
    /// Copies members only, with no colour, font or flag handling, so every attribute it adds
    /// depends on the member being readable and having non-empty text.
    /// </summary>
    private static void WritePropertyAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382275));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281300281));
        CopyMemberAttribute(element, target, Strings.dkd(-281379652));
        CopyMemberAttribute(element, target, Strings.dkd(-281379668));
        CopyMemberAttribute(element, target, Strings.dkd(-281379681));
        CopyMemberAttribute(element, target, Strings.dkd(-281379699));
        CopyMemberAttribute(element, target, Strings.dkd(-281379720));
        CopyMemberAttribute(element, target, Strings.dkd(-281379754));
        CopyMemberAttribute(element, target, Strings.dkd(-281379772));
        CopyMemberAttribute(element, target, Strings.dkd(-281379787));
        CopyMemberAttribute(element, target, Strings.dkd(-281379560));
        CopyMemberAttribute(element, target, Strings.dkd(-281382316));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281379803));
        CopyMemberAttribute(element, target, Strings.dkd(-281379823));
        CopyMemberAttribute(element, target, Strings.dkd(-281379562));
    }

    /// <summary>
    /// Shares most of its member list with the property writer but adds a few members of its own
    /// and drops others.
    /// </summary>
    private static void WriteMethodAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281379652));
        CopyMemberAttribute(element, target, Strings.dkd(-281379826));
        CopyMemberAttribute(element, target, Strings.dkd(-281379681));
        CopyMemberAttribute(element, target, Strings.dkd(-281379699));
        CopyMemberAttribute(element, target, Strings.dkd(-281379720));
        CopyMemberAttribute(element, target, Strings.dkd(-281379754));
        CopyMemberAttribute(element, target, Strings.dkd(-281379772));
        CopyMemberAttribute(element, target, Strings.dkd(-281379787));
        CopyMemberAttribute(element, target, Strings.dkd(-281379560));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281379450));
        CopyMemberAttribute(element, target, Strings.dkd(-281379823));
        CopyMemberAttribute(element, target, Strings.dkd(-281378820));
        CopyMemberAttribute(element, target, Strings.dkd(-281379562));
    }

    /// <summary>
    /// Writes the same member list, in the same order, as WriteClassAttributes and
    /// WriteEnumAttributes.
    /// </summary>
    private static void WriteInterfaceAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281378836));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        CopyMemberAttribute(element, target, Strings.dkd(-281378852));
        CopyMemberAttribute(element, target, Strings.dkd(-281378870));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281379596));
    }

    /// <summary>
    /// Identical list to the interface and enum writers; a change to one does not carry over to the
    /// others.
    /// </summary>
    private static void WriteClassAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281378836));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        CopyMemberAttribute(element, target, Strings.dkd(-281378852));
        CopyMemberAttribute(element, target, Strings.dkd(-281378870));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281379596));
    }

    /// <summary>
    /// Same list as the interface and class writers, ending with the flag attribute and one more
    /// copied member.
    /// </summary>
    private static void WriteEnumAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281378836));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        CopyMemberAttribute(element, target, Strings.dkd(-281378852));
        CopyMemberAttribute(element, target, Strings.dkd(-281378870));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281379596));
    }

    /// <summary>
    /// Shares its member list with WriteTypeInfoAttributes apart from three extra members at the
    /// start of that writer.
    /// </summary>
    private static void WriteModuleAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382688));
        CopyMemberAttribute(element, target, Strings.dkd(-281382703));
        CopyMemberAttribute(element, target, Strings.dkd(-281382708));
        CopyMemberAttribute(element, target, Strings.dkd(-281382726));
        CopyMemberAttribute(element, target, Strings.dkd(-281382742));
        CopyMemberAttribute(element, target, Strings.dkd(-281382757));
        CopyMemberAttribute(element, target, Strings.dkd(-281382785));
        CopyMemberAttribute(element, target, Strings.dkd(-281382813));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281382826));
        CopyMemberAttribute(element, target, Strings.dkd(-281382848));
        CopyMemberAttribute(element, target, Strings.dkd(-281382853));
    }

    /// <summary>
    /// Writes the same six members as WriteFieldAttributes.
    /// </summary>
    private static void WriteParameterAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281300281));
        CopyMemberAttribute(element, target, Strings.dkd(-281378886));
        CopyMemberAttribute(element, target, Strings.dkd(-281378921));
        CopyMemberAttribute(element, target, Strings.dkd(-281378941));
        CopyMemberAttribute(element, target, Strings.dkd(-281378948));
    }

    /// <summary>
    /// Adds three members at the start, then follows the module writer's list exactly.
    /// </summary>
    private static void WriteTypeInfoAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281378961));
        CopyMemberAttribute(element, target, Strings.dkd(-281378989));
        CopyMemberAttribute(element, target, Strings.dkd(-281378998));
        CopyMemberAttribute(element, target, Strings.dkd(-281382688));
        CopyMemberAttribute(element, target, Strings.dkd(-281382703));
        CopyMemberAttribute(element, target, Strings.dkd(-281382708));
        CopyMemberAttribute(element, target, Strings.dkd(-281382726));
        CopyMemberAttribute(element, target, Strings.dkd(-281382742));
        CopyMemberAttribute(element, target, Strings.dkd(-281382757));
        CopyMemberAttribute(element, target, Strings.dkd(-281382785));
        CopyMemberAttribute(element, target, Strings.dkd(-281382813));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281382826));
        CopyMemberAttribute(element, target, Strings.dkd(-281382848));
        CopyMemberAttribute(element, target, Strings.dkd(-281382853));
    }

    /// <summary>
    /// Same six members as WriteParameterAttributes.
    /// </summary>
    private static void WriteFieldAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281300281));
        CopyMemberAttribute(element, target, Strings.dkd(-281378886));
        CopyMemberAttribute(element, target, Strings.dkd(-281378921));
        CopyMemberAttribute(element, target, Strings.dkd(-281378941));
        CopyMemberAttribute(element, target, Strings.dkd(-281378948));
    }

    /// <summary>
    /// Its member list is the array writer's list plus two more members.
    /// </summary>
    private static void WriteNamespaceAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281296591));
        CopyMemberAttribute(element, target, Strings.dkd(-281379035));
        CopyMemberAttribute(element, target, Strings.dkd(-281379029));
        CopyMemberAttribute(element, target, Strings.dkd(-281379047));
        CopyMemberAttribute(element, target, Strings.dkd(-281379081));
        CopyMemberAttribute(element, target, Strings.dkd(-281379099));
        CopyMemberAttribute(element, target, Strings.dkd(-281379095));
    }

    /// <summary>
    /// A subset of the namespace writer's members.
    /// </summary>
    private static void WriteArrayAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281296591));
        CopyMemberAttribute(element, target, Strings.dkd(-281379035));
        CopyMemberAttribute(element, target, Strings.dkd(-281379029));
        CopyMemberAttribute(element, target, Strings.dkd(-281379081));
        CopyMemberAttribute(element, target, Strings.dkd(-281379099));
    }

    /// <summary>
    /// The shortest type writer: one copy, the always-written flag attribute and three copies.
    /// </summary>
    private static void WriteUnionAttributes(object target, System.Xml.Linq.XElement element)
    {
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281382826));
        CopyMemberAttribute(element, target, Strings.dkd(-281382848));
        CopyMemberAttribute(element, target, Strings.dkd(-281382853));
    }

    /// <summary>
    /// Generic fallback handler for control types without a specific writer.
    /// Writes the expanded property list.
    /// </summary>
    private static void WriteDefaultAttributes(object target, System.Xml.Linq.XElement element)
    {
        // Covers most members named by the type-specific writers in one pass; since each
        // CopyMemberAttribute call skips members the type does not expose, missing members simply
        // add nothing.
        CopyMemberAttribute(element, target, Strings.dkd(-281382534));
        CopyMemberAttribute(element, target, Strings.dkd(-281382275));
        CopyMemberAttribute(element, target, Strings.dkd(-281382304));
        CopyMemberAttribute(element, target, Strings.dkd(-281379560));
        CopyMemberAttribute(element, target, Strings.dkd(-281382374));
        CopyMemberAttribute(element, target, Strings.dkd(-281382348));
        CopyMemberAttribute(element, target, Strings.dkd(-281382332));
        CopyMemberAttribute(element, target, Strings.dkd(-281379352));
        CopyMemberAttribute(element, target, Strings.dkd(-281378836));
        CopyMemberAttribute(element, target, Strings.dkd(-281382316));

        // Same special case as in WriteFunctionAttributes: written unless its text equals one
        // fixed string.
        object value = GetMemberValue(target, Strings.dkd(-281382361));
        if (value != null && value.ToString() != Strings.dkd(-281382382))
        {
            element.SetAttributeValue(Strings.dkd(-281382361), value.ToString());
        }

        CopyMemberAttribute(element, target, Strings.dkd(-281379368));
        CopyMemberAttribute(element, target, Strings.dkd(-281379405));
        CopyMemberAttribute(element, target, Strings.dkd(-281382387));
        CopyMemberAttribute(element, target, Strings.dkd(-281379329));
        CopyMemberAttribute(element, target, Strings.dkd(-281382038));
        CopyMemberAttribute(element, target, Strings.dkd(-281379412));
        CopyMemberAttribute(element, target, Strings.dkd(-281379450));
        CopyMemberAttribute(element, target, Strings.dkd(-281379469));
        CopyMemberAttribute(element, target, Strings.dkd(-281379474));
        CopyMemberAttribute(element, target, Strings.dkd(-281379562));
        CopyMemberAttribute(element, target, Strings.dkd(-281300281));
        CopyMemberAttribute(element, target, Strings.dkd(-281379652));
        CopyMemberAttribute(element, target, Strings.dkd(-281379668));
        CopyMemberAttribute(element, target, Strings.dkd(-281379681));
        CopyMemberAttribute(element, target, Strings.dkd(-281379699));
        CopyMemberAttribute(element, target, Strings.dkd(-281379720));
        CopyMemberAttribute(element, target, Strings.dkd(-281379754));
        CopyMemberAttribute(element, target, Strings.dkd(-281379772));
        CopyMemberAttribute(element, target, Strings.dkd(-281379787));
        CopyMemberAttribute(element, target, Strings.dkd(-281379803));
        CopyMemberAttribute(element, target, Strings.dkd(-281379823));
        CopyMemberAttribute(element, target, Strings.dkd(-281379826));
        CopyMemberAttribute(element, target, Strings.dkd(-281378820));
        CopyMemberAttribute(element, target, Strings.dkd(-281379513));
        CopyMemberAttribute(element, target, Strings.dkd(-281379524));
        CopyMemberAttribute(element, target, Strings.dkd(-281379602));
        CopyMemberAttribute(element, target, Strings.dkd(-281379632));
        CopyMemberAttribute(element, target, Strings.dkd(-281379643));
        CopyMemberAttribute(element, target, Strings.dkd(-281378852));
        CopyMemberAttribute(element, target, Strings.dkd(-281378870));
        CopyMemberAttribute(element, target, Strings.dkd(-281382688));
        CopyMemberAttribute(element, target, Strings.dkd(-281382703));
        CopyMemberAttribute(element, target, Strings.dkd(-281382708));
        CopyMemberAttribute(element, target, Strings.dkd(-281382726));
        CopyMemberAttribute(element, target, Strings.dkd(-281382742));
        CopyMemberAttribute(element, target, Strings.dkd(-281382757));
        CopyMemberAttribute(element, target, Strings.dkd(-281296591));
        CopyMemberAttribute(element, target, Strings.dkd(-281379035));
        CopyMemberAttribute(element, target, Strings.dkd(-281379029));
        CopyMemberAttribute(element, target, Strings.dkd(-281379047));
        CopyMemberAttribute(element, target, Strings.dkd(-281379081));
        CopyMemberAttribute(element, target, Strings.dkd(-281379099));
        CopyMemberAttribute(element, target, Strings.dkd(-281379095));
        CopyMemberAttribute(element, target, Strings.dkd(-281382785));
        CopyMemberAttribute(element, target, Strings.dkd(-281382813));
        CopyMemberAttribute(element, target, Strings.dkd(-281378961));
        CopyMemberAttribute(element, target, Strings.dkd(-281378989));
        CopyMemberAttribute(element, target, Strings.dkd(-281378998));
        CopyMemberAttribute(element, target, Strings.dkd(-281378886));
        CopyMemberAttribute(element, target, Strings.dkd(-281378921));
        CopyMemberAttribute(element, target, Strings.dkd(-281378941));
        CopyMemberAttribute(element, target, Strings.dkd(-281378948));
        // Because the flag attribute is always written, every object reaching the default writer
        // gets it, even when the member is absent.
        SetBoolAttribute(element, target);
        CopyMemberAttribute(element, target, Strings.dkd(-281382826));
        CopyMemberAttribute(element, target, Strings.dkd(-281382848));
        CopyMemberAttribute(element, target, Strings.dkd(-281382853));
        CopyMemberAttribute(element, target, Strings.dkd(-281379596));
    }

    // ---- Type info helpers ----
    // Gets the type name from a COM object's type info, falling back to the runtime type name.
    private static string GetTypeDocumentationName(object target)
    {
        // Returns a fixed name for null so the result can always serve as a dictionary key.
        if (target == null)
        {
            return Strings.dkd(-281379135);
        }

        try
        {
            // Objects that do not implement ITypeInfoSource use the runtime type's full name;
            // FullName can be null, so a fixed fallback name is used in that case.
            ITypeInfoSource source = target as ITypeInfoSource;
            if (source == null)
            {
                return target.GetType().FullName ?? Strings.dkd(-281379148);
            }

            System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo;
            string typeName;
            // A non-zero HRESULT or a count of zero means no type info is available, so the
            // runtime full name is used.
            if (source.GetTypeInfoCount(out uint count) != 0 || count == 0)
            {
                return target.GetType().FullName ?? Strings.dkd(-281379148);
            }

            // Index 0 is the only type info requested; a failed HRESULT or a null result falls
            // back to the runtime name.
            if (source.GetTypeInfo(0, 0, out typeInfo) != 0 || typeInfo == null)
            {
                return target.GetType().FullName ?? Strings.dkd(-281379148);
            }

            // Member ID -1 asks ITypeInfo.GetDocumentation for the type's own name rather than a
            // member's.
            typeInfo.GetDocumentation(-1, out typeName, out _, out _, out _);
            if (!string.IsNullOrEmpty(typeName))
            {
                return typeName;
            }
        }
        catch
        {
        }
        // Reached when an exception was swallowed or the documentation name was empty, so every
        // path yields a non-null key.
        return target.GetType().FullName ?? Strings.dkd(-281379148);
    }

    // Reads property and variable names via TYPEATTR from a COM object's ITypeInfo.
    private static HashSet<string> CollectComMemberNames(object target)
    {
        // An empty set is returned on every failure path, and HasMember treats an empty set as
        // knowing nothing, not as having no members.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        try
        {
            // Objects without ITypeInfoSource give no member information.
            ITypeInfoSource source = target as ITypeInfoSource;
            if (source == null)
            {
                return names;
            }

            // Same checks as in GetTypeDocumentationName: a failing call or a zero count ends the
            // collection early.
            if (source.GetTypeInfoCount(out uint count) != 0 || count == 0)
            {
                return names;
            }

            System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo;
            if (source.GetTypeInfo(0, 0, out typeInfo) != 0 || typeInfo == null)
            {
                return names;
            }

            // The TYPEATTR pointer is owned by the type info and must go back through
            // ReleaseTypeAttr; the outer finally does that only if it was obtained.
            IntPtr typeAttrPtr = IntPtr.Zero;
            try
            {
                // The HRESULT is not checked here; a zero pointer afterwards is the only failure
                // signal used.
                typeInfo.GetTypeAttr(out typeAttrPtr);
                if (typeAttrPtr == IntPtr.Zero)
                {
                    return names;
                }

                // cFuncs and cVars from this copied structure bound the two loops that follow.
                System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(typeAttrPtr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
                // Only functions with a property invoke kind are kept; plain methods are not added
                // to the set.
                for (int n = 0; n < typeAttr.cFuncs; n++)
                {
                    IntPtr funcDescPtr = IntPtr.Zero;
                    try
                    {
                        // Each FUNCDESC is released in the finally, even when reading it throws or
                        // the loop continues early.
                        typeInfo.GetFuncDesc(n, out funcDescPtr);
                        if (funcDescPtr == IntPtr.Zero)
                        {
                            continue;
                        }

                        System.Runtime.InteropServices.ComTypes.FUNCDESC funcDesc = (System.Runtime.InteropServices.ComTypes.FUNCDESC)Marshal.PtrToStructure(funcDescPtr, typeof(System.Runtime.InteropServices.ComTypes.FUNCDESC));
                        // Property get, put and put-by-reference functions all add the same name,
                        // and the set ignores duplicates, so a read-write property counts once.
                        if (funcDesc.invkind == System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYGET ||
                            funcDesc.invkind == System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYPUT ||
                            funcDesc.invkind == System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYPUTREF)
                        {
                            // Looks up the name by the function's member ID, so the name comes
                            // from the type info rather than the function index.
                            typeInfo.GetDocumentation(funcDesc.memid, out string funcName, out _, out _, out _);
                            if (!string.IsNullOrEmpty(funcName))
                            {
                                names.Add(funcName);
                                // When the name starts with the prefix from
                                // Strings.dkd(-281379162) and is longer than four characters, the
                                // name minus its first four characters is added as well; for
                                // example a nine-character name adds itself and its last five
                                // characters.
                                if (funcName.StartsWith(Strings.dkd(-281379162), StringComparison.OrdinalIgnoreCase) && funcName.Length > 4)
                                {
                                    names.Add(funcName.Substring(4));
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // ReleaseFuncDesc is wrapped so that a failing release cannot stop the
                        // loop from moving on to the next index.
                        if (funcDescPtr != IntPtr.Zero)
                        {
                            try { typeInfo.ReleaseFuncDesc(funcDescPtr); } catch { }
                        }
                    }
                }

                // Every variable is added by name, whatever its kind; unlike functions there is no
                // invoke-kind filter.
                for (int n = 0; n < typeAttr.cVars; n++)
                {
                    IntPtr varDescPtr = IntPtr.Zero;
                    try
                    {
                        // As with functions, a zero pointer skips the entry and the finally still
                        // runs.
                        typeInfo.GetVarDesc(n, out varDescPtr);
                        if (varDescPtr == IntPtr.Zero)
                        {
                            continue;
                        }

                        System.Runtime.InteropServices.ComTypes.VARDESC varDesc = (System.Runtime.InteropServices.ComTypes.VARDESC)Marshal.PtrToStructure(varDescPtr, typeof(System.Runtime.InteropServices.ComTypes.VARDESC));
                        // The name is looked up by the variable's member ID.
                        typeInfo.GetDocumentation(varDesc.memid, out string varName, out _, out _, out _);
                        if (!string.IsNullOrEmpty(varName))
                        {
                            names.Add(varName);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Each VARDESC is released individually, with errors swallowed.
                        if (varDescPtr != IntPtr.Zero)
                        {
                            try { typeInfo.ReleaseVarDesc(varDescPtr); } catch { }
                        }
                    }
                }
            }
            finally
            {
                // ReleaseTypeAttr runs last, after both loops, since the FUNCDESC and VARDESC
                // lookups come from the same type info.
                if (typeAttrPtr != IntPtr.Zero)
                {
                    try { typeInfo.ReleaseTypeAttr(typeAttrPtr); } catch { }
                }
            }
        }
        catch
        {
        }
        // Any exception leaves whatever names were gathered up to that point.
        return names;
    }

    // Returns whether the object exposes the named member; assumes it does when no type info is known.
    // Caches known member names per type name.
    private static bool HasMember(object target, string memberName)
    {
        // Null objects or empty member names return false, so GetMemberValue returns null without
        // trying reflection.
        if (target == null || string.IsNullOrEmpty(memberName))
        {
            return false;
        }

        // The cache key is the type's documentation name, so all objects sharing that name share
        // one member set, built from whichever object was seen first.
        string typeName = GetTypeDocumentationName(target);
        HashSet<string> members;
        // The lookup and the insert happen under one lock, so each cache key is filled at most
        // once.
        lock (CacheLock)
        {
            // An empty set is cached too, so a type whose member query failed once is never
            // queried again.
            if (!MemberCache.TryGetValue(typeName, out members))
            {
                members = CollectComMemberNames(target);
                MemberCache[typeName] = members;
            }
        }

        // An empty set means nothing is known about the type, so the member is assumed to exist
        // and the reflection call in GetMemberValue decides.
        if (members == null || members.Count == 0)
        {
            // No member info for this type.
            return true;
        }

        // The set ignores case, so a member spelled differently only in case still counts as
        // present.
        return members.Contains(memberName);
    }

    // Reads a property via reflection with explicit BindingFlags.
    private static object GetMemberValue(object target, string memberName)
    {
        // Skips the reflection call only when the type's member list is known and lacks this name.
        if (!HasMember(target, memberName))
        {
            return null;
        }

        try
        {
            // No binder and no arguments are passed, so this reads a parameterless property by
            // name on the runtime type.
            return target.GetType().InvokeMember(memberName, PropertyBindingFlags, null, target, null);
        }
        catch
        {
            // Any exception, such as a missing member or a failing property, becomes null, so
            // callers cannot tell a failed read from a null value.
            return null;
        }
    }

    /// <summary>
    /// Writes nothing when the value is null, when its text is empty, or when its text equals the
    /// skip value from Strings.dkd(-281379155); an existing attribute with this name is then left
    /// as it was.
    /// </summary>
    private static void SetAttributeFromMember(System.Xml.Linq.XElement element, string attributeName, object target, string memberName)
    {
        object value = GetMemberValue(target, memberName);
        if (value == null)
        {
            return;
        }

        // The attribute holds the value's ToString text, so numbers and enums appear as whatever
        // ToString returns.
        string text = value.ToString();
        // The same skip test is used by SetFuncAttribute, keeping the direct and delegate-based
        // writers consistent.
        if (!string.IsNullOrEmpty(text) && text != Strings.dkd(-281379155))
        {
            element.SetAttributeValue(attributeName, text);
        }
    }

    /// <summary>
    /// The attribute and the member share one name, which is why RecordMemberAttributes can list
    /// member names by reading attribute names.
    /// </summary>
    private static void CopyMemberAttribute(System.Xml.Linq.XElement element, object target, string memberName)
    {
        SetAttributeFromMember(element, memberName, target, memberName);
    }

    // Writes a property value formatted as a color
    private static void SetFormattedAttribute(System.Xml.Linq.XElement element, string attributeName, object target, string memberName)
    {
        // A missing or unreadable member writes nothing.
        object value = GetMemberValue(target, memberName);
        if (value == null)
        {
            return;
        }

        // FormatColorAsRgb returns null for values it cannot convert, and in that case no
        // attribute is written.
        string text = FormatColorAsRgb(value);
        if (!string.IsNullOrEmpty(text))
        {
            element.SetAttributeValue(attributeName, text);
        }
    }

    // Font: writes the description of the font property
    private static void SetTypeAttribute(System.Xml.Linq.XElement element, object target)
    {
        // The font object is read first; its sub-properties are then read through GetMemberValue,
        // so the member cache is also keyed by the font object's type name.
        object font = GetMemberValue(target, Strings.dkd(-281379198));
        if (font == null)
        {
            return;
        }

        // A null description, from any failure while reading the font, leaves the attribute
        // unwritten.
        string description = FormatFontDescription(font);
        if (!string.IsNullOrEmpty(description))
        {
            element.SetAttributeValue(Strings.dkd(-281379198), description);
        }
    }

    // Writes one of two values depending on whether the property can be read
    private static void SetBoolAttribute(System.Xml.Linq.XElement element, object target)
    {
        // Only whether the read returns a value matters, not what the value is; a property that
        // returns null gets the same result as one that is missing.
        object value = GetMemberValue(target, Strings.dkd(-281379191));
        // The attribute name differs from the member that was read, and one of two fixed values is
        // always written.
        element.SetAttributeValue(Strings.dkd(-281379205), value != null ? Strings.dkd(-281379236) : Strings.dkd(-281379224));
    }

    // Setters that take the value from a delegate.
    private static void SetFuncAttribute(System.Xml.Linq.XElement element, string attributeName, Func<object> getter)
    {
        // Unlike the reflection-based setters, any exception thrown by the getter is swallowed
        // here.
        try
        {
            object value = getter();
            if (value == null)
            {
                return;
            }

            string text = value.ToString();
            // Uses the same empty-or-skip-value test as SetAttributeFromMember.
            if (string.IsNullOrEmpty(text) || text == Strings.dkd(-281379155))
            {
                return;
            }

            element.SetAttributeValue(attributeName, text);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The getter runs inside the try, so a throwing getter writes nothing; a null result is
    /// handled by FormatColorAsRgb returning null.
    /// </summary>
    private static void SetFormattedFuncAttribute(System.Xml.Linq.XElement element, string attributeName, Func<object> getter)
    {
        try
        {
            // A single call both runs the getter and formats the result, so the getter is called
            // once.
            string text = FormatColorAsRgb(getter());
            if (!string.IsNullOrEmpty(text))
            {
                element.SetAttributeValue(attributeName, text);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same flow as SetTypeAttribute, with the font object coming from the delegate instead of a
    /// property read.
    /// </summary>
    private static void SetTypeFuncAttribute(System.Xml.Linq.XElement element, Func<object> getter)
    {
        try
        {
            // FormatFontDescription returns null for a null font, so no attribute is written in
            // that case.
            string description = FormatFontDescription(getter());
            if (!string.IsNullOrEmpty(description))
            {
                element.SetAttributeValue(Strings.dkd(-281379198), description);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Always writes the attribute: the first value when the getter returns non-null, otherwise the
    /// second.
    /// </summary>
    private static void SetBoolFuncAttribute(System.Xml.Linq.XElement element, Func<object> getter)
    {
        try
        {
            object value = getter();
            element.SetAttributeValue(Strings.dkd(-281379205), value != null ? Strings.dkd(-281379236) : Strings.dkd(-281379224));
        }
        catch
        {
            // A throwing getter gets the same value as a null result, so the attribute is present
            // on every path.
            element.SetAttributeValue(Strings.dkd(-281379205), Strings.dkd(-281379224));
        }
    }

    // ---- Color formatting: red, green and blue components; system colors are resolved via GetSysColor ----
    public static string FormatColorAsRgb(object value)
    {
        // Null input gives null, and callers then write no attribute.
        if (value == null)
        {
            return null;
        }

        int color;
        string text;
        try
        {
            // An unsigned value keeps its bits, so a system colour stays negative. Convert.ToInt32
            // throws for other values that are not numeric or do not fit in an Int32; the outer
            // catch then returns null and no attribute is written.
            color = value is uint unsignedColor ? unchecked((int)unsignedColor) : Convert.ToInt32(value);
            int red;
            int green;
            int blue;
            
            // Values with the top bit set, which are negative as an Int32, are treated as system
            // colours; all other values are read directly as packed bytes.
            if (color < 0 || (color & 0x80000000) != 0)
            {
                // The low 16 bits select the system colour index; for example 0x80000008 gives
                // index 8, and GetSysColor(8) is called.
                int index = color & 65535;
                try
                {
                    // GetSysColor returns a COLORREF with red in the lowest byte, green next and
                    // blue in the third byte, the same layout the direct path below uses.
                    int sysColor = GetSysColor(index);
                    // The same byte split is used for the result of GetSysColor as for a plain
                    // colour value.
                    int sysRed = sysColor & 255;
                    int sysGreen = (sysColor >> 8) & 255;
                    int sysBlue = (sysColor >> 16) & 255;
                    text = string.Format(Strings.dkd(-281379261), sysRed, sysGreen, sysBlue);
                }
                catch
                {
                    text = null;
                }
                return text;
            }

            // Red is the low byte, green the second and blue the third; for example 0x00336699
            // gives red 153, green 102, blue 51, and the high byte is ignored.
            red = color & 255;
            green = (color >> 8) & 255;
            blue = (color >> 16) & 255;
            text = string.Format(Strings.dkd(-281379261), red, green, blue);
        }
        catch
        {
            // Covers conversion failures of the input value; the system-colour path has its own
            // catch and returns from inside the try.
            text = null;
        }

        return text;
    }

    // Font description from the font's sub-properties
    public static string FormatFontDescription(object font)
    {
        // A null font gives null, so no font attribute is written.
        if (font == null)
        {
            return null;
        }

        List<string> styles;
        int weight;
        bool bold;
        int charset;
        object weightValue;
        object charsetValue;
        string description;
        try
        {
            // Each sub-property is read through GetMemberValue and falls back to a fixed value
            // when absent: the name to a fixed string, the size to 9, and the four style flags to
            // false.
            string name = GetMemberValue(font, Strings.dkd(-281345224))?.ToString() ?? Strings.dkd(-281379271);
            double size = Convert.ToDouble(GetMemberValue(font, Strings.dkd(-281379284)) ?? 9);
            // The bold flag is kept outside the try so the weight fallback below can use it.
            bold = Convert.ToBoolean(GetMemberValue(font, Strings.dkd(-281379309)) ?? false);
            bool italic = Convert.ToBoolean(GetMemberValue(font, Strings.dkd(-281379322)) ?? false);
            bool underline = Convert.ToBoolean(GetMemberValue(font, Strings.dkd(-281379317)) ?? false);
            bool strikethrough = Convert.ToBoolean(GetMemberValue(font, Strings.dkd(-281380357)) ?? false);

            // Weight defaults to 400; a readable weight member overrides it, otherwise a bold font
            // gets 700.
            weight = 400;
            try
            {
                // For example, a bold font with no weight member gives weight 700, while a bold
                // font whose weight member reads 600 keeps 600.
                weightValue = GetMemberValue(font, Strings.dkd(-281380393));
                if (weightValue != null)
                {
                    weight = Convert.ToInt32(weightValue);
                }
                else if (bold)
                {
                    weight = 700;
                }
            }
            catch
            {
                // If the weight value cannot be converted, bold still raises the weight to 700;
                // otherwise it stays 400.
                if (bold)
                {
                    weight = 700;
                }
            }

            // Charset defaults to 0 and stays 0 when the member is missing or cannot be converted.
            charset = 0;
            try
            {
                charsetValue = GetMemberValue(font, Strings.dkd(-281380392));
                if (charsetValue != null)
                {
                    charset = Convert.ToInt32(charsetValue);
                }
            }
            catch
            {
            }

            // Styles are added in a fixed order: bold, italic, underline, strikethrough.
            styles = new List<string>();
            if (bold) styles.Add(Strings.dkd(-281380406));
            if (italic) styles.Add(Strings.dkd(-281380431));
            if (underline) styles.Add(Strings.dkd(-281380446));
            if (strikethrough) styles.Add(Strings.dkd(-281380462));

            // With no style flags set a fixed placeholder is used, so the style slot is never
            // empty; for example bold and italic give two entries joined by the separator string.
            string style = styles.Count > 0 ? string.Join(Strings.dkd(-281380493), styles) : Strings.dkd(-281380466);
            // The format receives five values in order: name, size, style, weight and charset.
            description = string.Format(Strings.dkd(-281380485), name, size, style, weight, charset);
        }
        catch
        {
            // Any failure while reading or formatting yields null rather than a partial
            // description.
            description = null;
        }
        return description;
    }

    // ---- Read control type name ----
    // Uses the runtime type name; for certain runtime types the name is read from
    // the object's ITypeInfo instead. The result is mapped through the type name aliases.
    public static string GetTypeKey(object target)
    {
        // Null gives the fixed fallback key, which ApplyDocumentation never registers.
        if (target == null)
        {
            return Strings.dkd(-281387748);
        }

        string typeName;
        try
        {
            // Uses the short runtime type name, not FullName, so this key can differ from the
            // cache key built by GetTypeDocumentationName.
            typeName = target.GetType().Name;
            // Only two runtime type names are replaced by the ITypeInfo documentation name; all
            // others go straight to alias resolution.
            if (typeName == Strings.dkd(-281380527) || typeName == Strings.dkd(-281380529))
            {
                try
                {
                    // A direct cast is used, so an object of either runtime type that lacks
                    // ITypeInfoSource throws and keeps its runtime name through the inner catch.
                    ITypeInfoSource source = (ITypeInfoSource)target;
                    // The returned HRESULT is ignored; only a positive count lets the lookup
                    // continue.
                    source.GetTypeInfoCount(out uint count);
                    if (count > 0)
                    {
                        source.GetTypeInfo(0, 0, out System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo);
                        if (typeInfo != null)
                        {
                            // Member ID -1 asks for the type's own documentation name; the doc
                            // string, help context and help file are read but not used.
                            typeInfo.GetDocumentation(-1, out string docName, out string docString, out int helpContext, out string helpFile);
                            if (!string.IsNullOrEmpty(docName))
                            {
                                typeName = docName;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // The name, whether runtime or documentation-based, is mapped through TypeNameAliases,
            // so alternate spellings reach WriteTypeSpecificAttributes as their stored known name.
            return ResolveTypeAlias(typeName);
        }
        catch
        {

            // An unexpected failure gives the same fallback key as a null object.
            return Strings.dkd(-281387748);
        }
    }

    // Map an alternate type name to its known control type name.
    // Falls back to the original name if it has no alias.
    private static string ResolveTypeAlias(string typeName)
    {
        // Null or empty names map to the fallback key, so GetTypeKey never returns an empty
        // string.
        if (string.IsNullOrEmpty(typeName))
        {
            return Strings.dkd(-281387748);
        }

        string knownName;
        // The lookup ignores case but returns the stored spelling, so a key in the table always
        // comes back with the exact case the == tests expect.
        if (TypeNameAliases.TryGetValue(typeName, out knownName))
        {
            return knownName;
        }

        // Names with no alias pass through unchanged, including case, so a name not in the alias
        // table falls to the default writer.
        return typeName;
    }
}
