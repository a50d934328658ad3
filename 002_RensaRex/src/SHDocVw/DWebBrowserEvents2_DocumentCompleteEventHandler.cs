/*
 * Embedded COM event delegate for the browser's DocumentComplete event. It receives the
 * originating object as IDispatch and the URL as a VARIANT passed by reference.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace SHDocVw
{
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler")]
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler([In] [MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] [MarshalAs(UnmanagedType.Struct)] ref object URL);
}
