/*
 * Builds a URL query string from name/value pairs. Each Add URL-encodes both parts and stores them
 * in a sorted dictionary, so ToString emits the pairs ordered by encoded name; for example,
 * Add("b","2").Add("a","1") yields "?a=1&b=2". A repeated name replaces the earlier value, and the
 * Add overloads return the same instance for chaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace weldaVo.Work.Tools
{
    public class WHttpRequestQuery
    {
        /// <summary>
        /// Created by the first Add; null and empty both make ToString return an empty string.
        /// </summary>
        SortedDictionary<string, string> Queries { get; set; }
        public override string ToString()
        {
            if (Queries == null || !Queries.Any())
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            var isFirst = true;
            foreach (var query in Queries)
            {
                // The first pair is preceded by '?' and every later pair by '&'.
                if (isFirst)
                {
                    sb.Append('?');
                    isFirst = false;
                }
                else
                {
                    sb.Append('&');
                }
                sb.AppendFormat("{0}={1}", query.Key, query.Value);
            }
            return sb.ToString();
        }

        public WHttpRequestQuery Add(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            // Empty values are rejected as well, so a parameter is never sent without a value.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");
            }

            // Encoding happens before the duplicate check, so names are compared in their encoded
            // form.
            name = WebUtility.UrlEncode(name);
            value = WebUtility.UrlEncode(value);

            if (Queries == null)
            {
                Queries = new SortedDictionary<string, string>();
            }

            if (Queries.ContainsKey(name))
            {
                Queries[name] = value;
            }
            else
            {
                Queries.Add(name, value);
            }
            return this;
        }

        public WHttpRequestQuery Add(string name, bool value)
        {
            // Booleans are written in lower case, as "true" or "false", unlike bool.ToString's
            // "True" or "False".
            return Add(name, value ? "true" : "false");
        }

        public WHttpRequestQuery Add(string name, int value)
        {
            return Add(name, value.ToString());
        }

        public WHttpRequestQuery Add(IWRestQuery wQuery)
        {
            // Each pair goes through Add, so it is validated and encoded just like a single call.
            if (wQuery != null && wQuery.Any())
            {
                foreach (var pair in wQuery)
                {
                    Add(pair.Key, pair.Value);
                }
            }
            return this;
        }

        public void Clear()
        {
            // Does nothing when Add was never called.
            Queries?.Clear();
        }

        public WHttpRequestQuery Replace(WHttpRequestQuery other)
        {
            // Shares the other instance's dictionary rather than copying it, so a later Add or
            // Clear on either instance affects both.
            Queries = other.Queries;
            return this;
        }
    }
}
