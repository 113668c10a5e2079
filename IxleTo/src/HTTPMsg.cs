/*
 * Holds shared HTTP constants and a base message type that finds the end of the header block in a
 * raw byte buffer and parses it into a first line plus a case-insensitive field table. Parse
 * searches the first length bytes for CRLFCRLF with Indexing.IndexOf, records where the body
 * starts and sets GotHeader. Because of that flag, a second Parse on the same object fails until
 * clear resets it. Clone copies another message's state into this one, and GetEnumerator exposes
 * the fields as DictionaryEntry pairs.
 */
using System;
using System.Net;
using System.Collections;
using System.Text;
using System.IO;


namespace IxleTo
{
    public static class HTTP
    {
        public static readonly Hashtable MimeTypes;

        public static readonly Encoding Charset = Encoding.UTF8;

        /// <summary>
        /// Method names match case-sensitively, while URIs and header names and values compare
        /// ignoring case; HeaderFieldNameComparer is the comparer the header table is built with.
        /// </summary>
        public static readonly StringComparison HeaderMethodNameComparison = StringComparison.Ordinal;
        public static readonly StringComparison HeaderURIComparison = StringComparison.OrdinalIgnoreCase;
        public static readonly StringComparer HeaderFieldNameComparer = StringComparer.OrdinalIgnoreCase;
        public static readonly StringComparison HeaderFieldNameComparison = StringComparison.OrdinalIgnoreCase;
        public static readonly StringComparison HeaderFieldValueComparison = StringComparison.OrdinalIgnoreCase;
        public static readonly Version ServerHttpVersion = HttpVersion.Version11;

        /// <summary>
        /// The 4-byte CRLFCRLF that ends HTTP headers on every platform.
        /// </summary>
        public static readonly byte[] HeaderTerminator =
            Charset.GetBytes("\r\n\r\n");

        public static readonly byte[] _100ContinueRespond;

        public static class Method
        {
            public const String Connect = "CONNECT";
            public const String Get = "GET";
            public const String Head = "HEAD";
            public const String Options = "OPTIONS";
            public const String Post = "POST";
            public const String Put = "PUT";
        }

        public static readonly char URL_QUERY_SEPARATOR = '?';
        public static readonly char[] SplitByQuestionMarkChar = new char[] { URL_QUERY_SEPARATOR };

        public static bool IsMethodSupported(string http_method, bool compare_first_4_chars_only)
        {
            if (!compare_first_4_chars_only)
                return http_method.Equals(Method.Get, HeaderMethodNameComparison) ||
                       http_method.Equals(Method.Post, HeaderMethodNameComparison) ||
                       http_method.Equals(Method.Options, HeaderMethodNameComparison) ||
                       http_method.Equals(Method.Connect, HeaderMethodNameComparison);

            // In this mode the input must be exactly a four-character prefix: "GET ", "POST",
            // "OPTI" or "CONN". A full "OPTIONS" returns false here. HEAD and PUT are rejected in
            // both modes.
            return http_method.Equals(Method.Get + ' ', HeaderMethodNameComparison) ||
                   http_method.Equals(Method.Post, HeaderMethodNameComparison) ||
                   http_method.Equals(Method.Options.Substring(0, 4), HeaderMethodNameComparison) ||
                   http_method.Equals(Method.Connect.Substring(0, 4), HeaderMethodNameComparison);
        }

        public static readonly DateTime INVALID_DATE_TIME = new DateTime();
        
        /// <summary>
        /// Integer division truncates: 128 * 1024 * 30 = 3932160, and dividing by 100 gives 39321
        /// bytes, so MSG_MAX_SIZE_BYTES is 78642.
        /// </summary>
        public static readonly int MSG_HEADER_MAX_SIZE_BYTES = 128 * 1024 * 30 / 100; // 30% of 128 KB
        public static readonly int MSG_PAYLOAD_MAX_SIZE_BYTES = 128 * 1024 * 30 / 100; // 30% of 128 KB
        public static readonly int MSG_MAX_SIZE_BYTES = MSG_HEADER_MAX_SIZE_BYTES + MSG_PAYLOAD_MAX_SIZE_BYTES; // 60% of 128 KB

        public enum ParseStatus
        {
            Succeeded,
            IncompleteHeader,
            IncompleteData,
            Expect100Continue,
            Failed,
        }
    }

    public abstract class HttpMsg : IEnumerable
    {
        /// <summary>
        /// Offset of the first body byte, which is the terminator position plus 4; it is -1 until a
        /// header is found.
        /// </summary>
        public int EndOfHeaderPos = -1; // 0-based
        public bool GotHeader = false;
        protected string FirstLine = string.Empty;
        public Version ProtocolVersion;
        /// <summary>
        /// Because the comparer ignores case, "Host" and "host" address one entry, and a later
        /// duplicate field overwrites the earlier one.
        /// </summary>
        protected Hashtable Headers = new Hashtable(HTTP.HeaderFieldNameComparer);
        public CookieCollection Cookies = new CookieCollection();

