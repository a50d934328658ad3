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
	[Guid("5FF3FD88-BD1A-4A2C-9B56-43B69EEF8069")]
	public class Dordetia2Auto : IShellIconOverlayIdentifier
	{
		/// <summary>
		/// Called by shell to check if path is member of this overlay identifier.
		/// </summary>
		public int IsMemberOf(string path, uint attributes)
		{
			// Membership is decided by Utils for the AUTO state only.
			Utils obj = new Utils();
			return obj.IsMemberOf(path, (int)eName.AUTO);
		}

		/// <summary>
		/// Called by shell to obtain image index and flags for current icon overlay identifier.
		/// </summary>
		public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
		{
			// The icon file is this assembly itself, so the shell reads icon resources from the
			// DLL.
			string location = Assembly.GetExecutingAssembly().Location;
			Utils utils = new Utils();
			utils.WriteToIntPtr(location, iconFileBuffer, iconFileBufferSize);
			// Index 1 selects the automatic icon within the DLL resources.
			iconIndex = 1;
			// 3 sets ISIOI_ICONFILE and ISIOI_ICONINDEX, so the path and the index are both valid.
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
			// Registry entries are written through the shared ShellExtReg helper.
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
