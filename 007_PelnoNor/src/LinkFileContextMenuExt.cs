/*
 * Exposes a COM class under a fixed GUID that registers itself as a shell context-menu handler for
 * .lnk files. regasm calls Register when it registers the assembly and Unregister when it removes
 * it, and both pass the type's GUID to ShellExtReg.
 */
using System;
using System.Runtime.InteropServices;

namespace PelnoNor
{
    [Guid("29A541A0-6B28-4DC5-954A-7677F01362D4")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LinkFileContextMenuExt : FileContextMenuExt
    {
        #region ComVisibleAttributeを付けたアセンブリ用のCOM登録メソッド

        /// <summary>
        /// COM登録用メソッド
        /// アセンブリ(PelnoNor.dll)のCOM登録で呼ばれる
        /// </summary>
        /// <param name="t"></param>
        /// <remarks>
        /// regasm /codebase PelnoNor.dll
        /// </remarks>        
        [ComRegisterFunction()]
        public static void Register(Type t)
        {
            try
            {
                ShellExtReg.RegisterShellExtContextMenuHandler(t.GUID, ".lnk", "PelnoNor.LinkFileContextMenuExt Class");
            }
            catch (Exception e)
            {
                // The message is printed to the regasm console, and the rethrow still makes the
                // registration fail.
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// COM登録解除用のメソッド　
        /// アセンブリ(PelnoNor.dll)の登録解除を行う時に呼ばれる
        /// </summary>
        /// <param name="t"></param>
        /// <remarks>
        /// regasm /u PelnoNor.dll
        /// </remarks>
        [ComUnregisterFunction()]
        public static void Unregister(Type t)
        {
            try
            {
                ShellExtReg.UnregisterShellExtContextMenuHandler(t.GUID, ".lnk");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        #endregion

        /// <summary>「開く」の表示有無</summary>
        protected override bool IsVerbosOnlyEspace
        {
            // This subclass overrides the base value with false.
            get { return false; }
        }
    }
}
