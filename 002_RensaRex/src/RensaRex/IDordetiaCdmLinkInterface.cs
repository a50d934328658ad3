/*
 * WCF service contract with two operations, Sync and Download, each taking a path string and
 * returning a DordetiaCdmLinkMessage.
 */
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace RensaRex
{
	[global::System.ServiceModel.ServiceContract]
	public interface IDordetiaCdmLinkInterface
	{
		[OperationContract]
		DordetiaCdmLinkMessage Sync(string path);

		[OperationContract]
		DordetiaCdmLinkMessage Download(string path);
	}
}
