/*
 * Implements a shell copy-hook handler for directories. The shell calls CopyCallback before a
 * folder is copied, moved, deleted or renamed, and the returned value decides whether that
 * folder's operation goes ahead. CopyCallback first sorts the source and destination paths into
 * instance flags: whether each is inside a Dordetia root, is a root or escape area itself, or is a
 * cabinet or read-only item, with attributes looked up through MessageHelper.GetInfo. It then
 * dispatches on the operation code to OnCopy, OnMove, OnDelete or OnRename, which decide only from
 * those flags and fields. OnRename also remembers the last rename pair across calls on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelnoNor;

[ClassInterface(ClassInterfaceType.None)]
[Guid("A5C1F915-9AC7-4164-8DC5-08DBC154A013")]
[ComVisible(true)]
public class CopyHookExt : ICopyHook
{
    /// <summary>
    /// Path arguments from the current CopyCallback call, read by the On* handlers and kept until
    /// the next call.
    /// </summary>
    protected string srcFolder = null;
    protected string dstFolder = null;
    /// <summary>
    /// GUID of the account owning the Dordetia root, taken from the destination when it is a
    /// regular item there, otherwise from the source; OnRename passes it to GetInfo and
    /// FormDownloadList.
    /// </summary>
    protected string accountGuid = null;
    protected bool isSrcSpecialFolder;
    protected bool isSrcEscapeFolder;
    protected bool isSrcInDordetia;
    protected bool isSrcCabinet;
    protected bool isSrcReadOnly;

    protected bool isDstSpecialFolder;
    protected bool isDstInDordetia;
    protected bool isDstReadOnly;

    /// <summary>
    /// Owner window from the shell, wrapped by OnDelete as the confirmation dialog's owner.
    /// </summary>
    protected IntPtr hWnd;

    /// <summary>
    /// Source and destination of the previous rename that was checked; both are reset to empty once
    /// the same pair comes back.
    /// </summary>
    protected string beforeRenameSrcFolder = "";
    protected string beforeRenameDstFolder = "";

    /// <summary>
    /// Runs during COM registration and registers the class as a copy hook for "Directory". A
    /// failure is printed and rethrown so that registration fails.
    /// </summary>
    [ComRegisterFunction]
    public static void Register(Type t)
    {
        try
        {
            ShellExtReg.RegisterShellExtCopyHookHandler(t.GUID, "Directory", "RensaRexClientCopyHookExt");
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Reverses Register with the same key and handler name, and also rethrows on failure.
    /// </summary>
    [ComUnregisterFunction]
    public static void Unregister(Type t)
    {
        try
        {
            ShellExtReg.UnregisterShellExtCopyHookHandler(t.GUID, "Directory", "RensaRexClientCopyHookExt");
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    public uint CopyCallback(IntPtr hwnd, uint wFunc, uint wFlags,
            [MarshalAs(UnmanagedType.LPWStr)] string pszSrcFile,
            uint dwSrcAttribs,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDestFile,
            uint dwDestAttribs)
    {
        hWnd = hwnd;
        srcFolder = pszSrcFile;
        dstFolder = pszDestFile;

        string rootFolder;
        // rootFolder receives the Dordetia root containing the path. Case is ignored by
        // lower-casing both sides before comparing.
        if (Utils.IsDordetiaFolder(srcFolder, out rootFolder))
        {
            isSrcInDordetia = true;
            if (rootFolder.ToLower().Equals(srcFolder.ToLower()))
            {
                isSrcSpecialFolder = true;
            }
            else
            {
                string root;
                // The escape area is checked next. Its own root counts as special, while items
                // inside it are never treated as cabinet or read-only.
                if (Utils.IsEscapeFolder(srcFolder, out root))
                {
                    if (root.ToLower().Equals(srcFolder.ToLower()))
                    {
                        // 退避領域
                        isSrcSpecialFolder = true;
                        isSrcEscapeFolder = false;
                    }
                    else
                    {
                        // 退避領域内
                        isSrcSpecialFolder = false;
                        isSrcEscapeFolder = true;
                        isSrcCabinet = false;
                        isSrcReadOnly = false;
                    }
                }
                else
                {
                    isSrcSpecialFolder = false;
                    isSrcEscapeFolder = false;
                    // A regular item in the root, whose cabinet and read-only bits come from the
                    // stored metadata for this account.
                    accountGuid = Utils.GetGUID(rootFolder);
                    var info = MessageHelper.GetInfo(accountGuid, srcFolder);
                    isSrcCabinet = info.HasAttribute(ObjectAttribute.Cabinet);
                    isSrcReadOnly = info.HasAttribute(ObjectAttribute.ReadOnly);
                }
            }
        }
        else
        {
            isSrcInDordetia = false;
            isSrcSpecialFolder = false;
            isSrcEscapeFolder = false;
            isSrcReadOnly = false;
            isSrcCabinet = false;
        }

        // The destination can be null or empty, for example on delete, and then none of the
        // destination flags is assigned in this call.
        if (!string.IsNullOrEmpty(dstFolder))
        {
            if (Utils.IsDordetiaFolder(dstFolder, out rootFolder))
            {
                isDstInDordetia = true;
                // The destination's parent is compared with the root. Example: root R and
                // destination R\A give parent R, so the item would land directly in the root and
                // is marked special.
                string folder = Path.GetDirectoryName(dstFolder);
                if (rootFolder.ToLower().Equals(folder.ToLower()))
                {
                    isDstSpecialFolder = true;
                }
                else
                {
                    string root;
                    // Any destination inside the escape area is blocked as special.
                    if (Utils.IsEscapeFolder(dstFolder, out root))
                    {
                        isDstSpecialFolder = true;
                    }
                    else
                    {
                        isDstSpecialFolder = false;
                        accountGuid = Utils.GetGUID(rootFolder);
                        // The read-only bit is read from the parent folder that would receive the
                        // item, not from the destination path itself.
                        var info = MessageHelper.GetInfo(accountGuid, folder);
                        isDstReadOnly = info.HasAttribute(ObjectAttribute.ReadOnly);
                    }
                }
            }
            else
            {
                isDstInDordetia = false;
                isDstSpecialFolder = false;
                isDstReadOnly = false;
            }
        }


        // These are the shell's FO_ operation codes. Any other code falls through to IDYES, which
        // lets the operation proceed.
        const uint FO_COPY = 2;
        const uint FO_DELETE = 3;
        const uint FO_MOVE = 1;
        const uint FO_RENAME = 4;

        if (wFunc == FO_COPY)
        {
            return OnCopy();
        }
        else if (wFunc == FO_DELETE)
        {
            return OnDelete();
        }
        else if (wFunc == FO_MOVE)
        {
            return OnMove();
        }
        else if (wFunc == FO_RENAME)
        {
            return OnRename();
        }
        else
        {
            return ERROR_CONST.IDYES;
        }
    }

    /// <summary>
    /// A read-only source does not block a copy. Only a special or cabinet source, or a special or
    /// read-only destination, returns IDNO, and all four location branches below return IDYES.
    /// </summary>
    protected uint OnCopy()
    {
        if (isSrcSpecialFolder || isSrcCabinet)
        {
            return ERROR_CONST.IDNO;
        }
        if (isDstSpecialFolder || isDstReadOnly)
        {
            return ERROR_CONST.IDNO;
        }
        if (isSrcInDordetia && !isDstInDordetia)
        {
            return ERROR_CONST.IDYES;
        }
        else if (isSrcInDordetia && isDstInDordetia)
        {
            return ERROR_CONST.IDYES;
        }
        else if (!isSrcInDordetia && isDstInDordetia)
        {
            return ERROR_CONST.IDYES;
        }
        else
        {
            return ERROR_CONST.IDYES;
        }
    }

    /// <summary>
    /// Same as OnCopy, except that a read-only source also blocks the move.
    /// </summary>
    protected uint OnMove()
    {
        if (isSrcSpecialFolder || isSrcCabinet || isSrcReadOnly)
        {
            return ERROR_CONST.IDNO;
        }
        if (isDstSpecialFolder || isDstReadOnly)
        {
            return ERROR_CONST.IDNO;
        }
        if (isSrcInDordetia && !isDstInDordetia)
        {
            return ERROR_CONST.IDYES;
        }
        else if (isSrcInDordetia && isDstInDordetia)
        {
            return ERROR_CONST.IDYES;
        }
        else if (!isSrcInDordetia && isDstInDordetia)
        {
            return ERROR_CONST.IDYES;
        }
        else
        {
            return ERROR_CONST.IDYES;
        }
    }

    protected uint OnDelete()
    {
        if (isSrcSpecialFolder || isSrcCabinet || isSrcReadOnly)
        {
            return ERROR_CONST.IDNO;
        }
        // Deleting an item inside a Dordetia root, but outside the escape area, needs user
        // confirmation. The dialog defaults to No, so the delete goes ahead only on an explicit
        // Yes.
        if (isSrcInDordetia)
        {
            if(!isSrcEscapeFolder)
            {
                NativeWindow myWin = NativeWindow.FromHandle(hWnd);
                var message = string.Format(PelnoNor.Properties.Resources.MessDeleteConfirm, Path.GetFileName(srcFolder));
                var result = MessageBox.Show(myWin, message, PelnoNor.Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly);
                if (result == DialogResult.Yes)
                {
                    return ERROR_CONST.IDYES;
                }
                else
                {
                    return ERROR_CONST.IDNO;
                }
            }
        }
        return ERROR_CONST.IDYES;
    }

    protected uint OnRename()
    {
        if (isSrcSpecialFolder || isSrcCabinet || isSrcReadOnly)
        {
            return ERROR_CONST.IDNO;
        }
        if (isSrcInDordetia)
        {
            // A repeat of the stored pair passes without checks and clears the memory. Example:
            // the first A→B call stores A and B and goes on to the checks, and a second A→B call
            // returns IDYES at once.
            if (beforeRenameSrcFolder.ToLower().Equals(srcFolder.ToLower())
                && beforeRenameDstFolder.ToLower().Equals(dstFolder.ToLower()))
            {
                beforeRenameSrcFolder = "";
                beforeRenameDstFolder = "";
                return ERROR_CONST.IDYES;
            }
            else
            {
                beforeRenameSrcFolder = srcFolder;
                beforeRenameDstFolder = dstFolder;
            }

            // Only paths whose metadata exists and lacks NoMetaData are collected. If none
            // qualify, the rename is allowed at the end of the method.
            List<string> folders = new List<string>();
            var infoX = MessageHelper.GetInfo(accountGuid, srcFolder);
            if (infoX != null && !infoX.HasAttribute(ObjectAttribute.NoMetaData))
            {
                folders.Add(srcFolder);
            }
            var infoY = MessageHelper.GetInfo(accountGuid, dstFolder);
            if (infoY != null && !infoY.HasAttribute(ObjectAttribute.NoMetaData))
            {
                folders.Add(dstFolder);
            }
            if (folders.Count > 0)
            {
                bool hitOnly = true;
                // The listed folders are shown in the download dialog. Closing it with OK allows
                // the rename, and any other result blocks it.
                var dlg = new FormDownloadList(folders.ToArray(), hitOnly, accountGuid);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    return ERROR_CONST.IDYES;
                }
                else
                {
                    return ERROR_CONST.IDNO;
                }
            }

        }
        return ERROR_CONST.IDYES;
    }
}
