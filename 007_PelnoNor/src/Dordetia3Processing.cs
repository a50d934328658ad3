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
	[Guid("AB307A6A-226D-4022-B852-F2D0A6D5E538")]
	public class Dordetia3Processing : IShellIconOverlayIdentifier
	{
		/// <summary>
		/// Called by shell to check if path is member of this overlay identifier.
		/// </summary>
		public int IsMemberOf(string path, uint attributes)
		{
			// Membership is decided by Utils for the PROCESSING state only.
			Utils obj = new Utils();
			return obj.IsMemberOf(path, (int)eName.PROCESSING);
		}

		/// <summary>
		/// Called by shell to obtain image index and flags for current icon overlay identifier.
		/// </summary>
		public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
		{
			// The shell loads overlay icons from this assembly's file, so the icon resources must
			// live in this DLL.
			string location = Assembly.GetExecutingAssembly().Location;
			Utils utils = new Utils();
			utils.WriteToIntPtr(location, iconFileBuffer, iconFileBufferSize);
			// Index 2 selects the processing icon. It must match the icon order in the DLL
			// resources.
			iconIndex = 2;
			// 3 means ISIOI_ICONFILE | ISIOI_ICONINDEX, so the shell uses both the path and the
			// index.
			flags = 3u;
			return ConstValues.S_OK;
		}

		/// <summary>
		/// This method is called directly by Shell. Specifies priority of this Icon Overlay.
		/// </summary>
		public int GetPriority(out int priority)
		{
			// 0 is the highest overlay priority, the same as the other Dordetia overlays.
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
			// Writes the registry entries the shell reads to find this overlay handler.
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
