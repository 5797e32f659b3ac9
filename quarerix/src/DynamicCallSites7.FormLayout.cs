using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal static partial class DynamicCallSites7
{
	/// <summary>
	/// Keys that the attribute writers skip for controls, pages and the form: the four box values,
	/// which ApplyTree writes one by one before the attributes.
	/// </summary>
	private static readonly HashSet<string> IgnoredKeys = new HashSet<string>
	{
		Strings.Get(-281382488),
		Strings.Get(-281382497),
		Strings.Get(-281382523),
		Strings.Get(-281382519)
	};

	/// <summary>
	/// The two baseline keys ApplyRangeDeltas reads: the form's size settings are shifted from them,
	/// so they are not written as settings of their own.
	/// </summary>
	private static readonly HashSet<string> ConfigKeys = new HashSet<string>
	{
		Strings.Get(-281378135),
		Strings.Get(-281378169)
	};

	/// <summary>
	/// The keys that identify a node (its name and type); they are never written back as settings.
	/// </summary>
	private static readonly HashSet<string> ExcludedKeys = new HashSet<string>
	{
		Strings.Get(-281345224),
		Strings.Get(-281345310)
	};

	/// <summary>
	/// Call sites of ApplyTree, each built on first use and kept for later calls.
	/// </summary>
	private static class ObjectSites
	{
		public static CallSite<Func<CallSite, object, string, string, bool, object>> MatchText;
		public static CallSite<Func<CallSite, object, object>> ReadMember;
		public static CallSite<Func<CallSite, object, float, object>> ApplyScaleX;
		public static CallSite<Func<CallSite, object, float, object>> ApplyScaleY;
		public static CallSite<Func<CallSite, object, float, object>> ApplyScaleZ;
		public static CallSite<Func<CallSite, object, float, object>> ApplyScaleW;
		public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> SetDictionary;
		public static CallSite<Func<CallSite, object, object>> ReadProperty;
		public static CallSite<Func<CallSite, object, int>> GetCount;
		public static CallSite<Func<CallSite, object, object>> ReadIndex;
		public static CallSite<Action<CallSite, object>> Touch;
		public static CallSite<Action<CallSite, object, int>> SetIndex;
		public static CallSite<Func<CallSite, object, int, object>> GetIndexed;
		public static CallSite<Func<CallSite, object, string, object>> GetNamed;
		public static CallSite<Action<CallSite, Type, object, string>> SetNamed;
		public static CallSite<Action<CallSite, Type, object, string, string>> SetNamedPair;
		public static CallSite<Action<CallSite, Type, object, ConfigNode, Action<string>>> InvokeNotifierAlt;
	}

	/// <summary>
	/// Call sites of ApplyAttributes.
	/// </summary>
	private static class TypeSites
	{
		public static CallSite<Action<CallSite, Type, object, string>> SetValue;
		public static CallSite<Action<CallSite, Type, object, Type, string, string>> SetFieldPair;
	}

	/// <summary>
	/// Finds the layout's form among the project's components by name (ignoring case), adds a new
	/// UserForm (component type 3) under that name when there is none, applies the layout to it and
	/// returns the component. A failure to find or add the form is thrown to the caller.
	/// </summary>
	private static object ResolveAndApply(CallContext context, object target, Action<string> log)
	{
		dynamic components = ((dynamic)target).VBComponents;
		object component = null;
		foreach (dynamic item in components)
		{
			if (string.Equals((string)item.Name, context.GetName(), StringComparison.OrdinalIgnoreCase))
			{
				component = item;
				break;
			}
		}
		if (component == null)
		{
			dynamic added = components.Add(3);
			added.Name = context.GetName();
			component = added;
		}
		ApplyMembers(component, context, log);
		return component;
	}

	/// <summary>
	/// ResolveAndApply for callers that want no exception: a missing layout, a blank form name or
	/// any failure is written to log (when given) and gives null.
	/// </summary>
	private static object Process(CallContext context, object target, Action<string> log)
	{
		if (context == null || target == null || string.IsNullOrWhiteSpace(context.GetName()))
		{
			log?.Invoke("Form name is empty");
			return null;
		}
		try
		{
			return ResolveAndApply(context, target, log);
		}
		catch (Exception ex)
		{
			log?.Invoke(ex.GetType().Name + ": " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Applies a layout to a UserForm component: clears the controls its designer holds, writes the
	/// form's own settings to the designer, shifts the component's size settings, then rebuilds each
	/// top-level control under the designer. Each step is guarded on its own, so a failed step is
	/// logged and the next one still runs. A component without a designer (not a UserForm) is left
	/// alone.
	/// </summary>
	private static void ApplyMembers(object target, CallContext context, Action<string> log)
	{
		object designer = ((dynamic)target).Designer;
		if (designer == null)
		{
			log?.Invoke(context.GetName() + " has no designer");
			return;
		}
		Dictionary<string, string> settings = context.GetProperties();
		InvokeGuardedWithLog(new Action<object>(ProcessObject), designer, log);
		InvokeGuardedWithLog(new Action<object>(form => ApplyUnlistedEntries(form, settings)), designer, log);
		InvokeGuardedWithLog(new Action<object>(component => ApplyRangeDeltas(component, settings)), target, log);
		if (context.GetControls() == null)
		{
			return;
		}
		foreach (ConfigNode node in context.GetControls())
		{
			InvokeGuardedWithLog(new Action<object>(form => ApplyTree(form, node, log)), designer, log);
		}
	}

	/// <summary>
	/// Runs target (an Action of one object) on argument; an exception is written to log (when
	/// given) and goes no further.
	/// </summary>
	private static void InvokeGuardedWithLog(object target, object argument, Action<string> log)
	{
		try
		{
			((Action<object>)target)(argument);
		}
		catch (Exception ex)
		{
			log?.Invoke(ex.GetType().Name + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Collects the names of the controls on a form's designer, then removes each by name, so the
	/// layout is rebuilt on an empty form. The names are read first because removing while the live
	/// collection is enumerated would skip controls.
	/// </summary>
	private static void CollectStringMembers(object target)
	{
		dynamic controls = ((dynamic)target).Controls;
		List<string> names = new List<string>();
		foreach (dynamic control in controls)
		{
			names.Add((string)control.Name);
		}
		foreach (string name in names)
		{
			controls.Remove(name);
		}
	}
}
