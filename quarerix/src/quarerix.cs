/*
 * Defines several independent building blocks that share no state: small read-only generic records
 * compared by value, an XML loader, typed value nodes, a three-button dialog, a window-size rule
 * and a JSON error shape. The loader turns an XML document into a CallContext tree by walking
 * controls recursively. It passes one case-insensitive name set through the whole walk, so every
 * generated name is unique across the whole document. Problems go to an optional warning callback
 * rather than raising exceptions, except for a wrong root. Each value node passes a kind number to
 * its base, and CopyFrom switches on the source's kind to cast it to the matching class before
 * converting its value.
 */
using System;
using System.Linq;

/// <summary>
/// Read-only triple whose equality, hash and text form are built from all three fields, so equal
/// contents behave as one key in dictionaries and sets.
/// </summary>
internal sealed class SessionKey<T0, T1, T2>
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 _kind;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 _hostPid;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T2 _sessionId;

	[System.Diagnostics.DebuggerHidden]
	public SessionKey(T0 type, T1 hostPid, T2 sessionId)
	{
		_kind = type;
		_hostPid = hostPid;
		_sessionId = sessionId;
	}

	public T0 Kind
	{
		get
		{
			return _kind;
		}
	}

	public T1 hostPid
	{
		get
		{
			return _hostPid;
		}
	}

	public T2 sessionId
	{
		get
		{
			return _sessionId;
		}
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		// The as cast yields null for a null argument or any other type, so those cases return
		// false; fields are compared with EqualityComparer.Default, so two null fields count as
		// equal.
		SessionKey<T0, T1, T2> that = obj as SessionKey<T0, T1, T2>;
		return object.ReferenceEquals(this, that) || (that != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(_kind, that._kind) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_hostPid, that._hostPid) && System.Collections.Generic.EqualityComparer<T2>.Default.Equals(_sessionId, that._sessionId));
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		// Mixes the three field hashes in a fixed order with a constant seed and multiplier, so
		// equal keys always hash alike, while swapping two field values usually gives a different
		// hash.
		return ((-542287420 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(_kind)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(_hostPid)) * -1521134295 + System.Collections.Generic.EqualityComparer<T2>.Default.GetHashCode(_sessionId);
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		// Null fields are passed as null format arguments, which string.Format renders as empty
		// text instead of throwing.
		string format = Strings.Get(-281341801);
		object[] values = new object[3];
		T0 kind = this._kind;
		values[0] = ((kind != null) ? kind.ToString() : null);
		T1 pid = this._hostPid;
		values[1] = ((pid != null) ? pid.ToString() : null);
		T2 session = this._sessionId;
		values[2] = ((session != null) ? session.ToString() : null);
		return string.Format((System.IFormatProvider)null, format, values);
	}
}
internal static class ArrayInitializer
{
	/// <summary>
	/// Bound once when the type initializes and reused for every call.
	/// </summary>
	private static readonly InitializeArrayDelegate initializeArray = System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray;

	/// <summary>
	/// Forwards to RuntimeHelpers.InitializeArray, which fills array from the static data behind
	/// fieldHandle; the array's length and element type must match that data.
	/// </summary>
	public static void InitArray(System.Array array, System.RuntimeFieldHandle fieldHandle)
	{
		if (TypeAvailability.IsAvailable())
		{
			int metadataToken = System.Reflection.FieldInfo.GetFieldFromHandle(fieldHandle).MetadataToken;
		}
		initializeArray(array, fieldHandle);
	}

	private delegate void InitializeArrayDelegate(System.Array array, System.RuntimeFieldHandle fieldHandle);
}
/// <summary>
/// JSON payload carrying error text and a code; Newtonsoft maps the two properties to the keys
/// error and code both when writing and when reading, alongside whatever StatusMessage contributes.
/// </summary>
internal sealed class ErrorResponse : StatusMessage
{
	private string _error;

	private string _code;

	[Newtonsoft.Json.JsonPropertyAttribute("error")]
	public string Error
	{
		get
		{
			return _error;
		}
		set
		{
			_error = value;
		}
	}

