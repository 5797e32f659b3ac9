using System.Collections.Generic;

/// <summary>
/// What CachedBinderHelper.CreateResolver captures for a later form build: the helper, whether the
/// build saves a picture of the form (Verbose), and the project, project name and project folder
/// that TryOpenProject gave when the resolver was made (each possibly null). Execute builds a form
/// from layout XML with them.
/// </summary>
internal sealed class ResolverContext
{
	public CachedBinderHelper Host;

	public bool Verbose;

	public object Instance;

	public string MethodName;

	public string SourceName;

	/// <summary>
	/// Builds the form in code into the captured project; overwriteExisting lets it replace a form
	/// of the same name.
	/// </summary>
	internal Dictionary<string, object> Execute(string code, bool overwriteExisting)
	{
		return Host.SetUserFormWithXSet(code, null, overwriteExisting, Verbose, Instance, MethodName, SourceName);
	}
}
