/*
 * Applies a configuration tree to live objects through late-bound C# dynamic call sites. ApplyTree
 * finds a control under a parent by the node's name and sets four numeric members from the node's
 * attributes. It passes the attributes to a static helper, resizes the control's page collection
 * to the node's page count, and fills each page with its title, settings and child entries.
 * ApplyAttributes routes each attribute key to one of two static helpers. Call sites live in
 * static fields of ObjectSites and TypeSites, are created on first use and are reused by every
 * later call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

internal static partial class DynamicCallSites7
{
	private static void ApplyTree(object parent, ConfigNode node, Action<string> log)
	{
		// These tell the runtime binder how to treat each argument: dyn binds on the runtime type
		// and typed on the declared type, constant also marks a literal, and staticType makes a
		// Type argument the receiver of a static call.
		CSharpArgumentInfo dyn = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null);
		CSharpArgumentInfo typed = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null);
		CSharpArgumentInfo constant = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null);
		CSharpArgumentInfo staticType = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null);

		object control;
		try
		{
			// A site is built only while its field is still null, so binder setup is paid once and
			// later calls reuse the cached site.
			if (ObjectSites.MatchText == null)
			{
				ObjectSites.MatchText = CallSite<Func<CallSite, object, string, string, bool, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281338629), null, typeof(DynamicCallSites7), new[] { dyn, typed, typed, constant }));
			}
			if (ObjectSites.ReadMember == null)
			{
				ObjectSites.ReadMember = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, Strings.Get(-281345361), typeof(DynamicCallSites7), new[] { dyn }));
			}
			// The lookup reads a member of parent, then invokes a method on the result with an
			// alias string, the node's name and the constant true. Any exception here means there
			// is no control to configure.
			object controls = ObjectSites.ReadMember.Target(ObjectSites.ReadMember, parent);
			control = ObjectSites.MatchText.Target(ObjectSites.MatchText, controls, ComTypeDocumenter.GetAlias(Strings.Get(-281331752)), node.GetName(), true);
		}
		catch (Exception ex)
		{
			// A null log is allowed, in which case the failure is silent. The method returns
			// before any member is set.
			if (log != null)
			{
				log(Strings.Get(-281466701) + node.GetName() + Strings.Get(-281319318) + ex.Message);
			}
			return;
		}
		// Each float member is set in its own try with an empty catch, so a missing member or
		// failed conversion skips only that value and the rest are still applied.
		try
		{
			if (ObjectSites.ApplyScaleX == null)
			{
				ObjectSites.ApplyScaleX = CallSite<Func<CallSite, object, float, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, Strings.Get(-281382488), typeof(DynamicCallSites7), new[] { dyn, typed }));
			}
			ObjectSites.ApplyScaleX.Target(ObjectSites.ApplyScaleX, control, GetFloatOrDefault(node.GetAttributes(), Strings.Get(-281382488), 0f));
		}
		catch
		{
		}
		try
		{
			if (ObjectSites.ApplyScaleY == null)
			{
				ObjectSites.ApplyScaleY = CallSite<Func<CallSite, object, float, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, Strings.Get(-281382497), typeof(DynamicCallSites7), new[] { dyn, typed }));
			}
			ObjectSites.ApplyScaleY.Target(ObjectSites.ApplyScaleY, control, GetFloatOrDefault(node.GetAttributes(), Strings.Get(-281382497), 0f));
		}
		catch
		{
		}
		try
		{
			if (ObjectSites.ApplyScaleZ == null)
			{
				ObjectSites.ApplyScaleZ = CallSite<Func<CallSite, object, float, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, Strings.Get(-281382523), typeof(DynamicCallSites7), new[] { dyn, typed }));
			}
			// When an attribute is absent, the defaults are 0 for the first two members, 200 here
			// and 150 for the next.
			ObjectSites.ApplyScaleZ.Target(ObjectSites.ApplyScaleZ, control, GetFloatOrDefault(node.GetAttributes(), Strings.Get(-281382523), 200f));
		}
		catch
		{
		}
		try
		{
			if (ObjectSites.ApplyScaleW == null)
			{
				ObjectSites.ApplyScaleW = CallSite<Func<CallSite, object, float, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, Strings.Get(-281382519), typeof(DynamicCallSites7), new[] { dyn, typed }));
			}
			ObjectSites.ApplyScaleW.Target(ObjectSites.ApplyScaleW, control, GetFloatOrDefault(node.GetAttributes(), Strings.Get(-281382519), 150f));
		}
		catch
		{
		}
		// This call is not guarded, so an exception from the helper leaves ApplyTree and skips
		// page handling. Using typeof(DynamicCallSites7) as the binding context lets the static
		// call reach private members of this class.
		if (ObjectSites.SetDictionary == null)
		{
			ObjectSites.SetDictionary = CallSite<Action<CallSite, Type, object, Dictionary<string, string>>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466728), null, typeof(DynamicCallSites7), new[] { staticType, dyn, typed }));
		}
		ObjectSites.SetDictionary.Target(ObjectSites.SetDictionary, typeof(DynamicCallSites7), control, node.GetAttributes());
		// When the node has no pages, the control's existing pages are left untouched.
		if (node.GetPages().Count == 0)
		{
			return;
		}
		if (ObjectSites.ReadProperty == null)
		{
			ObjectSites.ReadProperty = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, Strings.Get(-281333368), typeof(DynamicCallSites7), new[] { dyn }));
		}
		object pages = ObjectSites.ReadProperty.Target(ObjectSites.ReadProperty, control);
		if (ObjectSites.GetCount == null)
		{
			ObjectSites.GetCount = CallSite<Func<CallSite, object, int>>.Create(Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(int), typeof(DynamicCallSites7)));
		}
		if (ObjectSites.ReadIndex == null)
		{
			ObjectSites.ReadIndex = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, Strings.Get(-281345349), typeof(DynamicCallSites7), new[] { dyn }));
		}
		// The current page count comes from reading a member of the page collection and explicitly
		// converting the result to int.
		int count = ObjectSites.GetCount.Target(ObjectSites.GetCount, ObjectSites.ReadIndex.Target(ObjectSites.ReadIndex, pages));
		int wanted = node.GetPages().Count;
		// Pages are added one at a time with a no-argument call until count equals the node's page
		// count.
		for (; count < wanted; count++)
		{
			if (ObjectSites.Touch == null)
			{
				ObjectSites.Touch = CallSite<Action<CallSite, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281338629), null, typeof(DynamicCallSites7), new[] { dyn }));
			}
			ObjectSites.Touch.Target(ObjectSites.Touch, pages);
		}
		// Surplus pages are removed from the end at index count - 1. For example, wanted 1 and
		// count 3 removes index 2, then index 1.
		for (; count > wanted && count > 1; count--)
		{
			if (ObjectSites.SetIndex == null)
			{
				ObjectSites.SetIndex = CallSite<Action<CallSite, object, int>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281383196), null, typeof(DynamicCallSites7), new[] { dyn, typed }));
			}
			ObjectSites.SetIndex.Target(ObjectSites.SetIndex, pages, count - 1);
		}
		for (int i = 0; i < node.GetPages().Count; i++)
		{
			SyncState state = node.GetPages()[i];
			if (ObjectSites.GetIndexed == null)
			{
				ObjectSites.GetIndexed = CallSite<Func<CallSite, object, int, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281345281), null, typeof(DynamicCallSites7), new[] { dyn, typed }));
			}
			// Page i of the collection receives the node's page i, so the order of pages in the
			// node decides which page gets which state.
			object page = ObjectSites.GetIndexed.Target(ObjectSites.GetIndexed, pages, i);
			try
			{
				// The title is set in a guarded block, so a page lacking that member still
				// receives its settings and entries.
				if (ObjectSites.GetNamed == null)
				{
					ObjectSites.GetNamed = CallSite<Func<CallSite, object, string, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, Strings.Get(-281345224), typeof(DynamicCallSites7), new[] { dyn, typed }));
				}
				ObjectSites.GetNamed.Target(ObjectSites.GetNamed, page, state.GetTitle());
			}
			catch
			{
			}
			foreach (KeyValuePair<string, string> keyValuePair in state.GetSettings())
			{
				// Keys in IgnoredKeys are skipped. One specific key goes to a helper taking only
				// the value, and every other key goes to a helper taking both key and value.
				if (!IgnoredKeys.Contains(keyValuePair.Key))
				{
					if (keyValuePair.Key == Strings.Get(-281379198))
					{
						if (ObjectSites.SetNamed == null)
						{
							ObjectSites.SetNamed = CallSite<Action<CallSite, Type, object, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466737), null, typeof(DynamicCallSites7), new[] { staticType, dyn, typed }));
						}
						ObjectSites.SetNamed.Target(ObjectSites.SetNamed, typeof(DynamicCallSites7), page, keyValuePair.Value);
					}
					else
					{
						if (ObjectSites.SetNamedPair == null)
						{
							ObjectSites.SetNamedPair = CallSite<Action<CallSite, Type, object, string, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466766), null, typeof(DynamicCallSites7), new[] { staticType, dyn, typed, typed }));
						}
						ObjectSites.SetNamedPair.Target(ObjectSites.SetNamedPair, typeof(DynamicCallSites7), page, keyValuePair.Key, keyValuePair.Value);
					}
				}
			}
			// Each child entry is passed, together with the page and the same log, to another
			// static helper of this class, so nested configuration is applied beneath the page.
			foreach (ConfigNode child in state.GetEntries())
			{
				if (ObjectSites.InvokeNotifierAlt == null)
				{
					ObjectSites.InvokeNotifierAlt = CallSite<Action<CallSite, Type, object, ConfigNode, Action<string>>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466759), null, typeof(DynamicCallSites7), new[] { staticType, dyn, typed, typed }));
				}
				ObjectSites.InvokeNotifierAlt.Target(ObjectSites.InvokeNotifierAlt, typeof(DynamicCallSites7), page, child, log);
			}
		}
	}

	/// <summary>
	/// Applies each entry of attributes to target through static helpers of this class, in the
	/// dictionary's enumeration order.
	/// </summary>
	private static void ApplyAttributes(object target, Dictionary<string, string> attributes)
	{
		CSharpArgumentInfo dyn = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null);
		CSharpArgumentInfo typed = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null);
		CSharpArgumentInfo staticType = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null);

		Type type = null;
		try
		{
			// If target is null, GetType throws and the exception is swallowed, leaving type null;
			// that null is still passed to the pair helper below.
			type = target.GetType();
		}
		catch
		{
		}
		foreach (KeyValuePair<string, string> keyValuePair in attributes)
		{
			if (!IgnoredKeys.Contains(keyValuePair.Key))
			{
				if (keyValuePair.Key == Strings.Get(-281379198))
				{
					if (TypeSites.SetValue == null)
					{
						TypeSites.SetValue = CallSite<Action<CallSite, Type, object, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466772), null, typeof(DynamicCallSites7), new[] { staticType, dyn, typed }));
					}
					TypeSites.SetValue.Target(TypeSites.SetValue, typeof(DynamicCallSites7), target, keyValuePair.Value);
				}
				else
				{
					// Unlike the page settings in ApplyTree, this general helper also receives
					// target's runtime type, computed once before the loop.
					if (TypeSites.SetFieldPair == null)
					{
						TypeSites.SetFieldPair = CallSite<Action<CallSite, Type, object, Type, string, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466797), null, typeof(DynamicCallSites7), new[] { staticType, dyn, typed, typed, typed }));
					}
					TypeSites.SetFieldPair.Target(TypeSites.SetFieldPair, typeof(DynamicCallSites7), target, type, keyValuePair.Key, keyValuePair.Value);
				}
			}
		}
	}
}
