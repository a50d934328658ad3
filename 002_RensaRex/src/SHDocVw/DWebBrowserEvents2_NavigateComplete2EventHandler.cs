/*
 * Embedded COM event delegate for NavigateComplete2. The handler gets the browser object marshaled
 * as IDispatch and the URL as a by-reference VARIANT, matched to the interop type through
 * TypeIdentifier.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace SHDocVw
{
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler")]
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler([In] [MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] [MarshalAs(UnmanagedType.Struct)] ref object URL);
}
