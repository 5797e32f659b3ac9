/*
 * Resolves the file path or name behind a late-bound host component and supplies the normalisation
 * and comparison helpers used on such names. Every property is read by name through ReadMember,
 * and most reads sit in their own try blocks, so a missing member only skips that fallback.
 * ResolveFilePath first reads the component's name, then tries the host project's linked items, a
 * workbook found through the parent's window handle, and the application's item list. Names are
 * then trimmed after known extensions. The thread-static searchingItems flag keeps the
 * application-wide search from starting again inside its own recursive calls.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

internal static partial class PathResolver
{
    /// <summary>
    /// Set only while ResolveFilePath calls itself for each application item, so the nested call
    /// skips this search branch; being per thread, concurrent lookups do not block each other's
    /// searches.
    /// </summary>
    [ThreadStatic]
    private static bool searchingItems;

    /// <summary>
    /// 解析组件宿主对象对应的文件路径或名称
    /// </summary>
    public static string ResolveFilePath(object component)
    {
      if (component == null)
        return null;
      try
      {
        string name = null;
        try
        {
          name = (string) ReadMember(component, Strings.Get(-281401519));
        }
        catch
        {
        }
        // A blank, link-file or module-like name first asks the host project; a link file that the
        // project cannot resolve yields null instead of the link name.
        if (IsModuleLikeName(name))
        {
          string projectName = ResolveFromHostProject(component);
          if (!string.IsNullOrEmpty(projectName))
            return projectName;
          if (IsLinkFile(name))
            return null;
        }
        if (string.IsNullOrEmpty(name))
          return null;
        try
        {
          // The workbook lookup only replaces the name when it finds a full name; failures keep
          // the original name.
          string workbookPath = ResolveWorkbookPath(component, name);
          if (!string.IsNullOrEmpty(workbookPath))
            name = workbookPath;
        }
        catch (Exception)
        {
        }
        try
        {
          if (IsActiveXName(name))
          {
            string applicationPath = ResolveFromApplication(component);
            if (!string.IsNullOrEmpty(applicationPath))
              return applicationPath;
          }
        }
        catch (Exception)
        {
        }
        string trimmed = TrimAfterKnownExtension(name) ?? name;
        try
        {
          string extension = Path.GetExtension(trimmed)?.ToLowerInvariant();
          if (!string.IsNullOrEmpty(extension))
          {
            // The lowercased extension is matched exactly against six fixed entries using default
            // string equality.
            bool isKnown = Array.IndexOf(new string[]
            {
              Strings.Get(-281401669),
              Strings.Get(-281401664),
              Strings.Get(-281387708),
              Strings.Get(-281401717),
              Strings.Get(-281401673),
              Strings.Get(-281401681)
            }, extension) >= 0;
            // The search only runs when the name ends with a fixed suffix or trimming changed the
            // file name, that is, when the name is probably not the real file name.
            bool isChanged = name.EndsWith(Strings.Get(-281387701), StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(name), Path.GetFileName(trimmed), StringComparison.OrdinalIgnoreCase);
            if (isKnown & isChanged & !searchingItems)
            {
              try
              {
                object parent = null;
                try
                {
                  parent = ReadMember(component, Strings.Get(-281399322));
                }
                catch
                {
                }
                if (parent != null)
                {
                  // The application is found from a window handle read from the parent, converted
                  // at runtime to an IntPtr.
                  DynamicCallSiteCache.CacheEntry entry = DynamicCallSiteCache.FromHandle(new IntPtr((dynamic) ReadMember(ReadMember(parent, Strings.Get(-281311430)), Strings.Get(-281311459))));
                  object application = entry != null ? entry.Application : null;
                  if (application != null)
                  {
                    string fileName = Path.GetFileName(trimmed);
                    // The first item whose resolved path has the same file name, ignoring case,
                    // wins; items that throw are skipped.
                    foreach (object item in (IEnumerable) ReadMember(application, Strings.Get(-281296735)))
                    {
                      try
                      {
                        searchingItems = true;
                        string candidate = ResolveFilePath(item);
                        if (!string.IsNullOrEmpty(candidate) && string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
                          return candidate;
                      }
                      catch
                      {
                      }
                      finally
                      {
                        // Reset after each item so a later top-level call on this thread can
                        // search again.
                        searchingItems = false;
                      }
                    }
                  }
                }
              }
              catch (Exception)
              {
              }
            }
          }
        }
        catch (Exception)
        {
        }
        // Falls back to the untrimmed name when trimming produced an empty string.
        return string.IsNullOrEmpty(trimmed) ? name : trimmed;
      }
      catch (Exception)
      {
        return null;
      }
    }

    internal static bool IsLinkFile(string name)
    {
      // The name is trimmed before its extension is compared, so a trailing space does not hide a
      // link file.
      return !string.IsNullOrWhiteSpace(name) && string.Equals(Path.GetExtension(name.Trim()), Strings.Get(-281344372), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsModuleLikeName(string name)
    {
      if (string.IsNullOrWhiteSpace(name) || IsLinkFile(name))
        return true;
      string extension = Path.GetExtension(name).ToLowerInvariant();
      // The lowercased extension is compared with eight fixed values, or the whole name with the
      // shared fixed key.
      return extension == Strings.Get(-281401729) || extension == Strings.Get(-281401770) || extension == Strings.Get(-281401758) || extension == Strings.Get(-281401766) || extension == Strings.Get(-281401803) || extension == Strings.Get(-281401791) || extension == Strings.Get(-281401799) || extension == Strings.Get(-281401812) || string.Equals(name, Strings.Get(-281377807), StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveFromHostProject(object host)
    {
      try
      {
        // DynamicSource tracks the objects obtained here and is disposed in the finally block,
        // whether or not the lookup succeeds.
        DynamicSource source = new DynamicSource();
        try
        {
          object parent = source.Track(ReadMember(host, Strings.Get(-281399322)));
          object container = DynamicCallSites5.Resolve(DynamicSource.Wrap(parent));
          object inner = container == null ? null : ReadMember(container, Strings.Get(-281401207));
          if (inner == null)
            return null;
          return SearchLinkedPaths(ReadMember(container, Strings.Get(-281401207)), host);
        }
        finally
        {
          ((IDisposable) source).Dispose();
        }
      }
      catch (Exception)
      {
        return null;
      }
    }

    internal static string SearchLinkedPaths(object container, object target)
    {
      DynamicSource source = new DynamicSource();
      try
      {
        // Two collections are searched in order; one that cannot be read is skipped.
        foreach (string memberName in new string[] { Strings.Get(-281399501), Strings.Get(-281465366) })
        {
          object collection;
          try
          {
            collection = ReadMember(container, memberName);
          }
          catch
          {
            continue;
          }
          foreach (object item in source.Enumerate(collection))
          {
            try
            {
              object owner = source.Track(ReadMember(item, Strings.Get(-281296773)));
              // Items owned by another COM instance are skipped; the first item owned by the
              // target ends the search either way.
              if (!IsSameComObject(target, owner))
                continue;
              // A blank value in this property stops the search with null rather than moving on to
              // later items.
              if (string.IsNullOrWhiteSpace(Convert.ToString(ReadMember(item, Strings.Get(-281384005)))))
                return null;
              string fullName = Convert.ToString(ReadMember(item, Strings.Get(-281293486)));
              // Only a drive-letter or prefixed path that is not a link file is returned.
              return LooksLikePath(fullName) && !IsLinkFile(fullName) ? fullName : null;
            }
            catch
            {
            }
          }
        }
        return null;
      }
      finally
      {
        ((IDisposable) source).Dispose();
      }
    }

    /// <summary>
    /// 判断两个对象是否指向同一个 COM 实例：先比较引用，再比较 IUnknown 指针
    /// </summary>
    private static bool IsSameComObject(object first, object second)
    {
      if (first == null || second == null)
        return false;
      if (first == second)
        return true;
      if (!Marshal.IsComObject(first) || !Marshal.IsComObject(second))
        return false;
      IntPtr firstUnknown = IntPtr.Zero;
      IntPtr secondUnknown = IntPtr.Zero;
      try
      {
        // Each call adds a reference to the IUnknown pointer, so both must be released in the
        // finally block, even when the second call throws. COM identity is defined by equal
        // IUnknown pointers, which is why the wrappers themselves are not compared.
        firstUnknown = Marshal.GetIUnknownForObject(first);
        secondUnknown = Marshal.GetIUnknownForObject(second);
        return firstUnknown == secondUnknown;
      }
      finally
      {
        if (firstUnknown != IntPtr.Zero)
        {
          Marshal.Release(firstUnknown);
        }
        if (secondUnknown != IntPtr.Zero)
        {
          Marshal.Release(secondUnknown);
        }
      }
    }

    public static string ConvertToPath(object host)
    {
      if (host == null)
        return null;
      try
      {
        // A value that is not a string makes the cast throw, and the catch returns null.
        string value = (string) ReadMember(host, Strings.Get(-281293486));
        return string.IsNullOrEmpty(value) ? null : value;
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// 规范化名称：trim、路径时取全路径、转小写
    /// </summary>
    public static string NormalizePath(string name)
    {
      if (string.IsNullOrEmpty(name))
        return name;
      try
      {
        // "C:\Dir\..\A.TXT" looks like a path, so it is expanded and lowercased to "c:\a.txt"; a
        // name that does not look like a path is only trimmed and lowercased.
        return LooksLikePath(name) ? Path.GetFullPath(name).ToLowerInvariant() : name.Trim().ToLowerInvariant();
      }
      catch
      {
        return name.ToLowerInvariant();
      }
    }

    /// <summary>
    /// 判断字符串是否像文件系统路径（含盘符或以特定前缀开头）
    /// </summary>
    private static bool LooksLikePath(string value)
    {
      if (string.IsNullOrEmpty(value))
        return false;
      value = value.Trim();
      // && binds tighter than ||, so either a colon in the second position (as in "C:") or the
      // fixed prefix is enough.
      return value.Length >= 2 && value[1] == ':' || value.StartsWith(Strings.Get(-281465421), StringComparison.Ordinal);
    }

    /// <summary>
    /// 规范化后比较两个组件名
    /// </summary>
    public static bool ArePathsEquivalent(string first, string second)
    {
      if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
        return false;
      try
      {
        string str1 = CanonicalizePath(first);
        string str2 = CanonicalizePath(second);
        // Both sides are already lowercased, so an ordinal comparison suffices.
        return string.Equals(str1, str2, StringComparison.Ordinal);
      }
      catch
      {
        return false;
      }
    }

    public static string CanonicalizePath(string name)
    {
      if (string.IsNullOrEmpty(name))
        return name;
      try
      {
        return NormalizeKey(TrimAfterKnownExtension(name) ?? name);
      }
      catch
      {
        return NormalizeKey(name);
      }
    }

    /// <summary>
    /// 规范化比较键：trim、Unicode FormC、路径时取全路径、转小写
    /// </summary>
    public static string NormalizeKey(string name)
    {
      if (string.IsNullOrEmpty(name))
        return name;
      try
      {
        string str = name.Trim();
        try
        {
          // FormC composes a letter and its combining mark, such as "e" plus a combining acute
          // accent, into one character, so composed and decomposed spellings produce the same key.
          str = str.Normalize(NormalizationForm.FormC);
        }
        catch
        {
        }
        if (LooksLikePath(str))
        {
          try
          {
            str = Path.GetFullPath(str);
          }
          catch
          {
          }
        }
        return str.ToLowerInvariant();
      }
      catch
      {
        return name.Trim().ToLowerInvariant();
      }
    }

    private static string ResolveWorkbookPath(object host, string path)
    {
      try
      {
        string codeName = null;
        try
        {
          codeName = ReadMember(host, Strings.Get(-281345224)) as string;
        }
        catch
        {
        }
        // Only hosts whose property equals the shared fixed key are resolved this way, and only
        // when the file stem is that same key.
        if (!string.Equals(codeName, Strings.Get(-281377807), StringComparison.OrdinalIgnoreCase))
          return null;
        string fileName = Path.GetFileName(path?.Trim() ?? string.Empty);
        if (string.IsNullOrEmpty(fileName))
          return null;
        if (!string.Equals(Path.GetFileNameWithoutExtension(fileName), Strings.Get(-281377807), StringComparison.OrdinalIgnoreCase))
          return null;
        if (!string.IsNullOrEmpty(Path.GetDirectoryName(path)))
        {
          try
          {
            // A directory-qualified path that already exists on disk is kept as it is.
            if (File.Exists(path))
              return null;
          }
          catch
          {
          }
        }
        object parent = null;
        try
        {
          parent = ReadMember(host, Strings.Get(-281399322));
        }
        catch
        {
        }
        if (parent == null)
          return null;
        // The running object is found from the parent's window handle, and its document supplies
        // the full name.
        DynamicCallSites5.ContextState state = DynamicCallSites5.FindRunningObjectByWindow(new IntPtr((dynamic) ReadMember(ReadMember(parent, Strings.Get(-281311430)), Strings.Get(-281311459))));
        object primary = state != null ? state.PrimaryValue : null;
        if (primary == null)
          return null;
        object document = ReadMember(primary, Strings.Get(-281463534));
        if (document == null)
          return null;
        string fullName = (string) ReadMember(document, Strings.Get(-281293486));
        return string.IsNullOrEmpty(fullName) ? null : fullName;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// 截去文件名中已知扩展名之后的多余部分
    /// </summary>
    public static string TrimAfterKnownExtension(string path)
    {
      if (string.IsNullOrEmpty(path))
        return path;
      try
      {
        string directory = Path.GetDirectoryName(path);
        string fileName = Path.GetFileName(path);
        if (string.IsNullOrEmpty(fileName))
          return path;
        // The embedded suffix is removed before the extension scan, so the scan sees the cleaned
        // name.
        fileName = StripEmbeddedSuffix(path, fileName);
        string[] extensions = new string[18]
        {
          Strings.Get(-281401669),
          Strings.Get(-281401673),
          Strings.Get(-281401664),
          Strings.Get(-281401721),
          Strings.Get(-281401709),
          Strings.Get(-281401681),
          Strings.Get(-281401717),
          Strings.Get(-281387708),
          Strings.Get(-281401758),
          Strings.Get(-281401770),
          Strings.Get(-281401729),
          Strings.Get(-281401791),
          Strings.Get(-281401803),
          Strings.Get(-281401766),
          Strings.Get(-281387701),
          Strings.Get(-281465416),
          Strings.Get(-281401799),
          Strings.Get(-281401812)
        };
        // ToLowerInvariant keeps each character's position, so an index found in the lowercased
        // name also applies to the original-case name.
        string lower = fileName.ToLowerInvariant();
        // The entries are tried in array order, and each can match anywhere in the name. If an
        // entry is found at index 4, the first 4 + its length characters are kept, and an earlier
        // entry wins even when a later one occurs sooner in the name.
        foreach (string extension in extensions)
        {
          int index = lower.IndexOf(extension, StringComparison.Ordinal);
          if (index >= 0)
          {
            string trimmed = fileName.Substring(0, index + extension.Length);
            return string.IsNullOrEmpty(directory) ? trimmed : Path.Combine(directory, trimmed);
          }
        }
        // With no entry found, the cleaned file name is rejoined to its directory.
        return string.IsNullOrEmpty(directory) ? fileName : Path.Combine(directory, fileName);
      }
      catch
      {
        return path;
      }
    }

    private static string StripEmbeddedSuffix(string path, string fileName)
    {
      if (string.IsNullOrEmpty(fileName))
        return fileName;
      try
      {
        bool isActiveX = IsActiveXName(path);
        // The regex is tested on the full path, or on the file name when the path is null.
        bool isMatch = Regex.IsMatch(path ?? fileName, Strings.Get(-281468344), RegexOptions.CultureInvariant);
        if (!isActiveX && !isMatch)
          return fileName;
        string extension = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(extension))
          return fileName;
        string withoutExtension = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrEmpty(withoutExtension))
          return fileName;
        Match match = Regex.Match(withoutExtension, Strings.Get(-281465425), RegexOptions.CultureInvariant);
        if (!match.Success)
          return fileName;
        string prefix = match.Groups[Strings.Get(-281465483)].Value;
        // The stem is replaced by the named group while the original extension is kept; an empty
        // group leaves the name unchanged.
        return string.IsNullOrEmpty(prefix) ? fileName : prefix + extension;
      }
      catch
      {
        return fileName;
      }
    }

    private static bool IsActiveXName(string name)
    {
      try
      {
        // A null name throws here and yields false; both fixed substrings must appear.
        string lower = name.ToLowerInvariant();
        return lower.Contains(Strings.Get(-281465480)) && lower.Contains(Strings.Get(-281465518));
      }
      catch
      {
        return false;
      }
    }

    private static string ResolveFromApplication(object host)
    {
      try
      {
        if (host == null)
          return null;
        object parent = null;
        try
        {
          parent = ReadMember(host, Strings.Get(-281399322));
        }
        catch
        {
        }
        if (parent == null)
          return null;
        DynamicCallSiteCache.CacheEntry entry = DynamicCallSiteCache.FromHandle(new IntPtr((dynamic) ReadMember(ReadMember(parent, Strings.Get(-281311430)), Strings.Get(-281311459))));
        object application = entry != null ? entry.Application : null;
        if (application == null)
          return null;
        foreach (object item in (IEnumerable) ReadMember(application, Strings.Get(-281296735)))
        {
          try
          {
            object owner = null;
            try
            {
              owner = ReadMember(item, Strings.Get(-281296773));
            }
            catch
            {
            }
            if (owner == null)
              continue;
            // The item whose owner is the same COM instance as the host supplies the path; items
            // whose owner cannot be read are skipped.
            if (IsSameComObject(owner, host))
              return ConvertToPath(item);
          }
          catch
          {
          }
        }
      }
      catch (Exception)
      {
      }
      return null;
    }

    internal static bool AreEquivalentNames(object first, object second)
    {
      try
      {
        string firstName = null;
        try
        {
          // A null object or a failed read leaves the name null, which ToCompareKey turns into a
          // null key and thus no match.
          firstName = (string) (first == null ? null : ReadMember(first, Strings.Get(-281401519)));
        }
        catch
        {
        }
        string secondName = null;
        try
        {
          secondName = (string) (second == null ? null : ReadMember(second, Strings.Get(-281401519)));
        }
        catch
        {
        }
        string firstKey = ToCompareKey(firstName);
        string secondKey = ToCompareKey(secondName);
        if (string.IsNullOrEmpty(firstKey) || string.IsNullOrEmpty(secondKey))
          return false;
        return string.Equals(firstKey, secondKey, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        return false;
      }
    }

    private static object ReadMember(object target, string name)
    {
      // Reads a public instance property by name through late binding, which also reaches COM
      // objects; a missing member throws, and a null target throws NullReferenceException, so
      // callers wrap it in try blocks.
      return target.GetType().InvokeMember(name, BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, null);
    }
}
