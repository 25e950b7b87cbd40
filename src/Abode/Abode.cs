/*
 * Runs a login session against a remote REST service and saves what it returns. The constructor
 * sets up state and timers, then calls login. login posts the credentials and, when the reply
 * carries a token, fetches an access token and writes the device and panel JSON to files beside
 * the executable. Every request goes through DoHttpRequest, which reads the token, access_token
 * and cookies kept in the shared state struct and saves any returned cookie, so the login steps
 * must run in order. Values are taken from replies by GetJSONItem, a plain text search rather than
 * a JSON parser. Timer callbacks pass their work to the thread pool, and the event-socket methods
 * keep their connection flags in state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using Microsoft.VisualBasic;

namespace Abode
{
    /// <summary>
    /// Building an instance performs network I/O, because the constructor ends by calling login.
    /// </summary>
    public class Abode
    {
        /// <summary>
        /// All fields are strings. login sets mfa_enabled to "1" when the reply names an MFA type.
        /// Updated and GetDataValue compare id with the configured user name.
        /// </summary>
        public struct UserInfo
        {
            public string id;
            public string plan;
            public string mfa_enabled;
        }

        public struct PanelInfo
        {
            public string ip;
            public string online;
            public string battery;
            public string ac_fail;
            public string area1_mode;
            public string area2_mode;
        }

        /// <summary>
        /// Session data shared by every request: token and access_token become headers and cookies
        /// is sent back as-is, so clearing them makes later requests go out without credentials.
        /// The struct sits in a field and is changed in place through state.x; copying it into a
        /// local would change only the copy.
        /// </summary>
        public struct StateInfo
        {
            public string uuid;
            public string access_token;
            public bool webSocketConnected;
            public string cookies;
            public string token;
            public string localModeChange;
            public DateTime expires;
            public bool webSocketConnectAttempt;
            /// <summary>
            /// Both times stay at DateTime.MinValue until assigned, so their age checks in
            /// checkSocketTimeout exceed any limit.
            /// </summary>
            public DateTime lastMsgReceived;
            public DateTime webSocketPingTimeout;
        }

        private string[] arrFault;

        /// <summary>
        /// Read once when the type initializes. Request paths start with "/" and are appended
        /// directly, so an override should have no trailing slash.
        /// </summary>
        private static readonly string ABODE_BASE_URL = Environment.GetEnvironmentVariable("ABODE_BASE_URL") ?? "https://my.goabode.com";
        private const string sGraphicPath = "/images/HomeSeer/status/";
        private const string SPACE = " ";
        private const string COMMA = ",";
        private const string ONE = "1";

        /// <summary>
        /// A double-quote character, used both to build and to search JSON text.
        /// </summary>
        private const string q = "\"";
        /// <summary>
        /// Sent as mfa_code in every login body. Any non-empty value makes Updated log in again.
        /// </summary>
        private string sMfa_code;

        private System.Timers.Timer _socketTimer;

        /// <summary>
        /// Assigning a timer first unhooks socketTimer_Elapsed from the old timer and then hooks it
        /// to the new one, so a replaced timer no longer calls the handler. Removing with a freshly
        /// built delegate works because delegates compare equal by target and method. The setter is
        /// synchronized on the instance, so two replacements cannot interleave.
        /// </summary>
        private System.Timers.Timer socketTimer
        {
            get
            {
                return _socketTimer;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                ElapsedEventHandler eventHandler = new ElapsedEventHandler(socketTimer_Elapsed);
                if (_socketTimer != null)
                {
                    _socketTimer.Elapsed -= eventHandler;
                }

                _socketTimer = value;
                if (_socketTimer != null)
                {
                    _socketTimer.Elapsed += eventHandler;
                }
            }
        }

        private System.Timers.Timer _refreshTimer;

        /// <summary>
        /// Same swap pattern as socketTimer, wired to refreshTimer_Elapsed.
        /// </summary>
        private System.Timers.Timer refreshTimer
        {
            get
            {
                return _refreshTimer;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                ElapsedEventHandler eventHandler = new ElapsedEventHandler(refreshTimer_Elapsed);
                if (_refreshTimer != null)
                {
                    _refreshTimer.Elapsed -= eventHandler;
                }

                _refreshTimer = value;
                if (_refreshTimer != null)
                {
                    _refreshTimer.Elapsed += eventHandler;
                }
            }
        }

        private System.Timers.Timer _pingTimer;

        /// <summary>
        /// Same swap pattern as socketTimer, wired to pingTimer_Elapsed.
        /// </summary>
        private System.Timers.Timer pingTimer
        {
            get
            {
                return _pingTimer;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                ElapsedEventHandler eventHandler = new ElapsedEventHandler(pingTimer_Elapsed);
                if (_pingTimer != null)
                {
                    _pingTimer.Elapsed -= eventHandler;
                }

                _pingTimer = value;
                if (_pingTimer != null)
                {
                    _pingTimer.Elapsed += eventHandler;
                }
            }
        }

        private bool bShutdown;
        private string path;
        /// <summary>
        /// Directory separator chosen in the constructor; it joins path with the names of the JSON
        /// dump files.
        /// </summary>
        private string slash;
        private StateInfo state;
        private UserInfo user;
        private PanelInfo panel;
        /// <summary>
        /// login calls this lazily when no uuid is set. The uuid then goes out as the client
        /// identifier in every login from this instance.
        /// </summary>
        private void Initialize()
        {
            state.uuid = Guid.NewGuid().ToString();
            state.cookies = "";
        }

        public Abode()
        {
            arrFault = new string[] { "no_faults", "low_battery", "tempered", "supervision", "out_of_order", "no_response", "jammed", "zwave_fault" };

            // +++++ Personal Access Tokens and two-factor authentication +++++
            sMfa_code = "";

            path = My.MyProject.Application.Info.DirectoryPath;

            state = new StateInfo();
            user = new UserInfo();
            panel = new PanelInfo();

            // InStr returns 0 when the path has no backslash, so "/opt/app" gets "/" and "C:\app"
            // gets "\".
            if (Strings.InStr(path, @"\", CompareMethod.Binary) == 0)
                slash = @"/";
            else
            {
                slash = @"\";
            }

            state.webSocketConnectAttempt = false;

            // Both timers are left stopped here. Of these, restartEventSocket only ever starts
            // refreshTimer.
            pingTimer = new System.Timers.Timer();
            // Poll the Abode sensors every x milliseconds
            pingTimer.Stop();
            // 5 * 60 * 60 * 1000 = 18,000,000 ms, which is five hours and well within int range.
            pingTimer.Interval = 5  // Hours
                * 60  // Minutes
                * 60  // Seconds
                * 1000; // ms
            pingTimer.AutoReset = true;

            refreshTimer = new System.Timers.Timer();
            // Poll the Abode sensors every x milliseconds
            refreshTimer.Stop();
            refreshTimer.Interval = 5  // Hours
                * 60  // Minutes
                * 60  // Seconds
                * 1000; // ms
            refreshTimer.AutoReset = true;

            // Runs last so the uuid and timers already exist before the first request.
            login();
        }

        /// <summary>
        /// Returns the raw text of the first value whose key matches exactly, or "" when the key is
        /// missing. Quoted strings come back without their quotes, arrays without their brackets,
        /// and other values up to the next comma or closing brace. Example: key token in
        /// {"token":"abc","x":1} gives abc.
        /// </summary>
        public string GetJSONItem(string sKey, string sPayload)
        {
            int iStart = Strings.InStr(sPayload, q + sKey + q + ":", CompareMethod.Binary);
            if (iStart == 0)
                return "";

            // InStr is 1-based. Skipping the key, its two quotes and the colon (length + 3) leaves
            // iStart on the first value character: for "token" at position 2, iStart = 2 + 8 = 10,
            // the opening quote of "abc".
            iStart = iStart + (sKey.Length + 3);
            string sEndChr = "";
            // Substring is 0-based, hence iStart - 1 to read the character at 1-based position
            // iStart.
            string sStartChr = sPayload.Substring(iStart - 1, 1);
            if (Operators.CompareString(sStartChr, q, false) == 0)
                sEndChr = q;
            else if (Operators.CompareString(sStartChr, @"[", false) == 0)
                sEndChr = @"]";
            else
            {
                sEndChr = COMMA;
            }

            // The search starts after the opening character, so a quoted value does not end on its
            // own opening quote.
            int iEnd = Strings.InStr(iStart + 1, sPayload, sEndChr, CompareMethod.Binary);
            if (iEnd == 0)
            {
                // When no end character is found, the value is treated as the last member and ends
                // at the closing brace.
                iEnd = Strings.InStr(iStart + 1, sPayload, "}", CompareMethod.Binary);
                if (iEnd == 0)
                    return "";
            }

            // For {"x":12,"y":2}, iStart = 6 and iEnd = 8, so the comma branch returns
            // Substring(5, 2) = "12". The quoted branch skips the opening quote: in the token
            // example, Substring(10, 14 - 10 - 1) = "abc".
            if (Operators.CompareString(sEndChr, COMMA, false) == 0)
                return sPayload.Substring(iStart - 1, iEnd - iStart);
            else
            {
                return sPayload.Substring(iStart, iEnd - iStart - 1);
            }
        }

        /// <summary>
        /// Must run after ParseLogin, so that the API-key header goes out with the claims request.
        /// A reply without access_token stores "", which stops the bearer header on later requests.
        /// </summary>
        private void GetAccessToken()
        {
            string sReply;

            // Abode returns a payload that contains the access_token.
            // We strip it off of the payload and store that for future use.
            sReply = DoHttpRequest("GET", "/api/auth2/claims");
            state.access_token = GetJSONItem("access_token", sReply);
        }

        private void ParseLogin(string sReply)
        {
            state.token = GetJSONItem("token", sReply);
        }

        private string GetPanel()
        {
            //  Get and Parse name/value pairs from the panel
            return DoHttpRequest("GET", "/api/v1/panel");
        }

        /// <summary>
        /// Overwrites Panel.json on every call. A failed request writes DoHttpRequest's
        /// "~"-prefixed error text to the file.
        /// </summary>
        private void ParsePanel(string sPanel)
        {
            Console.WriteLine("Panel " + sPanel);
            My.MyProject.Computer.FileSystem.WriteAllText($@"{path}{slash}Panel.json", sPanel, false);
        }

        private string GetUser()
        {
            return DoHttpRequest("GET", "/api/v1/user");
        }

        private void ParseUser(string sUser)
        {
            Console.WriteLine("User " + sUser);
        }


        /// <summary>
        /// Overwrites Devices.json the same way, error text included.
        /// </summary>
        private void ParseDevices(string sReply)
        {
            Console.WriteLine("Devices " + sReply);
            My.MyProject.Computer.FileSystem.WriteAllText($@"{path}{slash}Devices.json", sReply, false);
        }

        private string GetDevices()
        {
            // Get and Parse name/value pairs
            return DoHttpRequest("GET", "/api/v1/devices");
        }

        private void ParseDevice(string sDeviceId, string sReply)
        {
            Console.WriteLine(sReply);
        }

        private string GetDevice(string sDeviceId)
        {
            return DoHttpRequest("GET", "/api/v1/devices/" + sDeviceId);
        }

        private bool ValidateSession()
        {
            return false;
        }

        private void Unschedule()
        {
        }

        /// <summary>
        /// cookies and uuid are kept, so the next login reuses the same client identifier and
        /// session cookie.
        /// </summary>
        private void StateClear()
        {
            state.token = "";
            state.access_token = "";
        }

        private void ClearLoginState()
        {
            StateClear();
            Unschedule();
        }

        /// <summary>
        /// Requests the user record first. When user.id is empty and a token is held, the login
        /// state is cleared; otherwise the user is parsed and the access token refetched.
        /// </summary>
        private string GetDataValue(string sKey)
        {
            string sUser = GetUser();
            bool bInitialized = Operators.CompareString(user.id, "", false) != 0;
            if (!bInitialized)
            {
                if (Operators.CompareString(state.token, "", false) != 0)
                    ClearLoginState();
            }
            else
            {
                ParseUser(sUser);
                GetAccessToken();
            }

            // Conversions.ToString turns the flag into "True" or "False".
            return Conversions.ToString(bInitialized);
        }

        private string GetChildDevice(string sKey)
        {
            return null;
        }

        /// <summary>
        /// Logs in again when an MFA code is set, no token is held, or the configured user name
        /// differs from user.id; otherwise it only validates the session.
        /// </summary>
        private void Updated()
        {
            if (!(Operators.CompareString(sMfa_code, "", false) == 0 && Operators.CompareString(state.token, "", false) != 0) || Operators.CompareString(Module1.sUsername, user.id, false) != 0)
                login();
            else
            {
                ValidateSession();
            }
        }

        /// <summary>
        /// The login state is cleared whether or not the logout request was sent.
        /// </summary>
        private void logout()
        {
            if (Operators.CompareString(state.token, "", false) != 0 && ValidateSession())
            {
                string sReply = DoHttpRequest("POST", "/api/v1/logout");
                TerminateEventSocket();
            }

            ClearLoginState();
        }

        /// <summary>
        /// Saves the panel and reconnects the event socket, but only while ValidateSession returns
        /// true.
        /// </summary>
        private void Refresh()
        {
            if (ValidateSession())
            {
                ParsePanel(GetPanel());
                // get state of all devices and set values
                if (!state.webSocketConnected)
                    connectEventSocket();
            }
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled: a"b\c becomes a\"b\\c. null becomes "".
        /// </summary>
        private static string JsonEscape(string sValue)
        {
            if (sValue == null)
                return "";

            return sValue.Replace(@"\", @"\\").Replace(q, @"\" + q);
        }

        private void login()
        {
            // CompareString treats null as "", so a new struct's null uuid also triggers
            // Initialize.
            if (Operators.CompareString(state.uuid, "", false) == 0)
                Initialize();

            string sPost;
            string sReply;
            string sType;

            // +++++ Personal Access Tokens and two-factor authentication +++++
            var json = new System.Text.StringBuilder();
            json.Append("{");
            json.Append(q + "id" + q + ":" + q + JsonEscape(Module1.sUsername) + q);
            json.Append(COMMA);
            json.Append(q + "password" + q + ":" + q + JsonEscape(Module1.sPassword) + q);
            json.Append(COMMA);
            // An empty sMfa_code still goes out as an empty string.
            json.Append(q + "mfa_code" + q + ":" + q + JsonEscape(sMfa_code) + q);
            json.Append(COMMA);
            // uuid comes from Guid.ToString, whose characters need no escaping.
            json.Append(q + "uuid" + q + ":" + q + state.uuid + q);
            json.Append(COMMA);
            // remember_me goes out as the bare number 1, and the object is closed here.
            json.Append(q + "remember_me" + q + ":" + ONE + "}");
            sPost = json.ToString();
            json = null;
            sReply = DoHttpRequest("POST", "/api/auth2/login", sPost);
            // A non-empty mfa_type means a second factor is required; no token is parsed and the
            // login stops here.
            sType = GetJSONItem("mfa_type", sReply);
            if (Operators.CompareString(sType, "", false) != 0)
            {
                user.mfa_enabled = ONE;

                Console.WriteLine(Module1.sUsername + " is logged in and requires " + sType + " Multi-Factor Authentication");
            }
            else if (sReply.Contains("token"))
            {
                ParseLogin(sReply);
                GetAccessToken();
                GetState();
            }
        }

        /// <summary>
        /// DoHttpRequest already catches request failures, so exceptions here come mainly from the
        /// file writes in the parse methods.
        /// </summary>
        private void GetState()
        {
            try
            {
                ParseDevices(GetDevices());
                ParsePanel(GetPanel());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Abode GetState " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a PUT with no body for area 1. localModeChange is recorded only when the reply's
        /// area value is "1".
        /// </summary>
        private void ChangeMode(string new_mode)
        {
            if (Operators.CompareString(new_mode, "", false) != 0)
            {
                string sReply = DoHttpRequest("PUT", "/api/v1/panel/mode/1/" + new_mode);
                if (Operators.CompareString(GetJSONItem("area", sReply), ONE, false) == 0)
                    // panel should tell us what mode it is now
                    state.localModeChange = new_mode;
            }
        }

        private void updateMode(string new_mode)
        {
            bool dummy = Conversions.ToBoolean(GetChildDevice("x"));
        }

        private void storeCookies(string cookies)
        {
            state.cookies = cookies;
        }

        /// <summary>
        /// Returns the response body, "" when the POST body could not be written, or "~" plus the
        /// error message when the response failed. Credentials and cookies come from state at call
        /// time.
        /// </summary>
        private string DoHttpRequest(string method, string path, string body = null)
        {
            string sErr = "";
            string sReply = "";
            string sLog = "";
            var headers = new List<string>();

            // CompareString treats null as "", so a missing token adds no header.
            if (Operators.CompareString(state.token, "", false) != 0)
                headers.Add("ABODE-API-KEY:" + state.token);

            if (Operators.CompareString(state.access_token, "", false) != 0)
                headers.Add("Authorization: Bearer " + state.access_token);

            if (Operators.CompareString(state.cookies, "", false) != 0)
                headers.Add("Cookie:" + state.cookies);

            // Both settings are process-wide and are reassigned on every call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            ServicePointManager.Expect100Continue = false;

            var request = (HttpWebRequest)WebRequest.Create(ABODE_BASE_URL + path);
            request.Method = method;
            // Ten seconds, covering both the request stream and GetResponse.
            request.Timeout = 10000;
            request.UserAgent = "mcsMQTT";

            foreach (string h in headers)
                request.Headers.Add(h);

            // Host is set explicitly to the authority of the final URI, including any port from
            // ABODE_BASE_URL.
            request.Host = request.RequestUri.Authority;

            sErr = "";
            sReply = "";
            HttpWebResponse response = null;

            // Begin the POST
            if (Operators.CompareString(method, "POST", false) == 0 && body != null)
            {
                request.ContentType = "application/json";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                request.ContentLength = data.Length;
                System.IO.Stream stream = null;

                try
                {
                    stream = request.GetRequestStream();
                    stream.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    sErr = ex.Message;
                    Console.WriteLine("Abode POST Error for " + path + " " + ex.Message);
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }

            // Begin the Get
            if (Operators.CompareString(sErr, "", false) == 0)
            {
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        sReply = streamReader.ReadToEnd();
                    }
                    try
                    {
                        // Abode sends back cookies in response header... this snags the session cookie which is necessary for the websocket connection
                        string cookies = response.Headers["Set-Cookie"];
                        // A missing header returns null, which CompareString treats as empty, so
                        // stored cookies stay. A new header replaces the whole stored string.
                        if (Operators.CompareString(cookies, "", false) != 0)
                            storeCookies(cookies);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                catch (Exception ex)
                {
                    // An error response still holds a connection, so it is disposed before the
                    // message is recorded.
                    if (ex is WebException wx && wx.Response != null)
                        wx.Response.Dispose();
                    sErr = ex.Message;
                    // The "~" prefix marks failure in the returned text. Callers that search it
                    // with GetJSONItem usually find no keys and get "".
                    sReply = "~" + sErr;
                    Console.WriteLine("Abode REST Error for " + path + " " + ex.Message);
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                        response.Dispose();
                    }
                }
            }

            return sReply;
        }

        private void connectEventSocket()
        {
            try
            {
                string sessionid = "";

                if (Operators.CompareString(state.cookies, "", false) != 0)
                {
                    // Takes the SESSION cookie value. For "SESSION=abc; Path=/", InStr gives 1,
                    // iStart becomes 9, the ";" is at 12, and Substring(8, 3) yields "abc".
                    // Without a following ";" the session id stays empty.
                    int iStart = Strings.InStr(state.cookies, "SESSION=", CompareMethod.Binary);
                    if (iStart > 0)
                    {
                        iStart = iStart + 8;
                        int iEnd = Strings.InStr(iStart, state.cookies, ";", CompareMethod.Binary);
                        if (iEnd > 0)
                            sessionid = state.cookies.Substring(iStart - 1, iEnd - iStart);
                    }
                }

                string[] sParams = new[] { "\"Origin=\"https://my.goabode.com/\"" };
                if (Operators.CompareString(sessionid, "", false) != 0)
                {
                    Array.Resize(ref sParams, 2);
                    sParams[1] = "SESSION=\"" + sessionid + "\"";
                    sParams[1] = sessionid;
                }

                // Assigning through the property unhooks any previous socket timer before the new
                // one is hooked.
                socketTimer = new System.Timers.Timer();
                // Poll the Abode every x milliseconds
                socketTimer.Stop();
                socketTimer.Interval = 5 * 60 * 60 * 1000; // 5 hours
                socketTimer.AutoReset = true;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Public entry point for incoming socket text; each message is passed straight to
        /// ParseEvent.
        /// </summary>
        public void wsMessage(string sData)
        {
            ParseEvent(sData);
        }

        /// <summary>
        /// Each Elapsed handler only queues work on the thread pool, so slow network calls do not
        /// hold the timer callback.
        /// </summary>
        private void socketTimer_Elapsed(object Sender, System.Timers.ElapsedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(_ => checkSocketTimeout());
        }

        private void pingTimer_Elapsed(object Sender, System.Timers.ElapsedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(_ => sendPing());
        }

        private void refreshTimer_Elapsed(object Sender, System.Timers.ElapsedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(_ => Refresh());
        }

        /// <summary>
        /// A connected socket is restarted only when both the last message and the ping deadline
        /// are more than 330 seconds (5.5 minutes) old. A disconnected socket triggers a reconnect.
        /// </summary>
        private void checkSocketTimeout()
        {
            if (state.webSocketConnected)
            {
                if (DateAndTime.DateDiff(DateInterval.Second, state.lastMsgReceived, DateAndTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) > 330L  // Checks if pre-emtive ping timed out
                   && DateAndTime.DateDiff(DateInterval.Second, state.webSocketPingTimeout, DateAndTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) > 330L) // Checks if ping did not receive a pong
                    restartEventSocket();
            }
            else
            {
                connectEventSocket();
            }
        }

        /// <summary>
        /// Resetting both flags makes the next checkSocketTimeout treat the socket as disconnected.
        /// </summary>
        private void TerminateEventSocket()
        {
            // Will be called by the logout actions that terminates the connection

            try
            {
                state.webSocketConnected = false;
                state.webSocketConnectAttempt = false;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears the socket flags and starts refreshTimer, whose Refresh calls reconnect while the
        /// socket is flagged as disconnected.
        /// </summary>
        private void restartEventSocket()
        {
            TerminateEventSocket();
            refreshTimer.Start();
        }

        private void sendPing()
        {
        }

        private void sendPong()
        {
        }

        private void receivePong()
        {
        }

        // Routines for filtering hit and miss devices, these are spurious events
        private string[] DevicesToIgnore()
        {
            // Each call builds a new array, so callers cannot change the list seen by others.
            return new[] { "Iota Cam" };
        }

        private string[] EventsToIgnore()
        {
            // Also a fresh array on every call.
            return new[] { "alarm.add", "alarm.ignore", "alarm.del", "nest.refresh.true" };
        }

        private void ParseEvent(string sData)
        {
            Console.WriteLine(sData);
        }
    }
}
