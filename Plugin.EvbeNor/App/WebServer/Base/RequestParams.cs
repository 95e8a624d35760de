/*
 * Splits a request URI into a route and a table of query parameters, then hands out typed values
 * from that table. Parse is the only way to create one, since the constructor is private. Each
 * GetParam overload looks up one key and converts its text, returning the caller's default on any
 * failure. The three EventArgs classes only carry an exception, a message or a parsed
 * RequestParams. Dispose empties and drops the table, so every lookup after it returns its
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Helpers;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    public class ErrorEventArgs
    {
        public Exception Exception { get; set; }
        public string Message { get; set; }
    }

    public class InfoEventArgs
    {
        public string Message { get; set; }
    }

    public class RouteEventArgs
    {
        public RequestParams RequestParams { get; set; }
    }

    public class RequestParams : IDisposable
    {
        private bool _disposedValue;
        public string Route { get; set; }

        /// <summary>
        /// Starts empty, so a URI with no query still gives a usable table in which every lookup
        /// returns its default.
        /// </summary>
        Dictionary<string, string> _paramDict = new Dictionary<string, string>();

        RequestParams(string uri)
        {
            // Route is everything before the first '?', so "/orders?id=5" gives "/orders".
            Route = uri.Split('?')[0];

            if (uri.Split('?').Length <= 1)
                return;

            _paramDict = new Dictionary<string, string>();
            // Only the text between the first and second '?' is read. Each '&'-separated piece is
            // split at its first '=', so "k=a=b" gives key "k" and value "a=b"; pieces with no '='
            // are dropped. A '+' becomes %2B before decoding so it stays a literal plus instead of
            // a space: "t=1+2" gives "1+2". A key that appears twice makes Add throw, so Parse
            // itself fails.
            uri.Split('?')[1]
                .Split('&')
                .Select(i => i.Split(new[] { '=' }, 2))
                .Where(i => i.Length > 1)
                .Select(i => new { key = i[0],value = HttpUtility.UrlDecode(i[1].Replace("+", "%2B"))})
                .ToList()
                .ForEach(i => _paramDict.Add(i.key, i.value));
        }
        /// <summary>
        /// Single throws when the key is missing and Parse throws on bad text; the catch turns both
        /// into defaultValue, so a missing key or "abc" yields the default. The other overloads
        /// follow the same pattern and, with no format provider, parse using the current culture.
        /// </summary>
        public int GetParam(string key, int defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return Int32.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public double GetParam(string key, double defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return Double.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public string GetParam(string key, string defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return item.Value;
            }
            catch
            {
                return defaultValue;
            }
        }
        public bool GetParam(string key, bool defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return Boolean.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public DateTime GetParam(string key, DateTime defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return DateTime.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public DateTimeOffset GetParam(string key, DateTimeOffset defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return DateTimeOffset.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public TimeSpan GetParam(string key, TimeSpan defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return TimeSpan.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public Guid GetParam(string key, Guid defaultValue)
        {
            try
            {
                var item = _paramDict.Single(i => i.Key == key);
                return Guid.Parse(item.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        public static RequestParams Parse(string uri)
        {
            return new RequestParams(uri);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _paramDict.Clear();
                _paramDict = null;
                Route = null;
                _disposedValue = true;
            }
        }

        ~RequestParams()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