	[Newtonsoft.Json.JsonPropertyAttribute("code")]
	public string Code
	{
		get
		{
			return _code;
		}
		set
		{
			_code = value;
		}
	}
}
/// <summary>
/// Read-only pair of a resume outcome and its error, with equality, hash and text form over both
/// fields in the same manner as SessionKey.
/// </summary>
internal sealed class ResumeResult<T0, T1>
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 _resumed;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 _error;

	[System.Diagnostics.DebuggerHidden]
	public ResumeResult(T0 resumed, T1 error)
	{
		_resumed = resumed;
		_error = error;
	}

	public T0 resumed
	{
		get
		{
			return _resumed;
		}
	}

	public T1 error
	{
		get
		{
			return _error;
		}
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		ResumeResult<T0, T1> that = obj as ResumeResult<T0, T1>;
		return object.ReferenceEquals(this, that) || (that != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(_resumed, that._resumed) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_error, that._error));
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		return (-673446335 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(_resumed)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(_error);
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		string format = Strings.Get(-281340660);
		object[] values = new object[2];
		T0 resumedValue = this._resumed;
		values[0] = ((resumedValue != null) ? resumedValue.ToString() : null);
		T1 errorValue = this._error;
		values[1] = ((errorValue != null) ? errorValue.ToString() : null);
		return string.Format((System.IFormatProvider)null, format, values);
	}
}
internal static class SchemaLoader
{
	/// <summary>
	/// Reads XML from disk, while ParseText reads it from a string; both hand the XDocument to
	/// ParseDocument, so the same XML gives the same tree either way, and a null logWarn silences
	/// all warnings.
	/// </summary>
	public static CallContext LoadFile(string filePath, Action<string> logWarn)
	{
		return SchemaLoader.ParseDocument(System.Xml.Linq.XDocument.Load(filePath), logWarn);
	}

	public static CallContext ParseText(string xml, Action<string> logWarn = null)
	{
		return SchemaLoader.ParseDocument(System.Xml.Linq.XDocument.Parse(xml), logWarn);
	}

	private static CallContext ParseDocument(System.Xml.Linq.XDocument doc, Action<string> logWarn)
	{
		System.Xml.Linq.XElement root = doc.Root;
		// The root must exist and carry the expected local name, with namespaces ignored because
		// only LocalName is compared; anything else is rejected with InvalidDataException before
		// any controls are read.
		if (root == null || root.Name.LocalName != Strings.Get(-281375271))
		{
			throw new System.IO.InvalidDataException(Strings.Get(-281457533));
		}
		// One set serves the whole document and compares names ignoring case, so Total in one
		// control and TOTAL deep in the tree still collide, and the later one gets a numeric
		// suffix.
		System.Collections.Generic.HashSet<string> usedNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		string declName = root.Attribute((System.Xml.Linq.XName)Strings.Get(-281345224))?.Value;
		CallContext res = new CallContext();
		// The root name goes through the same cleanup as control names and is registered first, so
		// no control can take it.
		res.SetName(SchemaLoader.MakeUniqueName(declName, Strings.Get(-281331651), usedNames, logWarn, Strings.Get(-281375271)));
		// Every root attribute except the name attribute is copied verbatim into the property map;
		// two attributes with the same local name from different namespaces leave only the later
		// value.
		foreach (System.Xml.Linq.XAttribute attr in root.Attributes().Where(SchemaLoader.FilterCache.NotNamedAttribute ?? (SchemaLoader.FilterCache.NotNamedAttribute = new System.Func<System.Xml.Linq.XAttribute, bool>(SchemaLoader.FilterCache.Instance.IsNotNameAttribute))))
		{
			res.GetProperties()[attr.Name.LocalName] = attr.Value;
		}
		// The control container is optional; without it the result keeps whatever control list
		// CallContext starts with.
		System.Xml.Linq.XElement rootXml = root.Element((System.Xml.Linq.XName)Strings.Get(-281345361));
		if (rootXml != null)
		{
			res.SetControls(SchemaLoader.ReadControls(rootXml, usedNames, logWarn));
		}
		return res;
	}

