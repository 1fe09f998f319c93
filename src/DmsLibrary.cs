/*
 * Wraps HTTP calls to a licensing service: a password-grant token request, an instance-code query,
 * a license-file download and an instance-key PATCH. Each call creates its own HttpClient, clears
 * its group of public result fields, sends the request, then stores the status code, raw body and
 * parsed JSON in those fields. The token, instance-code and patch calls have synchronous and
 * asynchronous forms, and their Internal methods return true whenever no 200 OK was recorded. The
 * public synchronous wrappers run an Internal method to completion, then start a timer and spin on
 * the shared isWorking flag until the result field is filled or timer_Elapsed clears the flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using Timer = System.Timers.Timer;

namespace DMSHelper
{
    public class DMSLibrary
    {        
        /// <summary>
        /// Token call results: raw body, status code and the body read as string pairs. All three
        /// are cleared at the start of each token call and set one at a time as the response is
        /// read, so an exception part way through leaves the earlier ones filled.
        /// </summary>
        public string AccessTokenContent = string.Empty;
        public HttpStatusCode? AccessTokenResult = null;
        public Dictionary<string, string> AccessTokenData = null;
        /// <summary>
        /// Instance-code results. InstanceCodesData holds the body parsed by the untyped Json.NET
        /// DeserializeObject, so it is a JSON token rather than a typed object.
        /// </summary>
        public HttpStatusCode? InstanceCodesResult = null;
        public string InstanceCodesContent = string.Empty;
        public object InstanceCodesData = null;
        /// <summary>
        /// License-file results. LicensesFileContent and LicensesFileContentFull get the same 201
        /// body, and LicensesFileList gets its modules. LicensesFileError is not cleared when a
        /// call starts, so it keeps the last non-201 body even after a later success.
        /// </summary>
        public string LicensesFileContent = string.Empty;
        public string LicensesFileContentFull = string.Empty;
        public HttpStatusCode? LicensesFileResult = null;
        public List<object> LicensesFileList = null;
        public string LicensesFileError = string.Empty;
        /// <summary>
        /// PATCH results, filled and reset in the same pattern as the token fields.
        /// </summary>
        public HttpStatusCode? PatchInstanceCodeResult = null;
        public string PatchInstanceCodeContent = string.Empty;
        public object PatchInstanceCodeData = null;

        /// <summary>
        /// Milliseconds, HttpClient's own default of 100 seconds unless a constructor sets it. It
        /// is used both as HttpClient.Timeout and as the interval of the wait timers in the
        /// synchronous wrappers.
        /// </summary>
        private double timeout = 100000;
        /// <summary>
        /// Written by the timer's thread pool thread and read by the spin loops; volatile makes
        /// each loop pass read the latest value, so a cleared flag ends the loop.
        /// </summary>
        private volatile bool isWorking = false;
        /// <summary>
        /// Empty unless the three-argument constructor supplies them.
        /// </summary>
        private string privateInstanceKey = string.Empty;
        private string privateLicenseKey = string.Empty;
        /// <summary>
        /// Static, so all instances share one logger; GetCurrentClassLogger names it after this
        /// class.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public DMSLibrary()
        {
            
        }
        /// <summary>
        /// waitingTimeout is in milliseconds and must be above zero: new Timer rejects an interval
        /// of zero or less, and HttpClient.Timeout rejects zero or negative spans.
        /// </summary>
        public DMSLibrary(double waitingTimeout)
        {
            timeout = waitingTimeout;
        }
        public DMSLibrary(double waitingTimeout, string instanceKey, string licenseKey)
        {
            timeout = waitingTimeout;
            privateInstanceKey = instanceKey;
            privateLicenseKey = licenseKey;
        }

        /// <summary>
        /// Fires on a thread pool thread once timeout milliseconds pass, and again each interval
        /// until the timer is disabled, since AutoReset stays at its default. Clearing isWorking is
        /// what lets a wait loop give up.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            isWorking = false;            
        }

        /// <summary>
        /// The body is form-encoded with grant_type=password plus username and password. The whole
        /// client_secret string, UTF-8 encoded and then Base64, becomes the Basic credential; no id
        /// or colon is added here.
        /// </summary>
        private async Task<bool> GetAccessTokenInternalAsync(string url, string username, string password, string client_secret)
        {
            HttpStatusCode? result = null;
            AccessTokenContent = string.Empty;
            AccessTokenData = null;
            AccessTokenResult = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var values = new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", username },
                    { "password", password}
                };
                    var authenticationString = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                     client_secret));
                    AuthenticationHeaderValue authenticationValue =
                new AuthenticationHeaderValue("Basic", authenticationString);
                    client.DefaultRequestHeaders.Authorization = authenticationValue;
                    // Applies the instance's timeout to this one request; on expiry the send
                    // fails, and the catch logs it.
                    client.Timeout = TimeSpan.FromMilliseconds(timeout);
                    var content = new FormUrlEncodedContent(values);
                    // FormUrlEncodedContent does not override ToString, so this logs only the type
                    // name and the password stays out of the log.
                    logger.Debug($"building request content for GetAccessTokenInternal: {content.ToString()}");                    
                    // A malformed or relative url throws here, before anything is sent, and lands
                    // in the catch with every field still cleared.
                    Uri uri = new Uri(url);
                    logger.Debug($"building request url for GetAccessTokenInternal: {uri.ToString()}");
                    // The send is waited on with .Result, so the thread blocks here, and a failed
                    // request arrives wrapped in an AggregateException that the catch logs.
                    var response = client.PostAsync(uri, content).Result;
                    logger.Info($"GetAccessToken request sent and response received");
                    var responseString = await response.Content.ReadAsStringAsync();
                    AccessTokenContent = responseString;
                    logger.Debug($"AccessTokenContent set ({responseString?.Length ?? 0} characters)");
                    AccessTokenResult = response.StatusCode;
                    logger.Debug($"AccessTokenResult set to: {response.StatusCode}");
                    // Runs for any status, so a JSON error body from a 401 is also stored as
                    // pairs. A body that is not a JSON object throws here, leaving content and
                    // status set but the data null and result unset.
                    AccessTokenData = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseString);
                    // Set only after every step has succeeded, so it stays null after any
                    // exception.
                    result = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside GetAccessTokenInternal. ");
                }
            }
            // True unless a 200 arrived: a 401 gives true, a 200 gives false, and an exception
            // leaves result null, which also gives true.
            return result != HttpStatusCode.OK;
        }
        /// <summary>
        /// Synchronous twin of GetAccessTokenInternalAsync with the same fields and return rule. It
        /// sets no client.Timeout, so HttpClient's own default applies whatever the constructor was
        /// given, and the body is read with .Result.
        /// </summary>
        private bool GetAccessTokenInternal(string url, string username, string password, string client_secret)
        {
            HttpStatusCode? result = null;
            AccessTokenContent = string.Empty;
            AccessTokenData = null;
            AccessTokenResult = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var values = new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", username },
                    { "password", password}
                };
                    var authenticationString = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                     client_secret));
                    AuthenticationHeaderValue authenticationValue =
                new AuthenticationHeaderValue("Basic", authenticationString);
                    client.DefaultRequestHeaders.Authorization = authenticationValue;
                    var content = new FormUrlEncodedContent(values);
                    logger.Debug($"building request content for GetAccessTokenInternal: {content.ToString()}");
                    Uri uri = new Uri(url);
                    logger.Debug($"building request url for GetAccessTokenInternal: {uri.ToString()}");
                    var response = client.PostAsync(uri, content).Result;
                    logger.Info($"GetAccessToken request sent and response received");
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    AccessTokenContent = responseString;
                    logger.Debug($"AccessTokenContent set ({responseString?.Length ?? 0} characters)");
                    AccessTokenResult = response.StatusCode;
                    logger.Debug($"AccessTokenResult set to: {response.StatusCode}");
                    AccessTokenData = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseString);
                    result = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside GetAccessTokenInternal. ");
                }
            }
            return result != HttpStatusCode.OK;
        }

        /// <summary>
        /// Passes on the Internal method's bool unchanged (true when no 200 came); the token itself
        /// is in AccessTokenData.
        /// </summary>
        public async Task<bool> GetAccessTokenAsync(string url, string username, string password, string client_secret)
        {
            var result = await GetAccessTokenInternalAsync(url, username, password, client_secret);
            return result;
        }

        /// <summary>
        /// accesstoken receives AccessTokenData, which can be non-null even when false is returned,
        /// because a non-200 JSON body is parsed too. The return value depends only on
        /// AccessTokenResult being 200 and ignores what the Internal method returned.
        /// </summary>
        public bool GetAccessToken(string url, string username, string password, string client_secret, out Dictionary<string, string> accesstoken)
        {
            // This call has finished before the timer starts, so the fields are already final. The
            // loop ends at once when AccessTokenData was parsed; otherwise it spins until the
            // timer fires, so with the default 100000 a failed call returns after about 100
            // seconds.
            GetAccessTokenInternal(url, username, password, client_secret);
            Timer timer = new Timer(timeout);
            timer.Elapsed += timer_Elapsed;
            timer.Enabled = true;
            isWorking = true;
            while (AccessTokenData == null && isWorking)
            {
            }
            // Stops the repeating Elapsed events once waiting is over.
            timer.Enabled = false;
            accesstoken = AccessTokenData;
            return AccessTokenResult == HttpStatusCode.OK;
        }

        /// <summary>
        /// Passes on the Internal method's bool unchanged; the parsed codes are in
        /// InstanceCodesData.
        /// </summary>
        public async Task<bool> GetInstanceCodesAsync(string url, string license_id, string client_name, string access_token)
        {
            var result = await GetInstanceCodesInternalAsync(url, license_id, client_name, access_token);
            return result;
        }

        /// <summary>
        /// Sends a GET with the access token as a Bearer header, adding license_code and
        /// client_name to the query only when they are not empty.
        /// </summary>
        private async Task<bool> GetInstanceCodesInternalAsync(string url, string license_id, string client_name, string access_token)
        {
            HttpStatusCode? result = null;
            InstanceCodesResult = null;
            InstanceCodesContent = string.Empty;
            InstanceCodesData = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // Repeats the reset made just above; the field is already null here.
                    InstanceCodesData = null;
                    AuthenticationHeaderValue authenticationValue =
                new AuthenticationHeaderValue("Bearer", access_token);
                    client.DefaultRequestHeaders.Authorization = authenticationValue;
                    client.Timeout = TimeSpan.FromMilliseconds(timeout);
                    UriBuilder builder = new UriBuilder(url);
                    // Existing query pairs from url are kept, and setting a key replaces any value
                    // of that name. For example, url ending "?x=1" with license_id "L1" and
                    // client_name "" gives "x=1&license_code=L1".
                    NameValueCollection query = HttpUtility.ParseQueryString(builder.Query);
                    if (license_id != "")
                        query["license_code"] = license_id;
                    if (client_name != "")
                        query["client_name"] = client_name;
                    // ToString on this collection gives the URL-encoded key=value&... form that
                    // the builder places after the "?".
                    builder.Query = query.ToString();
                    string uri = builder.ToString();
                    logger.Debug($"building request url for GetInstanceCodesInternal: {uri}");
                    var response = client.GetAsync(uri).Result;
                    logger.Info($"GetInstanceCodes request sent and response received");
                    var responseString = await response.Content.ReadAsStringAsync();
                    InstanceCodesContent = responseString;
                    logger.Debug($"InstanceCodesContent set to: {responseString}");
                    InstanceCodesResult = response.StatusCode;
                    logger.Debug($"InstanceCodesResult set to: {response.StatusCode}");
                    // The untyped parse accepts any JSON; a non-JSON body throws here after
                    // content and status are already stored.
                    InstanceCodesData = JsonConvert.DeserializeObject(responseString);
                    result = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside GetInstanceCodesInternal. ");
                    // A request failing under .Result arrives wrapped, so the message of its inner
                    // exception is logged separately.
                    if (ex.InnerException != null)
                        logger.Error(ex.InnerException.Message);
                }
            }
            // Same rule as the token call: true unless a 200 arrived, including after an
            // exception.
            return result != HttpStatusCode.OK;
        }
        /// <summary>
        /// Synchronous twin with three differences: no client.Timeout is set, the port is cleared,
        /// and both query keys are set even when empty, giving for example
        /// "license_code=&amp;client_name=".
        /// </summary>
        private bool GetInstanceCodesInternal(string url, string license_id, string client_name, string access_token)
        {
            HttpStatusCode? result = null;
            InstanceCodesResult = null;
            InstanceCodesContent = string.Empty;
            InstanceCodesData = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    InstanceCodesData = null;
                    AuthenticationHeaderValue authenticationValue =
                new AuthenticationHeaderValue("Bearer", access_token);
                    client.DefaultRequestHeaders.Authorization = authenticationValue;
                    UriBuilder builder = new UriBuilder(url);
                    builder.Port = -1;
                    NameValueCollection query = HttpUtility.ParseQueryString(builder.Query);
                    query["license_code"] = license_id;
                    query["client_name"] = client_name;
                    builder.Query = query.ToString();
                    string uri = builder.ToString();
                    logger.Debug($"building request url for GetInstanceCodesInternal: {uri}");
                    var response = client.GetAsync(uri).Result;
                    logger.Info($"GetInstanceCodes request sent and response received");
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    InstanceCodesContent = responseString;
                    logger.Debug($"InstanceCodesContent set to: {responseString}");
                    InstanceCodesResult = response.StatusCode;
                    logger.Debug($"InstanceCodesResult set to: {response.StatusCode}");
                    InstanceCodesData = JsonConvert.DeserializeObject(responseString);
                    result = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside GetInstanceCodesInternal. ");
                }
            }
            return result != HttpStatusCode.OK;
        }

        /// <summary>
        /// Posts a form, and only a 201 fills the content fields and the module list. Any other
        /// status stores the body in LicensesFileError and clears isWorking. It returns true for
        /// 201 or 400 and false for other statuses or any exception.
        /// </summary>
        private bool GetLicenseFileInternal(string url, string license_id, string hardware_code, string computer_name, string version_number, bool one_license_only, bool cloud_server)
        {
            HttpStatusCode? statusCode = null;
            LicensesFileContentFull = string.Empty;            
            LicensesFileContent = string.Empty;
            LicensesFileResult = null;
            LicensesFileList = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    LicensesFileList = null;                    
                    // license_id and hardware_code are always sent. The other fields are added
                    // only when non-empty or true, and the flags go as the literal "true". For
                    // example, computer_name "PC1", version_number "" and one_license_only true
                    // send license_id, hardware_code, computer_name and one_license_only.
                    var values = new Dictionary<string, string>
                {
                    { "license_id", license_id },
                    { "hardware_code", hardware_code }                    
                };
                    if (computer_name != "")
                    {
                        values.Add("computer_name", computer_name);
                    }
                    if (version_number != "")
                    {
                        values.Add("version_number", version_number);
                    }
                    if (one_license_only)
                    {
                        values.Add("one_license_only", "true");
                    }
                    if (cloud_server)
                    {
                        values.Add("cloud_server", "true");
                    }
                    var content = new FormUrlEncodedContent(values);
                    logger.Debug($"building request content for GetLicenseFileInternal: {content.ToString()}");
                    logger.Debug($"building request url for GetLicenseFileInternal: {url}");
                    // No client.Timeout is set, so HttpClient's default applies here. A relative
                    // url throws, since the client has no base address.
                    var response = client.PostAsync(url, content).Result;
                    logger.Info($"GetLicenseFile request sent and response received");
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    LicensesFileResult = response.StatusCode;
                    logger.Debug($"LicensesFileResult set to: {response.StatusCode}");
                    // Only 201 counts as a delivered file, so a 200 also goes to the error branch.
                    if (LicensesFileResult == HttpStatusCode.Created)
                    {
                        LicensesFileContentFull = responseString;
                        LicensesFileContent = responseString;
                        logger.Debug($"LicensesFileContent set to: {responseString}");
                        // A body that is not an object with a license_codes array, or an entry
                        // without dms_modules, throws inside this block. The catch then returns
                        // false although LicensesFileResult already holds 201.
                        JObject jsonObjects = JObject.Parse(responseString);
                        JArray licenseCodes = (JArray)jsonObjects["license_codes"];
                        var licenseCodeList = licenseCodes.ToObject<IList<object>>();
                        // Made on the first pass of the loop below and filled by every pass, so the
                        // modules of all license_codes entries reach LicensesFileList. For example,
                        // entries with 2 and 3 modules give a list of 5.
                        List<object> licenses = null;
                        LicensesFileList = new List<object>();
                        foreach (var jobject in licenseCodeList)
                        {
                            // Each entry is written back to text and parsed again as an object, so
                            // an entry that is not a JSON object throws.
                            JObject jsonObject = JObject.Parse(jobject.ToString());
                            licenses = licenses ?? new List<object>();
                            foreach (var module in (JArray)jsonObject["dms_modules"])
                            {
                                licenses.Add(module);
                            }
                        }
                        LicensesFileList.AddRange(licenses);
                    }
                    else
                    {
                        // Clearing isWorking lets the wrappers' wait loops end on their first
                        // check.
                        logger.Info($"LicensesFileResponse set to: {responseString}");
                        LicensesFileError = responseString;
                        LicensesFileList = null;
                        LicensesFileContentFull = string.Empty;
                        LicensesFileContent = string.Empty;
                        isWorking = false;
                    }
                    statusCode = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside GetLicenseFileInternal. ");
                    System.Diagnostics.Debug.WriteLine("Error inside GetLicenseFileInternal. " + ex.Message);                    
                    return false;
                }
            }

            if (statusCode != null)
            {
                // A 400 also gives true, so the wrappers still run their wait and report a result:
                // 201 and 400 give true, while 404 and 500 give false.
                bool retorno = ((statusCode == HttpStatusCode.Created) || (statusCode == HttpStatusCode.BadRequest));
                System.Diagnostics.Debug.WriteLine("GetLicenseFileInternal result: " + retorno.ToString() + ", " + statusCode.ToString());
                return retorno;
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("GetLicenseFileInternal result: FALSE, NULL");
                return false;
            }
        }

        /// <summary>
        /// Returns the modules of all license code entries. On a 400 the list is null while
        /// the method still returns true.
        /// </summary>
        public bool GetLicenseFile(string url, string license_id, string hardware_code, out object licenses, string computer_name = "", string version_number = "", bool only_one_license = false, bool cloud_server = false)
        {
            // Set before the call because the Internal method clears it on a non-201. After a 201
            // the list is already filled and after a 400 the flag is already cleared, so the loop
            // ends without spinning.
            isWorking = true;
            var result = GetLicenseFileInternal(url, license_id, hardware_code, computer_name, version_number, only_one_license, cloud_server);
            if (result)
            {
                using (Timer timer = new Timer(timeout))
                {
                    timer.Elapsed += timer_Elapsed;
                    timer.Enabled = true;
                    while ((LicensesFileList == null) && isWorking)
                    {
                    }
                    timer.Enabled = false;
                }
            }
            licenses = LicensesFileList;
            // True only when the Internal method returned true and a status was recorded, that is
            // for 201 and 400.
            return (result && (LicensesFileResult != null));
        }

        /// <summary>
        /// licenseFileContent is the raw 201 body. After a 400, LicensesFileContentFull was
        /// cleared, so the caller gets "" while true is returned.
        /// </summary>
        public bool GetLicenseFile(string url, string license_id, string hardware_code, out string licenseFileContent, string computer_name = "", string version_number = "", bool only_one_license = false, bool cloud_server = false)
        {
            licenseFileContent = string.Empty;
            isWorking = true;
            var result = GetLicenseFileInternal(url, license_id, hardware_code, computer_name, version_number, only_one_license, cloud_server);
            if (result)
            {
                using (Timer timer = new Timer(timeout))
                {
                    timer.Elapsed += timer_Elapsed;
                    timer.Enabled = true;
                    while ((LicensesFileList == null) && isWorking)
                    {
                    }
                    timer.Enabled = false;
                    if (LicensesFileResult != null)
                    {                        
                        licenseFileContent = LicensesFileContentFull;
                    }
                }
            }
            return (result && (LicensesFileResult != null));
        }

        /// <summary>
        /// Writes the raw 201 body to fileName, replacing any existing file. After a 400 the file is
        /// left as it was. File errors are not caught here and reach the caller.
        /// </summary>
        public bool GetLicenseFile(string url, string license_id, string hardware_code, string fileName, string computer_name = "", string version_number = "", bool only_one_license = false, bool cloud_server = false)
        {
            isWorking = true;
            var result = GetLicenseFileInternal(url, license_id, hardware_code, computer_name, version_number, only_one_license, cloud_server);
            if (result)
            {
                using (Timer timer = new Timer(timeout))
                {
                    timer.Elapsed += timer_Elapsed;
                    timer.Enabled = true;
                    while ((LicensesFileList == null) && isWorking)
                    {
                    }
                    timer.Enabled = false;
                    // Only a 201 writes the file; a 400 still returns true.
                    if (LicensesFileResult == HttpStatusCode.Created)
                    {
                        System.Diagnostics.Debug.WriteLine("LicensesFileResult: " + LicensesFileResult.ToString());
                        File.WriteAllText(fileName, LicensesFileContentFull);
                        logger.Info($"GetLicenseFile saved to the file: {fileName}");
                        System.Diagnostics.Debug.WriteLine($"GetLicenseFile saved to the file: {fileName}");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("LicensesFileResult: " + (LicensesFileResult?.ToString() ?? "NULL"));
                    }
                }
            }
            return (result && (LicensesFileResult != null));
        }

        /// <summary>
        /// license_key is sent as the instance_key value of the PATCH body.
        /// </summary>
        public async Task<bool> PatchInstanceCodeAsync(string url, string license_id, string license_key, string client_name)
        {
            var result = await PatchInstanceCodeInternalAsync(url, license_id, license_key, client_name);
            return result;
        }

        /// <summary>
        /// Builds the PATCH method by name and sends a JSON body holding only instance_key, with no
        /// Authorization header.
        /// </summary>
        private async Task<bool> PatchInstanceCodeInternalAsync(string url, string license_id, string instance_key, string client_name)
        {
            HttpStatusCode? result = null;
            PatchInstanceCodeResult = null;
            PatchInstanceCodeContent = string.Empty;
            PatchInstanceCodeData = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                client.Timeout = TimeSpan.FromMilliseconds(timeout);
                // Doubled braces are literal braces in string.Format, so an instance_key of "K1"
                // gives {"instance_key":"K1"}.
                string json = string.Format("{{\"instance_key\":\"{0}\"}}", instance_key);
                var method = new HttpMethod("PATCH");
                var request = new HttpRequestMessage(method, url)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                    // StringContent does not override ToString, so only its type name is logged.
                    logger.Debug($"building request content for PatchInstanceCodeInternal: {request.Content.ToString()}");
                    logger.Debug($"building request url for PatchInstanceCodeInternal: {url}");                
                var response = client.SendAsync(request).Result;
                logger.Info($"PatchInstanceCode request sent and response received");
                var responseString = await response.Content.ReadAsStringAsync();
                PatchInstanceCodeContent = responseString;
                    logger.Debug($"PatchInstanceCodeContent set to: {responseString}");
                    PatchInstanceCodeResult = response.StatusCode;
                    logger.Debug($"PatchInstanceCodeResult set to: {response.StatusCode}");
                // A body that is not JSON throws here, after PatchInstanceCodeContent and
                // PatchInstanceCodeResult are already set.
                PatchInstanceCodeData = JsonConvert.DeserializeObject(responseString);
                result = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside PatchInstanceCodeInternal. ");
                }
            }
            // True unless a 200 arrived, including after an exception.
            return result != HttpStatusCode.OK;
        }
        /// <summary>
        /// Synchronous twin with the same fields and return rule. No client.Timeout is set, and the
        /// body is read with .Result.
        /// </summary>
        private bool PatchInstanceCodeInternal(string url, string license_id, string instance_key, string client_name)
        {
            HttpStatusCode? result = null;
            PatchInstanceCodeResult = null;
            PatchInstanceCodeContent = string.Empty;
            PatchInstanceCodeData = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    string json = string.Format("{{\"instance_key\":\"{0}\"}}", instance_key);
                    var method = new HttpMethod("PATCH");
                    var request = new HttpRequestMessage(method, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                    logger.Debug($"building request content for PatchInstanceCodeInternal: {request.Content.ToString()}");
                    logger.Debug($"building request url for PatchInstanceCodeInternal: {url}");
                    var response = client.SendAsync(request).Result;
                    logger.Info($"PatchInstanceCode request sent and response received");
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    PatchInstanceCodeContent = responseString;
                    logger.Debug($"PatchInstanceCodeContent set to: {responseString}");
                    PatchInstanceCodeResult = response.StatusCode;
                    logger.Debug($"PatchInstanceCodeResult set to: {response.StatusCode}");
                    PatchInstanceCodeData = JsonConvert.DeserializeObject(responseString);
                    result = response.StatusCode;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error inside PatchInstanceCodeInternal. ");
                }
            }
            return result != HttpStatusCode.OK;
        }
    }
}
