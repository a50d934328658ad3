/*
 * Turns an object ACL reply into one Owner and one Grant object. The shared base constructor calls
 * BindResponseBody only when the XML root is not Error. It catches any exception the method throws
 * and marks the whole reply as malformed. Owner and Grant are plain holders, filled once through
 * their constructors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;

namespace RensaRex
{
	public class GetObjectAclResponse : DordetiaResponseBase
	{
		protected Owner owner;
		protected Grant grant;

		public Owner OwnerValue
		{
			get
			{
				return owner;
			}
		}

		public Grant GrantValue
		{
			get
			{
				return grant;
			}
		}

		public override bool IsBinaryBody { get { return false; } }

		public GetObjectAclResponse(HttpWebResponse response) 
			: base(response)
		{
		}

		protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
			nsmgr.AddNamespace("ns", xml.DocumentElement.NamespaceURI);

			// The ID of both Owner and Grant is always left empty. Only display names and
			// permissions are read from the XML.
			string id = String.Empty;
			// If the DisplayName node is missing, SelectSingleNode returns null and the .Value
			// access throws, which fails the whole bind.
			string displayName = xml.SelectSingleNode("/ns:AccessControlPolicy/ns:Owner/ns:DisplayName/text()", nsmgr).Value;
			
			owner = new Owner(id, displayName);

			id = String.Empty;
			XmlNodeList grantList = xml.SelectNodes("/ns:AccessControlPolicy/ns:AccessControlList/ns:Grant", nsmgr);
			List<DordetiaPermissionType> permissionList = new List<DordetiaPermissionType>();

			// Each iteration overwrites displayName, so the single Grant built after the loop
			// holds the last Grant element's display name and every element's permission in
			// document order. With no Grant elements it holds the owner's display name and an
			// empty list.
			foreach (XmlNode grant in grantList)
			{
				displayName = grant.SelectSingleNode("ns:Grantee/ns:DisplayName/text()", nsmgr).Value;
				string permission = grant.SelectSingleNode("ns:Permission/text()", nsmgr).Value;

				// A permission string that is not a DordetiaPermissionType member throws and the
				// whole reply is treated as malformed.
				permissionList.Add((DordetiaPermissionType) Enum.Parse(typeof(DordetiaPermissionType), permission));
			}

			this.grant = new Grant(id, displayName, permissionList);
		}

		public class Owner
		{
			private string id;
			private string displayName;

			public string ID
			{
				get
				{
					return id;
				}
			}

			public string DisplayName
			{
				get
				{
					return displayName;
				}
			}

			public Owner(string id, string displayName)
			{
				this.id = id;
				this.displayName = displayName;
			}
		}

		public class Grant
		{
			private string id;
			private string displayName;
			private List<DordetiaPermissionType> permissionList;

			public string ID
			{
				get
				{
					return id;
				}
			}

			public string DisplayName
			{
				get
				{
					return displayName;
				}
			}

			public List<DordetiaPermissionType> PermissionList
			{
				get
				{
					return permissionList;
				}
			}

			public Grant(string id, string displayName, List<DordetiaPermissionType> permissionList)
			{
				this.id = id;
				this.displayName = displayName;
				this.permissionList = permissionList;
			}
		}
	}
}
