/*
 * Embedded COM delegate for the shell windows' WindowRegistered event; the handler receives the
 * registered window's int cookie.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace SHDocVw
{
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DShellWindowsEvents_WindowRegisteredEventHandler")]
	public delegate void DShellWindowsEvents_WindowRegisteredEventHandler([In] int lCookie);
}
