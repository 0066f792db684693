namespace RalvaNix.Services
{
    public static class BackendAddress
    {
        /// <summary>
        /// The setting RALVANIX_API_URL (an environment variable such as http://127.0.0.1:5080), when set,
        /// replaces the scheme and host of a backend URL; unset, the URL stays as written.
        /// </summary>
        public static string Of(string url)
        {
            string setting = Environment.GetEnvironmentVariable("RALVANIX_API_URL");
            if (string.IsNullOrEmpty(setting))
                return url;

            string host = new Uri(url).GetLeftPart(UriPartial.Authority);
            return setting.TrimEnd('/') + url.Substring(host.Length);
        }
    }
}