	private static System.Collections.Generic.List<ConfigNode> ReadControls(System.Xml.Linq.XElement container, System.Collections.Generic.HashSet<string> varNames, Action<string> logWarn)
	{
		System.Collections.Generic.List<ConfigNode> controls = new System.Collections.Generic.List<ConfigNode>();
		// Only direct children with the item element name are read; any other children are
		// ignored.
		foreach (System.Xml.Linq.XElement ctrlXml in container.Elements((System.Xml.Linq.XName)Strings.Get(-281392052)))
		{
			// A missing type attribute falls back to a default type string, and the warning path
			// is built from that type so messages say which kind of control was renamed.
			string xmlType = ctrlXml.Attribute((System.Xml.Linq.XName)Strings.Get(-281345310))?.Value ?? Strings.Get(-281387748);
			string rawName = ctrlXml.Attribute((System.Xml.Linq.XName)Strings.Get(-281345224))?.Value;
			string fallbackPrefix = Strings.Get(-281457560) + xmlType;
			string name = SchemaLoader.MakeUniqueName(rawName, SchemaLoader.GetDefaultPrefix(xmlType), varNames, logWarn, fallbackPrefix);
			// An unknown type is still loaded normally; it only produces a warning, and only when
			// a callback exists.
			bool isUnknown = !ComTypeDocumenter.IsKnownName(xmlType) && logWarn != null;
			if (isUnknown)
			{
				logWarn(Strings.Get(-281457573) + xmlType + Strings.Get(-281331899) + name + Strings.Get(-281457602));
			}
			ConfigNode control = new ConfigNode();
			control.SetControlType(xmlType);
			control.SetName(name);
			// The type and name attributes were consumed above, so only the remaining attributes
			// become properties.
			foreach (System.Xml.Linq.XAttribute attr in ctrlXml.Attributes().Where(SchemaLoader.FilterCache.NotNamedOrMinAttribute ?? (SchemaLoader.FilterCache.NotNamedOrMinAttribute = new System.Func<System.Xml.Linq.XAttribute, bool>(SchemaLoader.FilterCache.Instance.IsOtherAttribute))))
			{
				control.GetProperties()[attr.Name.LocalName] = attr.Value;
			}
			// Must run after the properties are copied, because it rewrites the index property in
			// place.
			SchemaLoader.NormalizeIndex(control, logWarn);
			// Controls of this one type hold patterns instead of plain children, in one of two
			// layouts. If a container element is present, only its item children whose type
			// attribute matches the filter count, and IsWrapper makes the attribute filter drop
			// that type attribute from settings. If not, the direct children with the pattern
			// element name are read and all their non-name attributes are kept.
			if (control.GetControlType() == Strings.Get(-281331752))
			{
				SchemaLoader.ElementContext context = new SchemaLoader.ElementContext();
				System.Xml.Linq.XElement patternsXml = ctrlXml.Element((System.Xml.Linq.XName)Strings.Get(-281345361));
				System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> patternEls;
				if (patternsXml != null)
				{
					patternEls = patternsXml.Elements((System.Xml.Linq.XName)Strings.Get(-281392052)).Where(SchemaLoader.FilterCache.NotTypeElement ?? (SchemaLoader.FilterCache.NotTypeElement = new System.Func<System.Xml.Linq.XElement, bool>(SchemaLoader.FilterCache.Instance.HasTypeValue)));
					context.IsWrapper = true;
				}
				else
				{
					patternEls = ctrlXml.Elements((System.Xml.Linq.XName)Strings.Get(-281392602));
					context.IsWrapper = false;
				}
				foreach (System.Xml.Linq.XElement patternEl in patternEls)
				{
					SyncState pattern = new SyncState();
					string patternRawName = patternEl.Attribute((System.Xml.Linq.XName)Strings.Get(-281345224))?.Value;
					pattern.SetTitle(SchemaLoader.MakeUniqueName(patternRawName, Strings.Get(-281457637), varNames, logWarn, Strings.Get(-281392602)));
					// The filter delegate is created on first use and then reused for every
					// pattern of this control through the shared context instance.
					foreach (System.Xml.Linq.XAttribute attr2 in patternEl.Attributes().Where(context.AttributeFilter ?? (context.AttributeFilter = new System.Func<System.Xml.Linq.XAttribute, bool>(context.IsContentAttribute))))
					{
						pattern.GetSettings()[attr2.Name.LocalName] = attr2.Value;
					}
					// Pattern contents may sit in a nested container or directly under the pattern
					// element; the recursive call shares varNames, so nested names stay unique
					// across the whole document.
					System.Xml.Linq.XElement patternContainer = patternEl.Element((System.Xml.Linq.XName)Strings.Get(-281345361)) ?? patternEl;
					pattern.SetEntries(SchemaLoader.ReadControls(patternContainer, varNames, logWarn));
					control.GetItems().Add(pattern);
				}
			}
			else if (ctrlXml.HasElements)
			{
				// Any other control with child elements is read recursively in the same way; a
				// control without child elements never gets SetChildren called.
				System.Xml.Linq.XElement nestedContainer = ctrlXml.Element((System.Xml.Linq.XName)Strings.Get(-281345361)) ?? ctrlXml;
				control.SetChildren(SchemaLoader.ReadControls(nestedContainer, varNames, logWarn));
			}
			controls.Add(control);
		}
		return controls;
	}

