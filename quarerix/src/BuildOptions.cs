/*
 * Holds a build's enabled flag, label, and include and exclude lists behind plain get and set
 * methods.
 */
using System.Collections.Generic;

internal sealed class BuildOptions
{
    private bool _enabled;
    private string _label;
    private List<string> _includes;
    private List<string> _excludes;

    public bool GetEnabled() => _enabled;

    public void SetEnabled(bool value) => _enabled = value;

    public string GetLabel() => _label;

    public void SetLabel(string value) => _label = value;

    /// <summary>
    /// Returns the stored list itself, so any change a caller makes to it changes these options.
    /// </summary>
    public List<string> GetIncludes() => _includes;

    public void SetIncludes(List<string> value) => _includes = value;

    public List<string> GetExcludes() => _excludes;

    public void SetExcludes(List<string> value) => _excludes = value;
}
