namespace PelnoNor
{
	using System;
	using System.Reflection;
	using System.Runtime.InteropServices;

	/// <summary>
	/// ComVisible attribute determines whether a COM client can create instances of .NET for com class, or access a .NET for COM class in some other way.
	/// Guid attribute is used to uniquely identify a .NET for COM class.
	/// </summary>
	[ComVisible(true)]
	[Guid("6f7ed7e1-91a3-4918-b67d-b253d79e061f")]
	public class Dordetia4Unregistered : IShellIconOverlayIdentifier
	{
		/// <summary>
		/// Called by shell to check if path is member of this overlay identifier.
		/// </summary>
		public int IsMemberOf(string path, uint attributes)
		{
			// A new Utils is created per call, so nothing is shared between shell calls.
			// Membership is decided by Utils for the UNREGISTERED state only.
			Utils obj = new Utils();
			return obj.IsMemberOf(path, (int)eName.UNREGISTERED);
		}

		/// <summary>
		/// Called by shell to obtain image index and flags for current icon overlay identifier.
		/// </summary>
		public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
		{
			// The shell is given this assembly's own file as the icon source, so the overlay icons
			// must be resources inside this DLL.
			string location = Assembly.GetExecutingAssembly().Location;
			Utils utils = new Utils();
			// The path is written into the shell-owned buffer, bounded by the size the shell
			// passed in.
			utils.WriteToIntPtr(location, iconFileBuffer, iconFileBufferSize);
			// Index 3 selects the icon for the unregistered state. Each overlay class uses its own
			// index from 0 to 3.
			iconIndex = 3;
			// 3 combines ISIOI_ICONFILE (1) and ISIOI_ICONINDEX (2): both the file path and the
			// index are valid.
			flags = 3u;
			return ConstValues.S_OK;
		}

		/// <summary>
		/// This method is called directly by Shell. Specifies priority of this Icon Overlay.
		/// </summary>
		public int GetPriority(out int priority)
		{
			// Priority 0 is the highest the shell accepts. All four overlay classes report the
			// same value.
			priority = 0;
			return ConstValues.S_OK;
		}

		/// <summary>
		/// This method is called when the assembly is registered for COM.
		/// This method adds entry keys in the Windows Registry for the component.
		/// </summary>
		[ComRegisterFunction]
		public static void Register(Type t)
		{
			// Registration is shared across overlay classes through ShellExtReg, keyed by the type
			// passed in.
			ShellExtReg.Register(t);
		}

		/// <summary>
		/// This method is called when the assembly is unregistered from COM.
		/// This method removes entry keys from the Windows Registry for the component.
		/// </summary>
		[ComUnregisterFunction]
		public static void Unregister(Type t)
		{
			ShellExtReg.Unregister(t);
		}
	}
}
