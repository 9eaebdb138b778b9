/*
 * Sends HTTPS GET requests to scripts under Helpers.Settings.Host and SubHost and returns each
 * response body as a string. Each public method builds a query string from the stored UID, and
 * most also add SID, then hands it to HttpRequest. HttpRequest turns any failure into an empty
 * string, so callers test for "" rather than catching exceptions.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.IO;

namespace CYTATOR
{
    public class Cloud
    {
        async Task<string> HttpRequest (string url)
        {
            string s;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
                // Task.Factory.FromAsync wraps the Begin/End pair in an awaitable Task; a
                // non-success HTTP status makes EndGetResponse throw a WebException, which lands
                // in the catch below.
                HttpWebResponse httpWebResponse = (HttpWebResponse)await Task.Factory.FromAsync<WebResponse>(
                    httpWebRequest.BeginGetResponse, httpWebRequest.EndGetResponse, null);

                using (Stream stream = httpWebResponse.GetResponseStream())
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    s = await streamReader.ReadToEndAsync();
                }
            }

            catch (Exception e)
            {
                // A malformed URL, network error or error status all end here, so "" is the only
                // failure signal callers get.
                s = "";
            }

            return s;
        }


        /// <summary>
        /// Sends the caller's URL unchanged, so the caller must give a complete, already-encoded
        /// address.
        /// </summary>
        public async Task<string> SendURL(string urlStr)
        {
            try
            {
                return await HttpRequest(urlStr);
            }
            catch (Exception e)
            {
                return "";
            }
        }

		/// <summary>
		/// GetHash is inserted into the script name before ".php", and code is sent as the hash
		/// parameter.
		/// </summary>
		public async Task<string> IoTDeleteRegistration (string code)
        {
            try
            {
                return await HttpRequest("https://" + Helpers.Settings.Host + "/" + Helpers.Settings.SubHost +
                    "/delete-registration" + Helpers.Settings.GetHash + ".php?uid=" + Helpers.Settings.UID + "&sid=" + Helpers.Settings.SID +
                    "&hash=" + code);
            }

            catch (Exception e)
            {
                return "";
            }
		}

		public async Task<string> IoTGetData ()
		{
			try {
                return await HttpRequest("https://" + Helpers.Settings.Host + "/" + Helpers.Settings.SubHost +
                    "/get-cloud-data" + Helpers.Settings.GetHash + ".php?uid=" + Helpers.Settings.UID + "&sid=" + Helpers.Settings.SID);
			}

			catch (Exception e) {
				return "";
			}
		}

		public async Task<string> IoTGetRegistration ()
		{
			try {
                // Unlike the other requests this one sends only uid, with no sid.
                string urlStr = "https://" + Helpers.Settings.Host + "/" + Helpers.Settings.SubHost + "/" +
                                  "get-registration.php?uid=" + Helpers.Settings.UID;

				return await HttpRequest(urlStr);
			}

			catch (Exception e) {
				return "";
			}
		}

		/// <summary>
		/// controlStr is appended as is, so it must begin with "&amp;" and already be URL-encoded.
		/// </summary>
		public async Task<string> IoTSendControl (string controlStr)
        {
            try
            {
                return await HttpRequest("https://" + Helpers.Settings.Host + "/" + Helpers.Settings.SubHost +
                    "/set-device-control.php?uid=" + Helpers.Settings.UID + "&sid=" + Helpers.Settings.SID + controlStr);
            }

			catch (Exception e) {
				return "";
			}
		}

		/// <summary>
		/// registrationStr is appended unescaped after sid, so it must supply its own leading
		/// "&amp;" for each extra parameter.
		/// </summary>
		public async Task<string> IoTRegister (string registrationStr)
		{
			try {
                return await HttpRequest("https://" + Helpers.Settings.Host + "/" + Helpers.Settings.SubHost +
                    "/register.php?uid=" + Helpers.Settings.UID + "&sid=" + Helpers.Settings.SID +
                    registrationStr);
			}

			catch (Exception e) {
				return "";
			}
		}

		public async Task<string> IoTGetVerificationCode (string registrationStr)
		{
			try {
                return await HttpRequest("https://" + Helpers.Settings.Host + "/" + Helpers.Settings.SubHost +
                    "/get-verification-code.php?uid=" + Helpers.Settings.UID + "&sid=" + Helpers.Settings.SID +
				    registrationStr);
			}

			catch (Exception e) {
				return "";
			}
		}

    }
}
