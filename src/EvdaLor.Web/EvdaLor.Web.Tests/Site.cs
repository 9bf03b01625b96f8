using System;
using System.Net;
using System.Net.Http;

namespace EvdaLor.Web.Tests
{
	// The site as host/start serves it, through one client that keeps the session cookie.
	public static class Site
	{
		/// <summary>
		/// Static, so all tests share one cookie container and one server session, where earlier
		/// requests leave dialog settings.
		/// </summary>
		public static HttpClient Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
			{ BaseAddress = new Uri("http://127.0.0.1:8080/") };

		public static string Get(string url)
		{
			return Client.GetStringAsync(url).Result;
		}

		public static string Post(string url, HttpContent content)
		{
			return Client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
		}
	}
}