	/// <summary>
	/// Does nothing when the index property is absent. A value LevelParser accepts is stored back
	/// as the parsed int's decimal text. Anything else is replaced by 1 and, when a callback
	/// exists, reported with the control's type, its name and the rejected text.
	/// </summary>
	private static void NormalizeIndex(ConfigNode control, Action<string> logWarn)
	{
		string raw;
		if (!control.GetProperties().TryGetValue(Strings.Get(-281379352), out raw))
		{
			return;
		}
		int index;
		if (LevelParser.TryParseLevel(raw, out index))
		{
			control.GetProperties()[Strings.Get(-281379352)] = index.ToString();
			return;
		}
		control.GetProperties()[Strings.Get(-281379352)] = 1.ToString();
		if (logWarn != null)
		{
			logWarn(control.GetControlType() + Strings.Get(-281330820) + control.GetName() + Strings.Get(-281457664) + raw + Strings.Get(-281456657));
		}
	}

	private static bool IsNameChar(char c)
	{
		return char.IsLetterOrDigit(c) || c == '_';
	}

	/// <summary>
	/// Only letters may start a name, so a leading digit or underscore triggers the prefix step in
	/// MakeUniqueName.
	/// </summary>
	private static bool IsNameStart(char c)
	{
		return char.IsLetter(c);
	}

	/// <summary>
	/// Turns raw text into a name of at most 31 characters that starts with a letter and is not yet
	/// in used. The name is built from letters, digits, underscores, the prefix and the separator
	/// string. The result is added to used before it is returned, so two calls with the same raw
	/// text give two different names.
	/// </summary>
	private static string MakeUniqueName(string raw, string prefix, System.Collections.Generic.HashSet<string> used, Action<string> logWarn, string instancePath)
	{
		string original = raw ?? string.Empty;
		string text = (raw ?? string.Empty).Trim();
		text = text.Replace(' ', '_');
		// Maps every character other than a letter, digit or underscore to an underscore, so a-b.c
		// becomes a_b_c; char.IsLetterOrDigit accepts Unicode letters, so accented letters
		// survive.
		text = new string(text.Select(SchemaLoader.FilterCache.SafeNameChar ?? (SchemaLoader.FilterCache.SafeNameChar = new System.Func<char, char>(SchemaLoader.FilterCache.Instance.ToNameChar))).ToArray<char>());
		// Repeats until Contains is false, so no occurrence of the searched string remains
		// afterwards.
		while (text.Contains(Strings.Get(-281456794)))
		{
			text = text.Replace(Strings.Get(-281456794), Strings.Get(-281330828));
		}
		text = text.Trim(new char[]
		{
			'_'
		});
		// Input that was null, empty or only symbols falls back to the prefix; for example $$$
		// becomes ___, which the trim above reduces to empty.
		if (string.IsNullOrWhiteSpace(text))
		{
			text = prefix;
		}
		// A name that begins with a non-letter, such as 9lives, keeps its text but gets the prefix
		// and separator in front.
		if (!SchemaLoader.IsNameStart(text[0]))
		{
			text = prefix + Strings.Get(-281330828) + text;
		}
		// Cuts the text to 31 characters and strips any underscores the cut leaves at the end; if
		// nothing remains, the prefix is used again below.
		if (text.Length > 31)
		{
			text = text.Substring(0, 31).TrimEnd(new char[]
			{
				'_'
			});
		}
		if (string.IsNullOrWhiteSpace(text))
		{
			text = prefix;
		}
		string candidate = text;
		int suffix = 2;
		string text2;
		string suffixText;
		// Suffixes count up from 2, so the first duplicate becomes the text plus separator plus 2,
		// and the next uses 3. Each attempt restarts from the untruncated text and trims it so
		// text and suffix fit in 31 characters; with a four-character suffix text, a 31-character
		// name is first cut to 27.
		while (used.Contains(candidate))
		{
			suffixText = Strings.Get(-281330828) + suffix.ToString();
			text2 = text;
			if (text2.Length + suffixText.Length > 31)
			{
				text2 = text2.Substring(0, 31 - suffixText.Length).TrimEnd(new char[]
				{
					'_'
				});
			}
			if (string.IsNullOrWhiteSpace(text2))
			{
				text2 = prefix;
			}
			candidate = text2 + suffixText;
			suffix++;
		}
		used.Add(candidate);
		// Warns whenever the result differs from the raw text, even if only spaces were trimmed; a
		// null raw is compared as the empty string.
		if (!string.Equals(original, candidate, System.StringComparison.Ordinal) && logWarn != null)
		{
			logWarn(instancePath + Strings.Get(-281456785) + original + Strings.Get(-281456818) + candidate + Strings.Get(-281345888));
		}
		return candidate;
	}

