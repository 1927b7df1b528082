/*
 * Treats a response as failed when it is null, or when no HTTP status arrived and the transport
 * reported an error, a timeout or a classified failover failure.
 */
using Clients.SailPlay.Helpers;
using RestSharp;

namespace Plugin.App.Extensions
{
	public static class RestResponseExtensions
	{
		public static bool IsRequestFailed(this RestResponse? response)
		{
			if (response == null)
			{
				return true;
			}

			// Any non-zero status code, including server errors, never counts as failed here.
			return (response.StatusCode == 0
					&& ((response.ResponseStatus == ResponseStatus.Error) ||
						(response.ResponseStatus == ResponseStatus.TimedOut) ||
						SailPlayFailoverClassifier.TryClassifyFailure(response, out _)));
		}
	}
}
