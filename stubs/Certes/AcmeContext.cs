// Stand-in for the Certes ACME client library (not served here), written from the project's callers only.
// The ACME certificate authority cannot be reached from here: every call reports that.
using System;

namespace Certes
{
	public class AcmeContext
	{
		public AcmeContext(Uri directoryUri)
		{
			throw new NotImplementedException();
		}
	}
}