	/// <summary>
	/// Maps a control type to its default name prefix after trimming, with null treated as empty.
	/// The switch on length and then on one character only narrows which single ordinal comparison
	/// runs. Any type that does not match exactly, such as one six characters long or in different
	/// casing, falls through to the final default prefix.
	/// </summary>
	private static string GetDefaultPrefix(string xmlType)
	{
		string text = (xmlType ?? string.Empty).Trim();
		if (text != null)
		{
			switch (text.Length)
			{
			case 4:
				if (text == Strings.Get(-281392602))
				{
					return Strings.Get(-281457637);
				}
				break;
			case 5:
				switch (text[0])
				{
				case 'F':
					if (text == Strings.Get(-281331756))
					{
						return Strings.Get(-281456926);
					}
					break;
				case 'I':
					if (text == Strings.Get(-281331816))
					{
						return Strings.Get(-281456943);
					}
					break;
				case 'L':
					if (text == Strings.Get(-281332666))
					{
						return Strings.Get(-281456845);
					}
					break;
				}
				break;
			case 7:
				switch (text[0])
				{
				case 'L':
					if (text == Strings.Get(-281332695))
					{
						return Strings.Get(-281456870);
					}
					break;
				case 'R':
					if (text == Strings.Get(-281331858))
					{
						return Strings.Get(-281456973);
					}
					break;
				case 'T':
					if (text == Strings.Get(-281332652))
					{
						return Strings.Get(-281456839);
					}
					break;
				}
				break;
			case 8:
				// For length 8 the second character, not the first, tells the two candidates
				// apart.
				switch (text[1])
				{
				case 'h':
					if (text == Strings.Get(-281332709))
					{
						return Strings.Get(-281456896);
					}
					break;
				case 'o':
					if (text == Strings.Get(-281332698))
					{
						return Strings.Get(-281456876);
					}
					break;
				}
				break;
			case 9:
				switch (text[0])
				{
				case 'M':
					if (text == Strings.Get(-281331752))
					{
						return Strings.Get(-281456920);
					}
					break;
				case 'S':
					if (text == Strings.Get(-281331781))
					{
						return Strings.Get(-281456947);
					}
					break;
				}
				break;
			case 10:
				if (text == Strings.Get(-281331797))
				{
					return Strings.Get(-281456953);
				}
				break;
			case 12:
				switch (text[0])
				{
				case 'O':
					if (text == Strings.Get(-281332726))
					{
						return Strings.Get(-281456906);
					}
					break;
				case 'T':
					if (text == Strings.Get(-281331719))
					{
						return Strings.Get(-281456900);
					}
					break;
				}
				break;
			case 13:
				if (text == Strings.Get(-281332662))
				{
					return Strings.Get(-281456850);
				}
				break;
			}
		}
		return Strings.Get(-281456967);
	}

	[System.Serializable]
	private sealed class FilterCache
	{
		public static readonly FilterCache Instance = new FilterCache();

		public static System.Func<System.Xml.Linq.XAttribute, bool> NotNamedAttribute;

		public static System.Func<System.Xml.Linq.XAttribute, bool> NotNamedOrMinAttribute;

		public static System.Func<System.Xml.Linq.XElement, bool> NotTypeElement;

		public static System.Func<char, char> SafeNameChar;

		public FilterCache()
		{
		}

		internal bool IsNotNameAttribute(System.Xml.Linq.XAttribute attr)
		{
			return attr.Name.LocalName != Strings.Get(-281345224);
		}

		internal bool IsOtherAttribute(System.Xml.Linq.XAttribute attr)
		{
			return attr.Name.LocalName != Strings.Get(-281345310) && attr.Name.LocalName != Strings.Get(-281345224);
		}

		/// <summary>
		/// True only for an element whose type attribute equals the string that ReadControls also
		/// uses as the direct pattern element name; a missing attribute compares as empty and is
		/// excluded.
		/// </summary>
		internal bool HasTypeValue(System.Xml.Linq.XElement child)
		{
			return (child.Attribute((System.Xml.Linq.XName)Strings.Get(-281345310))?.Value ?? string.Empty) == Strings.Get(-281392602);
		}

		internal char ToNameChar(char c)
		{
			if (!SchemaLoader.IsNameChar(c))
			{
				return '_';
			}
			return c;
		}
	}

	/// <summary>
	/// Per-control state for the pattern loop: IsWrapper is set before the loop and read by
	/// IsContentAttribute for each pattern, and AttributeFilter caches that bound method.
	/// </summary>
	private sealed class ElementContext
	{
		public bool IsWrapper;

