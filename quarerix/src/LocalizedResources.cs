using System.Drawing;
using System.Globalization;
using System.Resources;

// CA1524: 此类型是由 ResGen 或 Visual Studio 自动生成的。
// 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
// (以 /str 为选项)，或者重新生成 VS 项目。
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
internal sealed class LocalizedResources
{
    private static ResourceManager resourceMan;

    private static CultureInfo resourceCulture;

    internal LocalizedResources()
    {
    }

    /// <summary>
    ///   返回此类使用的缓存的 ResourceManager 实例。
    /// </summary>
    internal static ResourceManager GetResourceManager()
    {
        // Built on first call and reused for every later lookup through this class.
        if (resourceMan == null)
        {
            ResourceManager temp = new ResourceManager("quarerix.x.yp", typeof(LocalizedResources).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }

    /// <summary>
    ///   使用此强类型资源类，为所有资源查找
    ///   重写当前线程的 CurrentUICulture 属性。
    /// </summary>
    internal static CultureInfo GetResourceCulture()
    {
        return resourceCulture;
    }

    /// <summary>
    /// Static, so the culture set here applies to every later lookup from any caller.
    /// </summary>
    internal static void SetResourceCulture(CultureInfo value)
    {
        resourceCulture = value;
    }

    /// <summary>
    ///   查找类似 System.Drawing.Bitmap 的 System.Drawing.Bitmap 类型的本地化资源。
    /// </summary>
    internal static Bitmap GetBitmap()
    {
        // A null culture makes the ResourceManager use the current thread's CurrentUICulture. A
        // missing resource yields null. A non-Bitmap resource throws InvalidCastException.
        object obj = GetResourceManager().GetObject("ly", resourceCulture);
        return ((Bitmap)(obj));
    }
}
