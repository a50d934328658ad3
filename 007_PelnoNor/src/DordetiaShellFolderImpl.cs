/*
 * Provides a shell-folder COM class whose only state is the PIDL received in Initialize, which
 * GetCurFolder hands back as a clone. The registration hooks call ShellExtReg and rethrow failures
 * after printing them. Most IShellFolder and IShellFolder2 members clear their out parameters and
 * return one shared error code built with WinError.MAKE_HRESULT. CreateViewObject,
 * GetDefaultColumn and column 0 of GetDefaultColumnState are the members that report success.
 */
using System;
using System.Runtime.InteropServices;

namespace PelnoNor;

[ClassInterface(ClassInterfaceType.None)]
[Guid("7CEF5053-B64D-4F38-A43A-78A79B167D00")]
[ComVisible(true)]
public class DordetiaShellFolderImpl : IShellFolder2, IPersistFolder2
{
    /// <summary>
    /// The folder's own copy of its PIDL, produced by ILClone in Initialize and zero until then.
    /// </summary>
    private IntPtr pidl;

    #region Register/UnRegister, 動的なレジストリ処理

    [ComRegisterFunction]
    public static void Register(Type t)
    {
        try
        {
            // Registers the class under its attribute GUID with a display description. Exceptions
            // are printed and rethrown so that COM registration fails.
            ShellExtReg.RegisterShellFolder(t.GUID, "PelnoNor.DordetiaShellFolderImpl class");
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    [ComUnregisterFunction]
    public static void UnRegister(Type t)
    {
        try
        {
            ShellExtReg.UnRegisterShellFolder(t.GUID);
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    #endregion

    #region IShellFolder メソッド

    public int ParseDisplayName(IntPtr hwnd, IntPtr pbc, string pszDisplayName, ref uint pchEaten, out IntPtr ppidl, ref SFGAO pdwAttributes)
    {
        // C# requires out parameters to be assigned, so each stub zeroes or nulls them before
        // returning the error code.
        ppidl = IntPtr.Zero;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList)
    {
        ppenumIDList = null;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int BindToObject(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv)
    {
        ppv = IntPtr.Zero;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int BindToStorage(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv)
    {
        // Delegates so that storage binding fails the same way as object binding, with ppv set to
        // zero.
        return BindToObject(pidl, pbc, ref riid, out ppv);
    }

    public int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2)
    {
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int CreateViewObject(IntPtr hwndOwner, [In] ref Guid riid, out IntPtr ppv)
    {
        // Reports success but returns no view object, so callers get a null pointer with a zero
        // result.
        ppv = IntPtr.Zero;

        return 0;
    }

    public int GetAttributesOf(uint cidl, IntPtr apidl, ref SFGAO rgfInOut)
    {
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int GetUIObjectOf(IntPtr hwndOwner, uint cidl, IntPtr apidl, [In] ref Guid riid, uint rgfReserved, out IntPtr ppv)
    {
        ppv = IntPtr.Zero;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int GetDisplayNameOf(IntPtr pidl, SHGDNF uFlags, out STRRET pName)
    {
        // An empty Unicode STRRET is still returned so that the out value is valid alongside the
        // error code.
        pName = STRRET.CreateUnicode("");
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int SetNameOf(IntPtr hwnd, IntPtr pidl, string pszName, SHGDNF uFlags, out IntPtr ppidlOut)
    {
        ppidlOut = IntPtr.Zero;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int GetDefaultSearchGUID(out Guid pguid)
    {
        pguid = Guid.Empty;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int EnumSearches(out IEnumExtraSearch ppenum)
    {
        ppenum = null;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int GetDefaultColumn(uint dwRes, out uint pSort, out uint pDisplay)
    {
        pSort = 0;
        pDisplay = 0;
        // Column 0 is both the default sort column and the default display column.
        return 0; // S_OK is success
    }

    public int GetDefaultColumnState(uint iColumn, out SHCOLSTATEF pcsFlags)
    {
        pcsFlags = SHCOLSTATEF.SHCOLSTATE_DEFAULT;

        // Only column 0 is described, as a string column shown by default. Every other index
        // returns the error code and keeps the default flag set above.
        switch (iColumn)
        {
            case 0: // Path
                pcsFlags = SHCOLSTATEF.SHCOLSTATE_TYPE_STR | SHCOLSTATEF.SHCOLSTATE_ONBYDEFAULT;
                return 0;

            default:
                return unchecked((int)0x80070057); // Unknown column
        }
    }

    public int GetDetailsEx(IntPtr pidl, ref PROPERTYKEY pscid, out object pv)
    {
        pv = null;
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int GetDetailsOf(IntPtr pidl, uint iColumn, out SHELLDETAILS psd)
    {
        psd = default(SHELLDETAILS);
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    public int MapColumnToSCID(uint iColumn, out PROPERTYKEY pscid)
    {
        pscid = default(PROPERTYKEY);
        return WinError.MAKE_HRESULT(0x80004001, 0, 0);
    }

    #endregion

    #region IPersistFolder2 

    public int GetClassID(out Guid pClassID)
    {
        // This literal must stay equal to the class's Guid attribute, so change both together.
        pClassID = new Guid("7CEF5053-B64D-4F38-A43A-78A79B167D00");
        return 0;
    }

    public int Initialize(IntPtr pidl)
    {
        // Stores a clone, so this object owns its own PIDL independently of the caller's.
        this.pidl = NativeMethods.ILClone(pidl);
        return 0;
    }

    public int GetCurFolder(out IntPtr ppidl)
    {
        // Each call returns a new clone, leaving the stored PIDL untouched for later calls.
        ppidl = NativeMethods.ILClone(this.pidl);
        return 0;
    }

    #endregion
}
