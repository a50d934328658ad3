using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using PelnoNor;

namespace Explorer
{
    /// <summary>
    /// Explorer の役だけをする例: PelnoNor.dll の登録関数を呼び (regasm の役)、レジストリに登録されたハンドラを
    /// CLSID から作って、Explorer が呼ぶとおりにインターフェースのメソッドを呼び、答えを表示する。
    /// 使い方: mono Explorer.exe &lt;キャビネットフォルダ&gt; (examples/make-account.sh で作ったもの)
    /// </summary>
    internal static class Program
    {
        /// <summary>Explorer が InvokeCommand に渡す構造体 (CMINVOKECOMMANDINFO)</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CMINVOKECOMMANDINFO
        {
            public uint cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public IntPtr verb;
            public string parameters;
            public string directory;
            public int nShow;
            public uint dwHotKey;
            public IntPtr hIcon;
        }

        private static readonly Assembly PelnoNor = typeof(Utils).Assembly;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Explorer.exe <cabinet folder>");
                return 2;
            }
            string cabinet = args[0].TrimEnd('/', '\\');
            string escape = Path.Combine(cabinet, Utils.GetGUID(cabinet));
            string folder = Path.Combine(cabinet, "docs");
            string file = Path.Combine(folder, "a.txt");
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, "a");
            string outside = Path.Combine(Path.GetTempPath(), "outside");
            Directory.CreateDirectory(outside);

            Console.WriteLine("== regasm /codebase PelnoNor.dll (登録関数)");
            CallRegistrationFunctions(typeof(ComRegisterFunctionAttribute));

            Console.WriteLine("== オーバーレイ (HKLM\\...\\ShellIconOverlayIdentifiers)");
            using (RegistryKey ids = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers"))
            {
                foreach (string name in ids.GetSubKeyNames())
                {
                    var overlay = (IShellIconOverlayIdentifier)Create(ids.OpenSubKey(name).GetValue(null));
                    IntPtr buffer = Marshal.AllocHGlobal(260 * 2);
                    int index;
                    uint flags;
                    int priority;
                    int hr = overlay.GetOverlayInfo(buffer, 260, out index, out flags);
                    Console.WriteLine("{0}: GetOverlayInfo={1} icon={2},{3} flags={4}", name, hr, Marshal.PtrToStringUni(buffer), index, flags);
                    Marshal.FreeHGlobal(buffer);
                    hr = overlay.GetPriority(out priority);
                    Console.WriteLine("{0}: GetPriority={1} priority={2}", name, hr, priority);
                    foreach (string path in new[] { cabinet, escape, file, outside })
                    {
                        Console.WriteLine("{0}: IsMemberOf({1})={2}", name, path, overlay.IsMemberOf(path, 0));
                    }
                }
            }

            Console.WriteLine("== コピーフック (HKCR\\Directory\\shellex\\CopyHookHandlers)");
            using (RegistryKey hooks = Registry.ClassesRoot.OpenSubKey(@"Directory\shellex\CopyHookHandlers"))
            {
                foreach (string name in hooks.GetSubKeyNames())
                {
                    var hook = (ICopyHook)Create(hooks.OpenSubKey(name).GetValue(null));
                    const uint FO_MOVE = 1, FO_COPY = 2, FO_DELETE = 3;
                    Console.WriteLine("{0}: copy {1} -> {2}: {3}", name, cabinet, outside, Answer(hook.CopyCallback(IntPtr.Zero, FO_COPY, 0, cabinet, 0x10, Path.Combine(outside, "c"), 0)));
                    Console.WriteLine("{0}: move {1} -> {2}: {3}", name, outside, escape, Answer(hook.CopyCallback(IntPtr.Zero, FO_MOVE, 0, outside, 0x10, Path.Combine(escape, "outside"), 0)));
                    Console.WriteLine("{0}: delete {1}: {2}", name, escape, Answer(hook.CopyCallback(IntPtr.Zero, FO_DELETE, 0, escape, 0x10, null, 0)));
                    Console.WriteLine("{0}: copy {1} -> {2}: {3}", name, outside, Path.GetTempPath(), Answer(hook.CopyCallback(IntPtr.Zero, FO_COPY, 0, outside, 0x10, Path.Combine(Path.GetTempPath(), "outside2"), 0)));
                }
            }

            Console.WriteLine("== コンテキストメニュー (HKCR\\.lnk\\shellex\\ContextMenuHandlers)");
            using (RegistryKey handlers = Registry.ClassesRoot.OpenSubKey(@".lnk\shellex\ContextMenuHandlers"))
            {
                foreach (string clsid in handlers.GetSubKeyNames())
                {
                    var menu = (FileContextMenuExt)Create(clsid);
                    menu.Initialize(IntPtr.Zero, new DataObject(DataFormats.FileDrop, new[] { folder }), IntPtr.Zero);
                    const uint idCmdFirst = 1000;
                    int count = menu.QueryContextMenu(IntPtr.Zero, 0, idCmdFirst, idCmdFirst + 100, 0);
                    Console.WriteLine("{0}: QueryContextMenu({1})={2}", clsid, folder, count);
                    for (uint id = 0; id < count; id++)
                    {
                        var text = new StringBuilder(260);
                        try
                        {
                            menu.GetCommandString(id, 5 /* GCS_HELPTEXTW */, IntPtr.Zero, text, (uint)text.Capacity);
                            Console.WriteLine("{0}:   {1}: {2}", clsid, id, text);
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                    var ici = new CMINVOKECOMMANDINFO { cbSize = (uint)Marshal.SizeOf(typeof(CMINVOKECOMMANDINFO)), verb = (IntPtr)(int)DordetiaMenuIcon.ClientCheck };
                    IntPtr pici = Marshal.AllocHGlobal((int)ici.cbSize);
                    Marshal.StructureToPtr(ici, pici, false);
                    try
                    {
                        menu.InvokeCommand(pici);
                        Console.WriteLine("{0}: InvokeCommand(ClientCheck) ok", clsid);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("{0}: InvokeCommand(ClientCheck) failed: {1}: {2}", clsid, ex.GetType().Name, ex.Message);
                    }
                    Marshal.FreeHGlobal(pici);
                }
            }

            Console.WriteLine("== シェルフォルダ (HKCR\\CLSID\\{...}\\ShellFolder)");
            foreach (string clsid in Registry.ClassesRoot.OpenSubKey("CLSID").GetSubKeyNames()
                .Where(c => Registry.ClassesRoot.OpenSubKey(@"CLSID\" + c + @"\ShellFolder") != null))
            {
                var shellFolder = (DordetiaShellFolderImpl)Create(clsid);
                Guid classId;
                int hr = shellFolder.GetClassID(out classId);
                Console.WriteLine("{0}: GetClassID={1} {2}", clsid, hr, classId.ToString("B"));
                IntPtr pidl = Marshal.AllocCoTaskMem(8);
                Marshal.WriteInt16(pidl, 0, 6);
                Marshal.WriteInt32(pidl, 2, 0x12345678);
                Marshal.WriteInt16(pidl, 6, 0);
                Console.WriteLine("{0}: Initialize={1}", clsid, shellFolder.Initialize(pidl));
                Marshal.FreeCoTaskMem(pidl);
                IntPtr cur;
                hr = shellFolder.GetCurFolder(out cur);
                Console.WriteLine("{0}: GetCurFolder={1} pidl cb={2} data={3:X}", clsid, hr, Marshal.ReadInt16(cur), Marshal.ReadInt32(cur, 2));
                SHCOLSTATEF state;
                Console.WriteLine("{0}: GetDefaultColumnState(0)={1} {2}", clsid, shellFolder.GetDefaultColumnState(0, out state), state);
                Console.WriteLine("{0}: GetDefaultColumnState(1)={1:X8}", clsid, shellFolder.GetDefaultColumnState(1, out state));
                IEnumIDList list;
                Console.WriteLine("{0}: EnumObjects={1:X8}", clsid, shellFolder.EnumObjects(IntPtr.Zero, 0, out list));
            }

            Console.WriteLine("== regasm /u PelnoNor.dll (登録解除関数)");
            CallRegistrationFunctions(typeof(ComUnregisterFunctionAttribute));
            return 0;
        }

        /// <summary>regasm のように、PelnoNor.dll の各クラスの登録 (解除) 関数をそのクラスで呼ぶ</summary>
        private static void CallRegistrationFunctions(Type attribute)
        {
            foreach (Type type in PelnoNor.GetExportedTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Where(m => m.IsDefined(attribute, false)))
                {
                    method.Invoke(null, new object[] { type });
                    Console.WriteLine("{0}.{1} {2}", type.Name, method.Name, type.GUID.ToString("B"));
                }
            }
        }

        /// <summary>CLSID のクラスを作る (CoCreateInstance の役: 登録されたアセンブリから GUID の一致するクラス)</summary>
        private static object Create(object clsid)
        {
            Guid guid = new Guid((string)clsid);
            return Activator.CreateInstance(PelnoNor.GetExportedTypes().First(t => t.GUID == guid));
        }

        private static string Answer(uint result)
        {
            return result == 6 ? "IDYES" : result == 7 ? "IDNO" : result.ToString();
        }
    }
}
