/*
 * Embedded COM interface sitting between IWebBrowser and IWebBrowser2. It adds only a read-only
 * Name property at dispatch ID 0, which DefaultMember also names as the default member.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace SHDocVw
{
		[ComImport]
		[Guid("0002DF05-0000-0000-C000-000000000046")]
		[DefaultMember("Name")]
		[TypeIdentifier]
		public interface IWebBrowserApp : IWebBrowser
		{
			[DispId(0)]
			string Name
			{
				[MethodImpl(MethodImplOptions.InternalCall)]
				[DispId(0)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
			}
		}
}
