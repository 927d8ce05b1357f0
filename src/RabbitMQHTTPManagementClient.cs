/*
 * Wraps the broker's HTTP management API. Most operations build a URL by joining the stored base
 * address with an "/api/..." resource path, then call one of three request helpers that attach the
 * stored credentials. The readers parse the returned JSON with JsonFx into lists or dictionaries,
 * and fall back to an empty or default result when GETRequest returns null, which it does for a
 * missing resource and for any web error. Writers serialise a small dictionary to JSON and PUT it,
 * and deletes send a DELETE with no body. The base address and credentials, set once by the
 * constructor, are the only state the methods share.
 */
using System.Net;
using JsonFx.Json;
using log4net;
using Slingshot.HighAvailabilityMessaging.LoggingUtilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Slingshot.HighAvailabilityMessaging.RabbitMQAPIClient
{
    public class RabbitMQHTTPManagementClient
    {
        private static readonly ILog LOG = LogManager.GetLogger("RabbitMQHTTPManagementClient");

        /// <summary>
        /// Base address of the management interface. It is joined directly in front of "/api/...",
        /// so it should not end with a slash; otherwise every URL gets a double slash.
        /// </summary>
        private string ManagementURL;
        /// <summary>
        /// Sent as basic credentials on every request through a new NetworkCredential; none of the
        /// methods change these three fields after construction.
        /// </summary>
        private string ManagementUsername;
        private string ManagementPassword;


        /// <summary>
        /// Initializes a new instance of the <see cref="T:RabbitMQAPIClient"/> class.
        /// </summary>
        /// <param name='managementURL'>
        /// Management UR.
        /// </param>
        /// <param name='managementUsername'>
        /// Management username.
        /// </param>
        /// <param name='managementPassword'>
        /// Management password.
        /// </param>
        public RabbitMQHTTPManagementClient(string managementURL, string managementUsername,
                                            string managementPassword)
        {
            // The password is replaced by a fixed mask before it is passed to the logger;
            // CreateUser does the same.
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.ctor", managementURL, managementUsername, "********");

            ManagementURL = managementURL;
            ManagementUsername = managementUsername;
            ManagementPassword = managementPassword;
        }

        /// <summary>
        /// Sends the JSON body with PUT. A WebException, which HttpWebRequest also raises for HTTP
        /// error statuses, is logged and rethrown, so callers such as CreateUser and
        /// SetPermissions do not return as if the change was applied. Any other exception is
        /// logged and rethrown.
        /// </summary>
        public void PUTRequest(string url, string json)
        {
            // ContentLength must be the byte count, not the character count. For example, "é" is
            // one character but two UTF-8 bytes.
            byte[] payloadBytes = Encoding.UTF8.GetBytes(json);
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "PUT";
                // KeepAlive false makes each request close its connection once the response is
                // done, so no pooled connection is reused between calls.
                webRequest.KeepAlive = false;
                webRequest.ContentType = "application/json";
                webRequest.Credentials = new NetworkCredential(ManagementUsername, ManagementPassword);
                // ContentLength has to be set before GetRequestStream is called, because the body
                // is written with that declared length.
                webRequest.ContentLength = payloadBytes.Length;

                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(payloadBytes, 0, payloadBytes.Length);
                }

                // The response body is not read. Disposing the response only releases the
                // connection, and reaching this line means the server answered with a success
                // status.
                using (HttpWebResponse response = (HttpWebResponse) webRequest.GetResponse())
                {
                    // response is closed
                }
            }
            catch (WebException ex)
            {
                LOG.ErrorFormat("WebException raised while making PUT request: [Url: {0}, Status: {1}]", url, ex.Status);
                throw;
            }
            catch (Exception ex)
            {
                LOG.ErrorFormat("Error occurred while making PUT request: [Url: {0}, Error: {1}]", url, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the response body as a string, or null when the request fails with a
        /// WebException. Callers use null both as "not found" and as "could not reach the server",
        /// because the two cases give the same result. Exceptions other than WebException are
        /// logged and rethrown.
        /// </summary>
        public string GETRequest(string url)
        {
            string json = "";
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "GET";
                webRequest.KeepAlive = false;
                webRequest.Credentials = new NetworkCredential(ManagementUsername, ManagementPassword);

                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(responseStream);
                    json = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // A 404 counts as an expected outcome: it returns null without logging, which is
                // how QueueExists detects a missing queue. Any other protocol error or network
                // failure falls through to the logged return below.
                if (ex.Status == WebExceptionStatus.ProtocolError &&
                    ex.Response is HttpWebResponse)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                    {
                        // Expected error, the resource does not exist
                        return null;
                    }
                }

                LOG.ErrorFormat("WebException raised while making GET request: [Url: {0}, Status: {1}]", url, ex.Status);
                return null;
            }
            catch (Exception ex)
            {
                LOG.ErrorFormat("Error occurred while making GET request: [Url: {0}, Error: {1}]", url, ex.Message);
                throw;
            }
            return json;
        }

        /// <summary>
        /// The request is created outside the try block, so an exception from WebRequest.Create,
        /// such as a malformed URL, reaches the caller without being logged. A WebException from
        /// the DELETE itself is logged and rethrown, except a 404: the resource is already gone.
        /// </summary>
        public void DELETERequest(string url)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "DELETE";
            webRequest.KeepAlive = false;
            webRequest.Credentials = new NetworkCredential(ManagementUsername, ManagementPassword);

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse()) { }
            }
            catch (WebException ex)
            {
                LOG.ErrorFormat("WebException raised while making DELETE request: [Url: {0}, Status: {1}]", url, ex.Status);
                if ((ex.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.NotFound) throw;
            }
            catch (Exception ex)
            {
                LOG.ErrorFormat("Error occurred while making DELETE request: [Url: {0}, Error: {1}]", url, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns null on success and the exception message on failure, so callers test for null.
        /// Success means an authenticated GET of the users resource got a non-error response; the
        /// body is read and discarded. Every exception is caught here and turned into a message,
        /// including non-web ones.
        /// </summary>
        public string TestConnection()
        {
            var url = String.Format("{0}/api/users", ManagementURL);

            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "GET";
                webRequest.KeepAlive = false;
                webRequest.Credentials = new NetworkCredential(ManagementUsername, ManagementPassword);

                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(responseStream);
                    reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                LOG.ErrorFormat("WebException raised while making GET request: [Url: {0}, Status: {1}]", url, ex.Status);
                return ex.Message;
            }
            catch (Exception ex)
            {
                LOG.ErrorFormat("Error occurred while making GET request: [Url: {0}, Error: {1}]", url, ex.Message);
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Retreives the User/Application/Device accounts from the RabbitMQ Management API.
        /// </summary>
        /// <returns>
        /// The list of accounts.
        /// </returns>
        public List<string> GetListOfUsers()
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetListOfUsers");
            var url = String.Format("{0}/api/users", ManagementURL);
            var json = GETRequest(url);
            var accountsList = new List<string>();

            if (json != null)
            {
                var reader = new JsonReader();
                var users = reader.Read<List<Dictionary<string, object>>>(json);

                foreach (Dictionary<string, object> user in users)
                {
                    accountsList.Add((string)user["name"]);
                }
            }

            return accountsList;

        }

        /// <summary>
        /// Passes the raw channels JSON through without parsing it, so the caller gets null when
        /// GETRequest fails.
        /// </summary>
        public string GetChannelInfoz()
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetChannelInfoz");
            var url = String.Format("{0}/api/channels", ManagementURL);
            var json = GETRequest(url);

            return json;
        }

        /// <summary>
        /// Gets the list of non administrator users.
        /// </summary>
        /// <returns>The list of non administrator users.</returns>
        public List<string> GetListOfNonAdministratorUsers()
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetUsers");
            var url = String.Format("{0}/api/users", ManagementURL);
            var json = GETRequest(url);
            var accountsList = new List<string>();

            if (json != null)
            {
                var reader = new JsonReader();
                var users = reader.Read<List<Dictionary<string, object>>>(json);

                foreach (Dictionary<string, object> user in users)
                {
                    if (!((bool)user["administrator"]))
                    {
                        accountsList.Add((string)user["name"]);
                    }
                }
            }

            return accountsList;
        }


        /// <summary>
        /// Get the permissions for the specified device name and virtual host.
        /// </summary>
        /// <returns>
        /// The permisions as a Dictionary&lt;string, string&gt;
        /// </returns>
        /// <param name='deviceName'>
        /// Device name.
        /// </param>
        /// <param name='vhost'>
        /// V host.
        /// </param>
        public Dictionary<string, string> GetPermissions(string deviceName, string vhost)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetPermissions", deviceName, vhost);
            // vhost is placed into the path exactly as given. For the default vhost "/", the
            // caller must pass an already-encoded value, since only DeleteExchange rewrites "/"
            // itself.
            var url = String.Format("{0}/api/permissions/{1}/{2}", ManagementURL, vhost, deviceName);
            var json = GETRequest(url);

            if (json == null)
            {
                var permNone = new Dictionary<string, string>();
                permNone.Add("configure", "");
                permNone.Add("write", "");
                permNone.Add("read", "");
                return permNone;
            }

            var reader = new JsonReader();
            // The permission object is read as string-to-string, so every field in the response
            // has to deserialise as a string.
            var perms = reader.Read<Dictionary<string, string>>(json);

            return perms;

        }

        /// <summary>
        /// Gets the list of Queues and their vitural hosts using the RabbitMQ Management API.
        /// </summary>
        /// <returns>
        /// The return value is a Dictionary mapping vitural host names to a list of queue names
        /// </returns>
        public Dictionary<string, List<string>> GetQueues()
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetQueues");
            var url = String.Format("{0}/api/queues", ManagementURL);
            var json = GETRequest(url);
            var queueList = new Dictionary<string, List<string>>();

            if (json != null)
            {

                var reader = new JsonReader();
                var queues = reader.Read<List<Dictionary<string, object>>>(json);

                foreach (Dictionary<string, object> queue in queues)
                {
                    string vhost = (string)queue["vhost"];

                    // The list for a vhost is created the first time that vhost appears, so later
                    // queues from the same vhost are added to it.
                    if (!queueList.ContainsKey(vhost))
                    {
                        queueList.Add(vhost, new List<string>());
                    }

                    queueList[vhost].Add((string)queue["name"]);
                }
            }

            return queueList;

        }


        /// <summary>
        /// Gets the list of exchanges and their vitural hosts using the RabbitMQ Management API.
        /// </summary>
        /// <returns>
        /// The return value is a Dictionary mapping vitural host names to a list of exchange names
        /// </returns>
        public Dictionary<string, List<string>> GetExchanges()
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetExchanges");
            var url = String.Format("{0}/api/exchanges", ManagementURL);
            string json = GETRequest(url);
            var exchangeList = new Dictionary<string, List<string>>();
            if (json != null)
            {
                var reader = new JsonReader();
                var exchanges = reader.Read<List<Dictionary<string, object>>>(json);

                foreach (Dictionary<string, object> exchange in exchanges)
                {
                    string vhost = (string)exchange["vhost"];

                    // The vhost key is added before the name filter runs. A vhost that holds only
                    // default or amq.* exchanges therefore still appears, mapped to an empty list.
                    if (!exchangeList.ContainsKey(vhost))
                    {
                        exchangeList.Add(vhost, new List<string>());
                    }

                    var exchangeName = (string)exchange["name"];

                    // Filter out the default and amq exchanges
                    if (exchangeName != "" && !Regex.IsMatch(exchangeName, @"^amq\..*"))
                    {
                        exchangeList[vhost].Add(exchangeName);
                    }
                }
            }
            return exchangeList;

        }

        /// <summary>
        /// Gets the list of queues bound to the specified exchange and virtual host.
        /// </summary>
        /// <returns>
        /// The list of queues bound.
        /// </returns>
        /// <param name='vhost'>
        /// Vhost.
        /// </param>
        /// <param name='exchangeName'>
        /// Exchange name.
        /// </param>
        /// <param name='destinationType'>
        /// Destination type (Queue, Exchange).
        /// </param>
        public List<Dictionary<string, string>> GetExchangeSourceBindings(string vhost, string exchangeName, string destinationType)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.GetExchangeSourceBindings");
            var url = String.Format("{0}/api/exchanges/{1}/{2}/bindings/source", ManagementURL, vhost, exchangeName);
            var json = GETRequest(url);
            var exchangeBindings = new List<Dictionary<string, string>>();

            if (json != null)
            {
                var reader = new JsonReader();
                var bindings = reader.Read<List<Dictionary<string, object>>>(json);

                foreach (Dictionary<string, object> binding in bindings)
                {
                    if ((string)binding["destination_type"] == destinationType)
                    {
                        var queueName = (string)binding["destination"];
                        var routingKey = (string)binding["routing_key"];
                        Dictionary<string, string> bindingValue = new Dictionary<string, string>();
                        bindingValue.Add("queueName", queueName);
                        bindingValue.Add("routingKey", routingKey);
                        exchangeBindings.Add(bindingValue);
                    }

                }
            }

            return exchangeBindings;

        }

        /// <summary>
        /// Checks to see if the specified queue already exists.
        /// </summary>
        /// <returns>
        /// True if the queue exists, otherwise false.
        /// </returns>
        /// <param name='vhost'>
        /// Vhost.
        /// </param>
        /// <param name='queueName'>
        /// Queue name.
        /// </param>
        public bool QueueExists(string vhost, string queueName)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.QueueExists");
            var url = String.Format("{0}/api/queues/{1}/{2}", ManagementURL, vhost, queueName);
            var json = GETRequest(url);

            return (json != null);

        }

        /// <summary>
        /// Creates the specified user in the RabbitMQ management DB using the RabbitMQ Management API
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="administrator"></param>
        public void CreateUser(string username, string password, bool administrator)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.CreateUser", username, "********", administrator);
            var url = String.Format("{0}/api/users/{1}", ManagementURL, username);
            var writer = new JsonWriter();
            var obj = new Dictionary<string, object>();

            obj.Add("administrator", administrator);
            obj.Add("password", password);

            var json = writer.Write(obj);
            PUTRequest(url, json);
        }

        /// <summary>
        /// Sets the permissions for a specified device using the RabbitMQ Management API
        /// </summary>
        /// <param name="deviceName">The name of the device to set the permissions for (must match the username)</param>
        /// <param name="vhost">The virtual host that the permissions are applicable for</param>
        /// <param name="configure">The ammount of configuration/create/destory actions allowed</param>
        /// <param name="write">The ammount of write/publish actions allowed</param>
        /// <param name="read">The ammount of read/basic.get/consume actions allowed</param>
        public void SetPermissions(string deviceName, string vhost, string configure, string write, string read)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.SetPermissions", deviceName, vhost, configure, write, read);
            var url = String.Format("{0}/api/permissions/{1}/{2}", ManagementURL, vhost, deviceName);
            var writer = new JsonWriter();
            var obj = new Dictionary<string, object>();

            obj.Add("configure", configure);
            obj.Add("write", write);
            obj.Add("read", read);

            var json = writer.Write(obj);
            PUTRequest(url, json);
        }


        /// <summary>
        /// Deletes the specified queue using the RabbitMQ Management API.
        /// </summary>
        /// <param name="vhost"></param>
        /// <param name="queue"></param>
        public void DeleteQueue(string vhost, string queue)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.DeleteQueue", vhost, queue);
            string url = String.Format("{0}/api/queues/{1}/{2}", ManagementURL, vhost, queue);
            DELETERequest(url);
        }

        /// <summary>
        /// Deletes the specified exchange using the RabbitMQ Management API.
        /// </summary>
        /// <param name="exchange"></param>
        /// <param name="vhost"></param>
        public void DeleteExchange(string vhost, string exchange)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.DeleteExchange", vhost, exchange);
            // The default vhost "/" would otherwise add an extra path segment, producing
            // ".../api/exchanges///name". Encoding it as "%2F" keeps the vhost as a single
            // segment. Only the exact value "/" is rewritten.
            if (vhost == "/") vhost = "%2F";
            var url = String.Format("{0}/api/exchanges/{1}/{2}", ManagementURL, vhost, exchange);
            DELETERequest(url);
        }

        /// <summary>
        /// Deletes the specified user from the RabbitMQ management DB using the RabbitMQ Management API.
        /// </summary>
        /// <param name="user"></param>
        public void DeleteUser(string user)
        {
            FunctionLogger.Log(LOG, "RabbitMQHTTPManagementClient.DeleteUser", user);
            var url = String.Format("{0}/api/users/{1}", ManagementURL, user);
            DELETERequest(url);
        }
    }
}
