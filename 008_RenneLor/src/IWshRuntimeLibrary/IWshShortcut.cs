/*
 * Declares the COM interface of a Windows Script Host shortcut object, so managed code can read a
 * shortcut's full path and read or set its target through the listed dispatch IDs.
 */
namespace IWshRuntimeLibrary {
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Reflection;
    
    
    /// <summary>
    /// IWshShortcut_Class wrapper class
    /// </summary>
    [TypeIdentifierAttribute("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B", "IWshRuntimeLibrary.IWshShortcut")]
    [GuidAttribute("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [ComImport()]
    [DefaultMemberAttribute("FullName")]
    public interface IWshShortcut {
        
        [DispId(0)]
        string FullName {
            [DispId(0)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        /// <summary>
        /// TargetPath has both accessors on DispId 1005 and is marshalled as BSTR both ways, while
        /// FullName, the default member at DispId 0, is read-only.
        /// </summary>
        [DispId(1005)]
        string TargetPath {
            [DispId(1005)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(1005)]
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