		public System.Func<System.Xml.Linq.XAttribute, bool> AttributeFilter;

		internal bool IsContentAttribute(System.Xml.Linq.XAttribute attr)
		{
			return attr.Name.LocalName != Strings.Get(-281345224) && (!this.IsWrapper || attr.Name.LocalName != Strings.Get(-281345310));
		}
	}
}
internal sealed class UInt64Node : TypedValue
{
	private ulong _value;

	public UInt64Node()
		: base(14)
	{
	}

	public ulong GetValue()
	{
		return _value;
	}

	public void SetValue(ulong value)
	{
		_value = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public override object GetBoxedValue()
	{
		return GetValue();
	}

	/// <summary>
	/// Known numeric types are cast directly, so in an unchecked context negative values wrap; for
	/// example, a short of -1 becomes 18446744073709551615, and floats lose their fraction, so 3.9
	/// becomes 3. Any other type goes through Convert.ToUInt64, which checks the range and throws
	/// OverflowException, for example, for a negative sbyte.
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public override void SetBoxedValue(object value)
	{
		if (value is short)
		{
			short shortValue = (short)value;
			SetValue((ulong)shortValue);
			return;
		}
		if (value is int)
		{
			int intValue = (int)value;
			SetValue((ulong)intValue);
			return;
		}
		if (value is long)
		{
			long longValue = (long)value;
			SetValue((ulong)longValue);
			return;
		}
		if (value is float)
		{
			float floatValue = (float)value;
			SetValue((ulong)floatValue);
			return;
		}
		if (value is double)
		{
			double doubleValue = (double)value;
			SetValue((ulong)doubleValue);
			return;
		}
		SetValue(System.Convert.ToUInt64(value));
	}

	/// <summary>
	/// Copies the value and tag into a fresh node and leaves this one unchanged.
	/// </summary>
	public override TypedValue Clone()
	{
		UInt64Node node = new UInt64Node();
		node.SetValue(_value);
		node.SetTag(GetTag());
		return node;
	}

	/// <summary>
	/// Copies the tag first, then uses the source's kind to pick a cast to its concrete class, and
	/// converts the value with plain casts like those in SetBoxedValue. A kind without a case
	/// throws ArgumentOutOfRangeException after the tag has already been taken. Returns this, so
	/// calls can be chained.
	/// </summary>
	public override TypedValue CopyFrom(TypedValue item)
	{
		SetTag(item.GetTag());
		switch (item.GetKind())
		{
		case 15:
			SetValue(System.Convert.ToByte(((BooleanValue2)item).GetBoolValue()));
			break;
		case 12:
			SetValue((ulong)((UInt32Value)item).GetValue());
			break;
		case 26:
			SetValue((ulong)((Int16Node)item).GetValue());
			break;
		case 1:
			SetValue((ulong)((Int32Value)item).Value());
			break;
		case 17:
			SetValue((ulong)((SByteValue)item).GetValue());
			break;
		case 16:
			SetValue((ulong)((UInt16Variant)item).GetValue());
			break;
		case 3:
			SetValue((ulong)((UintValueNode)item).Value());
			break;
		case 13:
			SetValue((ulong)((LongVariant)item).GetValue());
			break;
		case 14:
			SetValue(((UInt64Node)item).GetValue());
			break;
		case 19:
			SetValue(System.Convert.ToUInt64((object)((BooleanValue)item).GetValue()));
			break;
		case 7:
			SetValue(System.Convert.ToUInt64(((ObjectValue2)item).GetObjectValue()));
			break;
		case 0:
			SetValue((ulong)(long)((IntPtrValue)item).GetValue());
			break;
		case 20:
			SetValue((ulong)((UIntPtrValue)item).GetValue());
			break;
		case 22:
			SetValue((ulong)((FloatValueNode)item).GetValue());
			break;
		case 8:
			SetValue((ulong)((BoolValue)item).GetValue());
			break;
		default:
			throw new System.ArgumentOutOfRangeException();
		}
		return this;
	}
}
internal static class WindowRules
{
	/// <summary>
	/// True only when every condition holds: the flag is set, the exit code is zero, neither force
	/// flag is set, and both minimum sizes are at least 500. For example, 500 by 500 gives true but
	/// 500 by 499 gives false.
	/// </summary>
	internal static bool IsLargeWindow(bool disallowExitForBrowser, int exitCode, bool forceExit, bool forcePause, double minWidth, double minHeight)
	{
		return disallowExitForBrowser && exitCode == 0 && !forceExit && !forcePause && minWidth >= 500.0 && minHeight >= 500.0;
	}
}
/// <summary>
/// Read-only wrapper of one accepted value, with equality, hash and text form taken from that
/// value.
/// </summary>
internal sealed class AcceptedValue<T0>
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 _accepted;

