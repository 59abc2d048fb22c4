using System;
using System.Collections.Specialized;
using System.Web;

namespace JallaBex.Support
{
	public static class UriExtensions
	{
		/// <summary>
		/// Appends the parameter even when the name already exists, which makes it a repeated key.
		/// A null value throws when ToString is called.
		/// </summary>
		public static Uri AddQueryParameter(this Uri uri, string name, object value)
		{
			var collection = HttpUtility.ParseQueryString(uri.Query);
			collection.Add(name, value.ToString());

			var builder = new UriBuilder(uri)
			{
				Query = collection.ToString()
			};
			return builder.Uri;
		}


		public static string GetQueryParameter(this Uri uri, string name)
		{
			NameValueCollection collection = HttpUtility.ParseQueryString(uri.Query);
			return collection.Get(name);
		}

		/// <summary>
		/// Get the second-level domain of a fully qualified domain ("This is the second-level domain. It is the technical address of a website!").
		/// </summary>
		/// <param name="uri"><seealso cref="Uri"/> to get the 2nd-level domain from.</param>
		/// <returns>The second-level domain of the URI. For instance <see cref="Uri"/> https://www.google.com/path would return "google".</returns>
		public static string GetSecondLevelDomain(this Uri uri)
		{
			if (uri == null)
			{
				return null;
			}

			var split = uri.Host.Split('.');
			if (split.Length < 2)
			{
				throw new ArgumentException("Invalid host!");
			}
			return split[split.Length - 2];
		}
	}
}
