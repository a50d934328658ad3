using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PelnoNor
{


	/// <summary>
	/// Represents the definition of an menu item that will be shown in the context popup from explorer.
	/// </summary>
	public class DordetiaMenuItem
	{
		/// <summary>
		/// Name is the one to be displayed in the menu.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Id is the one that will be retrieve when invoking the command.
		/// </summary>
		public uint Id { get; set; }
		/// <summary>
		/// Represent the index of the item in the context menu.
		/// </summary>
		public uint Index { get; set; }
		/// <summary>
		/// Defines the state of the menu-item.
		/// </summary>
		public bool Disabled { get; set; }
		/// <summary>
		/// Represents the icon on the left of the item menu.
		/// </summary>
		public Bitmap Icon { get; set; }
		/// <summary>
		/// Defines the type of entry in a context popup menu.
		/// </summary>
		public bool IsSeparator { get; set; }

		/// <summary>
		/// Initalizes an instance of DordetiaMenuItem.
		/// </summary>
		/// <param name="name">Name to be displayed in the menu.</param>
		/// <param name="id">Id to be retrived when invoking the command.</param>
		/// <param name="index">Position of the item in the context menu.</param>
		/// <param name="disabled">Defines the state of the menu-item.</param>
		/// <param name="icon">Icon on the left of the item menu.</param>
		/// <param name="isSeparator">Defines the type of entry in a context popup menu.</param>
		public DordetiaMenuItem(string name, uint id, uint index, bool disabled, Bitmap icon, bool isSeparator)
		{
			Name = name;
			Id = id;
			Index = index;
			Disabled = disabled;
			Icon = icon;
			IsSeparator = isSeparator;
		}

		/// <summary>
		/// Builds the Win32 MENUITEMINFO for this item. A separator sets only the type, and any
		/// other item sets its id, text, state and optional bitmap.
		/// </summary>
		internal MENUITEMINFO MakeMenuItemInfo()
		{
			MENUITEMINFO mii = new MENUITEMINFO();
			// Win32 reads cbSize to tell which structure layout it was given, so this must be set
			// before the struct is passed.
			mii.cbSize = (uint)Marshal.SizeOf(mii);
			if (!IsSeparator)
			{
				// MIIM_BITMAP is included only when an icon exists, so hbmpItem is read only then.
				mii.fMask = MIIM.MIIM_FTYPE | MIIM.MIIM_STRING | MIIM.MIIM_ID | MIIM.MIIM_STATE | (Icon != null ? MIIM.MIIM_BITMAP : 0);
				mii.wID = Id;
				mii.fType = MFT.MFT_STRING;
				mii.dwTypeData = Name;
				mii.fState = (Disabled ? MFS.MFS_DISABLED : MFS.MFS_ENABLED);
				// GetHbitmap creates a new GDI bitmap on every call, and the caller of this method
				// receives that handle.
				mii.hbmpItem = Icon != null ? Icon.GetHbitmap() : IntPtr.Zero;
			}
			else
			{
				// A separator needs only its type. Id, text and state are left unset because the
				// mask does not include them.
				mii.fMask = MIIM.MIIM_FTYPE;
				mii.fType = MFT.MFT_SEPARATOR;
			}
			return mii;
		}
	}
}
