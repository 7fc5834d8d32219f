/*
 * Translates between the Hpc Web Service's HTTP exchanges and .NET objects, using
 * DataContractSerializer for the XML bodies in both directions. ReadCollectionWithContinuation
 * drives the main path: it builds GET requests through RequestFactory.CreateRequest, checks each
 * status with HandleAnyHttpErrors, and sends every exception to HandleException, which always ends
 * in a throw. Read disposes the stream it is given, so each response body can be read only once.
 * List-valued properties travel as one comma-separated string, converted by
 * StringPropToStringCollection and StringCollectionToStringProp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Authentication;
using Microsoft.Hpc.Scheduler;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Reads and writes the Hpc Web Service's XML bodies and turns its errors into exceptions.
    /// </summary>
    public static class HttpUtils
    {
        /// <summary>
        /// Response header that holds the query id of the next page of a collection; it is absent
        /// on the last page.
        /// </summary>
        public const string ContinuationHeader = "x-ms-continuation-QueryId";

        /// <summary>
        /// Any status outside 200–299 closes the response and then throws a WebException such as
        /// "404: Not Found"; the error body is not read here.
        /// </summary>
        public static void HandleAnyHttpErrors(HttpWebResponse response)
        {
            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
            {
                response.Close();
                throw new WebException(String.Format("{0}: {1}", (int)response.StatusCode, response.StatusDescription));
            }
        }

        /// <summary>
        /// Rethrows x, with the web service's fault message when the response carries one. A
        /// 401 drops the stored credentials of the current cluster.
        /// </summary>
        public static void HandleException(Exception x)
        {
            WebException webException = x as WebException;
            HttpWebResponse response = webException == null ? null : webException.Response as HttpWebResponse;
            // Exceptions that are not web errors, and web errors with no HTTP response such as a
            // failed connection, are rethrown unchanged.
            if (response == null)
            {
                throw x;
            }

            // On a 401 the body is never parsed; the original exception becomes the inner
            // exception of the InvalidCredentialException.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Scheduler.RemoveCurrentCredentials();
                response.Close();
                throw new InvalidCredentialException("The Hpc Web Service refused the credentials.", x);
            }

            HpcWebServiceFault fault;
            // A body that does not deserialize as a fault rethrows the original exception, and the
            // finally block closes the response on both paths.
            try
            {
                fault = (HpcWebServiceFault)Read(typeof(HpcWebServiceFault), response.GetResponseStream());
            }
            catch (SerializationException)
            {
                throw x;
            }
            finally
            {
                response.Close();
            }

            // With fault code 404 and message "Job 7 does not exist.", this gives "Hpc Web Service
            // fault 404: Job 7 does not exist.".
            throw new WebException(String.Format("Hpc Web Service fault {0}: {1}", fault.Code, fault.Message), x);
        }

        public static int GetIntResponse(HttpWebResponse response)
        {
            // Read disposes the response stream but leaves the response itself to the caller.
            return (int)Read(typeof(int), response.GetResponseStream());
        }

        public static RestProp[] GetRestPropsResponse(Stream stream)
        {
            return (RestProp[])Read(typeof(RestProp[]), stream);
        }

        /// <summary>
        /// Reads every page of a collection, asking for the next page by the query id that each
        /// response names.
        /// </summary>
        public static RestRow[] ReadCollectionWithContinuation(string uri, string parameters)
        {
            // A null queryId marks the first request, which carries the parameters exactly as
            // given.
            List<RestRow> rows = new List<RestRow>();
            string queryId = null;
            try
            {
                do
                {
                    string query = parameters;
                    if (queryId != null)
                    {
                        // Example: parameters "?Properties=Name" with queryId "2" give
                        // "?Properties=Name&QueryId=2", and empty parameters give "?QueryId=2".
                        query += (String.IsNullOrEmpty(query) ? "?" : "&") + "QueryId=" + Uri.EscapeDataString(queryId);
                    }

                    HttpWebRequest request = RequestFactory.CreateRequest(uri + query, "GET");
                    using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    {
                        // A failed page aborts the whole read; rows from earlier pages are
                        // discarded because HandleException always throws.
                        HandleAnyHttpErrors(response);
                        rows.AddRange((RestRow[])Read(typeof(RestRow[]), response.GetResponseStream()));
                        // The header is read before the response is disposed; a missing or empty
                        // header ends the loop.
                        queryId = response.Headers[ContinuationHeader];
                    }
                }
                while (!String.IsNullOrEmpty(queryId));
            }
            catch (Exception x)
            {
                HandleException(x);
            }

            // Reached only when every page succeeded, since the catch never falls through.
            return rows.ToArray();
        }

        public static void WriteRestPropsToRequestBody(HttpWebRequest request, RestProp[] props)
        {
            Write(request, typeof(RestProp[]), props);
        }

        public static void WriteStringToRequestBody(HttpWebRequest request, string text)
        {
            Write(request, typeof(string), text);
        }

        public static IStringCollection StringPropToStringCollection(string value)
        {
            StringCollection collection = new StringCollection();
            // Example: "NODE001, NODE002,," gives NODE001 and NODE002, with empty entries dropped
            // and spaces trimmed.
            foreach (string item in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                collection.Add(item.Trim());
            }

            return collection;
        }

        public static string StringCollectionToStringProp(IStringCollection collection)
        {
            // The join adds no spaces, so the list above becomes "NODE001,NODE002"; an item
            // containing a comma would split apart when read back.
            return String.Join(",", collection);
        }

        static object Read(Type type, Stream stream)
        {
            // The stream is disposed even when deserialization throws, so callers must not reuse
            // it.
            using (stream)
            {
                return new DataContractSerializer(type).ReadObject(stream);
            }
        }

        static void Write(HttpWebRequest request, Type type, object body)
        {
            // The body is serialized into memory first because ContentLength and ContentType must
            // be set before GetRequestStream is called.
            MemoryStream buffer = new MemoryStream();
            new DataContractSerializer(type).WriteObject(buffer, body);
            request.ContentType = "application/xml; charset=utf-8";
            request.ContentLength = buffer.Length;
            using (Stream stream = request.GetRequestStream())
            {
                buffer.WriteTo(stream);
            }
        }
    }
}