	[System.Diagnostics.DebuggerHidden]
	public AcceptedValue(T0 accepted)
	{
		_accepted = accepted;
	}

	public T0 accepted
	{
		get
		{
			return _accepted;
		}
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		AcceptedValue<T0> that = obj as AcceptedValue<T0>;
		return object.ReferenceEquals(this, that) || (that != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(_accepted, that._accepted));
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		return -794521525 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(_accepted);
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		string format = Strings.Get(-281340430);
		object[] values = new object[1];
		T0 acceptedValue = this._accepted;
		values[0] = ((acceptedValue != null) ? acceptedValue.ToString() : null);
		return string.Format((System.IFormatProvider)null, format, values);
	}
}
/// <summary>
/// Keeps a reflected field, an object value and an optional parent node under its own kind number;
/// the setters are private, so only the constructors, Clone and CopyFrom change them.
/// </summary>
internal sealed class FieldValueNode : SentinelBase
{
	private object _value;

	private System.Reflection.FieldInfo _field;

	private SentinelBase _parent;

	public FieldValueNode(System.Reflection.FieldInfo field, object obj)
		: this()
	{
		SetField(field);
		SetValue(obj);
	}

	/// <summary>
	/// Chains through the two-argument constructor, which chains to the private one that sets the
	/// kind, so the kind is fixed before the field, value and parent are set.
	/// </summary>
	public FieldValueNode(System.Reflection.FieldInfo field, object obj, SentinelBase index)
		: this(field, obj)
	{
		SetParent(index);
	}

	private FieldValueNode()
		: base(18)
	{
	}

	public object GetValue()
	{
		return _value;
	}

	private void SetValue(object value)
	{
		_value = value;
	}

	public System.Reflection.FieldInfo GetField()
	{
		return _field;
	}

	private void SetField(System.Reflection.FieldInfo value)
	{
		_field = value;
	}

	public SentinelBase GetParent()
	{
		return _parent;
	}

	private void SetParent(SentinelBase value)
	{
		_parent = value;
	}

	/// <summary>
	/// Accepts only another node of this same kind and otherwise throws after copying the tag.
	/// Value and field come from the source but the parent stays as it was, while Clone below
	/// copies the parent as well.
	/// </summary>
	public override TypedValue CopyFrom(TypedValue item)
	{
		SetTag(item.GetTag());
		if (item.GetKind() != 18)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		FieldValueNode other = (FieldValueNode)item;
		SetValue(other.GetValue());
		SetField(other.GetField());
		return this;
	}

	public override TypedValue Clone()
	{
		FieldValueNode node = new FieldValueNode();
		node.SetValue(GetValue());
		node.SetField(GetField());
		node.SetParent(GetParent());
		node.SetTag(GetTag());
		return node;
	}
}
/// <summary>
/// Fixed-size dialog that shows a message and the given name in a read-only box and closes with
/// Yes, No or Cancel through the buttons' DialogResult values; a null name shows as empty text.
/// </summary>
internal sealed class MessageDialog : System.Windows.Forms.Form
{
	public MessageDialog(string tplName)
	{
		this.Text = Strings.Get(-281378028);
		this.Font = System.Drawing.SystemFonts.MessageBoxFont;
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.ShowInTaskbar = false;
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		// The layout fits a 560-wide client area with 18-pixel margins: the text box spans 18 to
		// 542, and the three 96-wide buttons at 230, 338 and 446 leave 12-pixel gaps, with the
		// last ending at 542.
		base.ClientSize = new System.Drawing.Size(560, 158);
		System.Windows.Forms.Label lblMessage = new System.Windows.Forms.Label
		{
			Text = Strings.Get(-281378063),
			AutoSize = true,
			Location = new System.Drawing.Point(18, 18)
		};
		System.Windows.Forms.TextBox txtPath = new System.Windows.Forms.TextBox
		{
			Text = tplName ?? string.Empty,
			ReadOnly = true,
			Location = new System.Drawing.Point(18, 49),
			Size = new System.Drawing.Size(524, 25),
			Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)
		};
		System.Windows.Forms.Button btnSave = new System.Windows.Forms.Button
		{
			Text = Strings.Get(-281378094),
			DialogResult = System.Windows.Forms.DialogResult.Yes,
			Location = new System.Drawing.Point(230, 106),
			Size = new System.Drawing.Size(96, 32),
			Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)
		};
		System.Windows.Forms.Button btnNo = new System.Windows.Forms.Button
		{
			Text = Strings.Get(-281378107),
			DialogResult = System.Windows.Forms.DialogResult.No,
			Location = new System.Drawing.Point(338, 106),
			Size = new System.Drawing.Size(96, 32),
			Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)
		};
		System.Windows.Forms.Button btnCancel = new System.Windows.Forms.Button
		{
			Text = Strings.Get(-281336379),
			DialogResult = System.Windows.Forms.DialogResult.Cancel,
			Location = new System.Drawing.Point(446, 106),
			Size = new System.Drawing.Size(96, 32),
			Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)
		};
		this.Controls.AddRange(new System.Windows.Forms.Control[]
		{
			lblMessage,
			txtPath,
			btnSave,
			btnNo,
			btnCancel
		});
		// Enter activates the Yes button and Escape the Cancel button; the Yes button also starts
		// with focus, so pressing Enter straight away returns Yes.
		base.AcceptButton = btnSave;
		base.CancelButton = btnCancel;
		this.ActiveControl = btnSave;
	}
}
internal sealed class Int16Node : TypedValue
{
	private short _value;

