using System;
using System.Threading;
using Polly.Retry;
using RestSharp;

namespace Trunking_Recorder
{
	public static class ProcessUtilities
	{
		public static string GetCurrentDirectory(int processId)
		{
			throw new NotImplementedException();
		}

		// Runs the request synchronously, retried by the policy; the token cancels both the wait and the request
		public static RestResponse ExecuteWithPolicy(RestClient client, RestRequest request, CancellationToken token, RetryPolicy<RestResponse> policy)
		{
			return policy.Execute(ct => client.Execute(request, ct), token);
		}
	}
}
