/*
 * Declares the standard IDispatch interface by its GUID so that a COM object can be asked for its
 * type information.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// 通过IDispatch获取COM对象的类型信息
/// </summary>
[ComImport]
[Guid("00020400-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ITypeInfoSource
{
    /// <summary>
    /// COM binds these methods by their order in the declaration, so this one must stay before
    /// GetTypeInfo. It returns an HRESULT.
    /// </summary>
    int GetTypeInfoCount(out uint count);

    int GetTypeInfo(uint index, uint localeId, out ITypeInfo typeInfo);
}