	public Int16Node()
		: base(26)
	{
	}

	public short GetValue()
	{
		return _value;
	}

	public void SetValue(short value)
	{
		_value = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public override object GetBoxedValue()
	{
		return GetValue();
	}

	/// <summary>
	/// Direct casts keep only the low 16 bits in an unchecked context, so an int of 70000 becomes
	/// 4464 and a ushort of 65535 becomes -1, while float and double drop the fraction. Types not
	/// listed, such as byte or short itself, go through Convert.ToInt16, which throws
	/// OverflowException when the value is out of range.
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public override void SetBoxedValue(object value)
	{
		if (value is int)
		{
			int intValue = (int)value;
			SetValue((short)intValue);
			return;
		}
		if (value is long)
		{
			long longValue = (long)value;
			SetValue((short)longValue);
			return;
		}
		if (value is ushort)
		{
			ushort ushortValue = (ushort)value;
			SetValue((short)ushortValue);
			return;
		}
		if (value is uint)
		{
			uint num = (uint)value;
			SetValue((short)num);
			return;
		}
		if (value is ulong)
		{
			ulong num2 = (ulong)value;
			SetValue((short)num2);
			return;
		}
		if (value is float)
		{
			float floatValue = (float)value;
			SetValue((short)floatValue);
			return;
		}
		if (value is double)
		{
			double doubleValue = (double)value;
			SetValue((short)doubleValue);
			return;
		}
		SetValue(System.Convert.ToInt16(value));
	}

	public override TypedValue Clone()
	{
		Int16Node node = new Int16Node();
		node.SetValue(_value);
		node.SetTag(GetTag());
		return node;
	}

	/// <summary>
	/// Uses the same dispatch as UInt64Node.CopyFrom but narrows each source value to 16 bits with
	/// a cast; a kind without a case throws after the tag has been copied.
	/// </summary>
	public override TypedValue CopyFrom(TypedValue item)
	{
		SetTag(item.GetTag());
		switch (item.GetKind())
		{
		case 15:
			SetValue((short)System.Convert.ToByte(((BooleanValue2)item).GetBoolValue()));
			break;
		case 12:
			SetValue((short)((UInt32Value)item).GetValue());
			break;
		case 17:
			SetValue((short)((SByteValue)item).GetValue());
			break;
		case 26:
			SetValue(((Int16Node)item).GetValue());
			break;
		case 1:
			SetValue((short)((Int32Value)item).Value());
			break;
		case 13:
			SetValue((short)((LongVariant)item).GetValue());
			break;
		case 19:
			SetValue(System.Convert.ToInt16((object)((BooleanValue)item).GetValue()));
			break;
		case 16:
			SetValue((short)((UInt16Variant)item).GetValue());
			break;
		case 3:
			SetValue((short)((UintValueNode)item).Value());
			break;
		case 14:
			SetValue((short)((UInt64Node)item).GetValue());
			break;
		case 8:
			SetValue((short)((BoolValue)item).GetValue());
			break;
		case 22:
			SetValue((short)((FloatValueNode)item).GetValue());
			break;
		case 0:
			SetValue((short)(int)((IntPtrValue)item).GetValue());
			break;
		case 7:
			SetValue(System.Convert.ToInt16(((ObjectValue2)item).GetObjectValue()));
			break;
		default:
			throw new System.ArgumentOutOfRangeException();
		}
		return this;
	}
}
