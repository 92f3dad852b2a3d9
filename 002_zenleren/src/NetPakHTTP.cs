using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using fi.zenleren.EMVLumoErrors;

/// <summary>
/// The HTTP client of the payment host and the parameter download server (DLF). Requests are
/// form posts of the caller's values; a download is a GET of the file, answered 200 with the file,
/// or 304 when the copy whose MD5 is sent is current. A failed request is reported to the error
/// listeners and answered with null (bytes), an empty string or NoResponse.
/// </summary>
internal sealed class NetPakHTTP
{
	internal enum NetPakDataFile { BatchAID, BatchBIN, BatchPublicKeys, BatchHotcardList, BatchTranslation }
	internal enum NetPakGetDLFResponse { OK, OkUpToDate, NoResponse }
	internal enum NetPakBatchDataTypes { SETTLEMENT }
	internal delegate void StatusUpdateHandler(int statusCode, string statusInfo);

	public event ErrorMessageEventHandler HasErrorMessage;
	public event StatusUpdateHandler OnStatusUpdateReceived;

	/// <summary>Use the system's default credentials with the proxy.</summary>
	public bool HTTPProxyAuthentication { get; set; }
	public byte[] NetPakDLFData { get; set; }

	private byte[] Post(string url, NameValueCollection values)
	{
		try
		{
			using (WebClient client = new WebClient())
			{
				if (HTTPProxyAuthentication && client.Proxy != null) client.Proxy.Credentials = CredentialCache.DefaultCredentials;
				if (OnStatusUpdateReceived != null) OnStatusUpdateReceived(0, "POST " + url);
				return client.UploadValues(url, values);
			}
		}
		catch (Exception ex)
		{
			if (HasErrorMessage != null) HasErrorMessage("NetPakHTTP", "SendHTTPOnlineRequest", ex.Message);
			return null;
		}
	}

	private string PostText(string url, NameValueCollection values)
	{
		byte[] response = Post(url, values);
		return response == null ? string.Empty : Encoding.ASCII.GetString(response);
	}

	/// <summary>An authorization or advice message (hex) to the host; the answer is the host's bytes.</summary>
	public byte[] SendHTTPOnlineRequest(string url, string token, string macKey, string posId, string deviceKey, string data, int build)
	{
		return Post(url, new NameValueCollection { { "token", token }, { "mac", macKey }, { "pos", posId }, { "device", deviceKey }, { "data", data }, { "build", build.ToString() } });
	}

	/// <summary>Locks the batches of the day.</summary>
	public string SendHTTPOnlineRequest(string url, string merchantId, string posId, string deviceKey, string timestamp, bool lockBatches)
	{
		return PostText(url, new NameValueCollection { { "merchant", merchantId }, { "pos", posId }, { "device", deviceKey }, { "timestamp", timestamp }, { "lock", lockBatches ? "1" : "0" } });
	}

	/// <summary>Asks for the report.</summary>
	public byte[] SendHTTPOnlineRequest(string url, string merchantId, string posId, string deviceKey)
	{
		return Post(url, new NameValueCollection { { "merchant", merchantId }, { "pos", posId }, { "device", deviceKey } });
	}

	/// <summary>Asks the host for a transaction by its session id.</summary>
	public string SendHTTPOnlineRequest(string url, string merchantId, string posId, string deviceKey, string sessionId)
	{
		return PostText(url, new NameValueCollection { { "merchant", merchantId }, { "pos", posId }, { "device", deviceKey }, { "session", sessionId } });
	}

	/// <summary>Sends a batch of stored transactions.</summary>
	public string SendHTTPOnlineRequest(string url, string merchantId, string bankId, string batchKind, string posId, string deviceKey, NetPakBatchDataTypes type, string batch)
	{
		return PostText(url, new NameValueCollection { { "merchant", merchantId }, { "bank", bankId }, { "kind", batchKind }, { "pos", posId }, { "device", deviceKey }, { "type", type.ToString() }, { "batch", batch } });
	}

	public NetPakGetDLFResponse NetPakGetDLFData(string address, NetPakDataFile file, string md5)
	{
		return NetPakGetDLFData(address, file.ToString(), md5, true);
	}

	public NetPakGetDLFResponse NetPakGetDLFData(string address, string fileName, string md5, bool binary)
	{
		NetPakDLFData = null;
		try
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address.TrimEnd('/') + "/" + Uri.EscapeDataString(fileName) + "?md5=" + md5 + "&binary=" + (binary ? "1" : "0"));
			if (HTTPProxyAuthentication && request.Proxy != null) request.Proxy.Credentials = CredentialCache.DefaultCredentials;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			using (System.IO.MemoryStream data = new System.IO.MemoryStream())
			{
				response.GetResponseStream().CopyTo(data);
				NetPakDLFData = data.ToArray();
				return NetPakGetDLFResponse.OK;
			}
		}
		catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotModified)
		{
			return NetPakGetDLFResponse.OkUpToDate;
		}
		catch (Exception ex)
		{
			if (HasErrorMessage != null) HasErrorMessage("NetPakHTTP", "NetPakGetDLFData", ex.Message);
			return NetPakGetDLFResponse.NoResponse;
		}
	}
}
