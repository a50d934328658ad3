/*
 * Declares the embedded COM web browser interface on top of IWebBrowserApp. It adds Navigate and
 * LocationURL and redeclares Quit, Name, HWND and FullName with their dispatch IDs.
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
	[Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
	[DefaultMember("Name")]
	[TypeIdentifier]
	public interface IWebBrowser2 : IWebBrowserApp
	{
		/// <summary>
		/// Only URL is required, as a BSTR; Flags, TargetFrameName, PostData and Headers are
		/// optional VARIANTs passed by reference.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(104)]
		void Navigate([MarshalAs(UnmanagedType.BStr)] [In] string URL, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] ref object Flags, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] ref object PostData, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] ref object Headers);

		[DispId(211)]
		string LocationURL
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(211)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// new hides the same-named member inherited through IWebBrowserApp or IWebBrowser, so a
		/// call through an IWebBrowser2 reference binds to this declaration and its DispId.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(300)]
		new void Quit();

		[DispId(0)]
		new string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// The window handle comes back as a 32-bit int under dispatch ID -515.
		/// </summary>
		[DispId(-515)]
		new int HWND
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(-515)]
			get;
		}

		[DispId(400)]
		new string FullName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(400)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
}
