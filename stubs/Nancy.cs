// Stand-in for Nancy.Helpers.HttpUtility (Nancy is not served here): hands on to System.Net.WebUtility.
namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlDecode(string value) => System.Net.WebUtility.UrlDecode(value);
    }
}