        public byte[] RawContent;

        public string this[String key]
        {
            // Returns null for an absent field; setting a value replaces any existing one.
            get { return (String) Headers[key]; }
            set { Headers[key] = value; }
        }

        protected void Clone(HttpMsg other)
        {
            EndOfHeaderPos = other.EndOfHeaderPos;
            GotHeader = other.GotHeader;
            FirstLine = other.FirstLine;
            // Requires other.ProtocolVersion to be non-null; ToString(2) keeps only major and
            // minor, so build and revision are dropped.
            ProtocolVersion = new Version(other.ProtocolVersion.ToString(2));
            if (other.Cookies != null)
                Cookies.Add(other.Cookies);
            if (other.RawContent != null)
            {
                RawContent = new byte[other.RawContent.Length];
                // The body is copied into a new array, so later changes to either message's bytes
                // leave the other unaffected.
                Buffer.BlockCopy(other.RawContent, 0, RawContent, 0, other.RawContent.Length);
            }

            foreach (DictionaryEntry entry in other.Headers)
                Headers[entry.Key] = entry.Value;
        }

        protected void clear()
        {
            EndOfHeaderPos = -1;
            GotHeader = false;
            FirstLine = string.Empty;
            ProtocolVersion = null;
            RawContent = null;
            Headers.Clear();

            // A non-empty collection is replaced rather than cleared, so a reference held
            // elsewhere keeps its cookies; an empty one is reused.
            if (Cookies.Count > 0)
                Cookies = new CookieCollection();
        }

        public IEnumerator GetEnumerator()
        {
            foreach (DictionaryEntry entry in Headers)
                yield return entry;
        }

        public virtual HTTP.ParseStatus Parse(byte[] buffer, int length, bool secured, out string error)
        {
            error = null;
            if (GotHeader)
            {
                error = "Internal gateway error";
                return HTTP.ParseStatus.Failed;
            }

            int? index = null;
            // find the blank line that ends the HTTP + headers
            if (GotHeader == false)
            {
                index = Indexing.IndexOf(buffer, HTTP.HeaderTerminator, 0, length);
                // IndexOf returns -1 when the terminator is absent, and an index of 0, meaning the
                // buffer starts with CRLFCRLF, is also treated as incomplete.
                if (index == null || index <= 0)
                    return HTTP.ParseStatus.IncompleteHeader;
            }

            GotHeader = true;
            // Example: for "GET / HTTP/1.1\r\nHost: a\r\n\r\n" the terminator starts at 23, so
            // EndOfHeaderPos is 27, which is the whole 27-byte length when there is no body.
            EndOfHeaderPos = index.Value + HTTP.HeaderTerminator.Length;

    
            try
            {
                string line;
                string hdrFieldName = string.Empty;
                using (var reader = new StringReader(HTTP.Charset.GetString(buffer, 0, index.Value)))
                {
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        if (string.IsNullOrEmpty(FirstLine))
                        {
                            FirstLine = line;
                            continue;
                        }
                        // A tab-led line continues the previous field, with its trimmed text
                        // appended without a separator, so "a" followed by "\tb" yields "ab".
                        if (line.StartsWith("\t") && !string.IsNullOrEmpty(hdrFieldName))
                        {
                            string hdrFieldValue = this[hdrFieldName];
                            this[hdrFieldName] = hdrFieldValue + line.Trim();
                        }
                        else
                        {
                            // A line with no colon gives -1 here, and Substring(0, -1) throws,
                            // which the catch turns into Failed.
                            int colon_index = line.IndexOf(':');
                            string fieldName = line.Substring(0, colon_index);
                            if (!string.IsNullOrEmpty(fieldName))
                                fieldName = fieldName.Trim();
                            string fieldValue = line.Substring(colon_index + 1);
                            // Only leading spaces are removed, so "Name: value " stores "value "
                            // and leading tabs stay.
                            if (!string.IsNullOrEmpty(fieldValue))
                                fieldValue = fieldValue.TrimStart(' ');

                            // A name that is empty after trimming, as in ": x", is skipped and
                            // cannot receive continuation lines.
                            if (!string.IsNullOrEmpty(fieldName))
                            {
                                this[fieldName] = fieldValue;
                                hdrFieldName = fieldName;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Parser failed : " + ESGConnection.FullMessage(ex);
                return HTTP.ParseStatus.Failed;
            }
            return HTTP.ParseStatus.Succeeded;
        }


    }
}
