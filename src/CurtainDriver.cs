/*
 * Drives a curtain motor over a local TCP link: it polls the motor's status, sends open, close,
 * stop and percentage commands, and allows movement only while a licence check passes. A timer
 * calls Queue. Queue runs CheckLicense, then under the gate lock checks the settings, takes a
 * snapshot of the address, id, key, generation and any pending command, sets busy, and hands the
 * network exchange to a thread-pool Work item. Work talks to the motor through Tuya33Client, then
 * takes the lock again and applies the result only if the captured generation still matches.
 * Setting changes, Connect, Disconnect and Dispose increment generation, so results still in
 * flight are dropped. Licence state lives in fields that CheckLicense and FinishLicenseCheck
 * update; a saved offline licence is tried before any HTTPS request.
 */
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ExtensionDevice_SOLVADOR_Curtain
{
    /// <summary>
    /// Timer callbacks, thread-pool work, the HTTPS callback and UI commands all reach the shared
    /// fields below through locks on gate.
    /// </summary>
    public sealed class CurtainDriver : AExtensionDevice, ICloudConnected, ISerial
    {
        private readonly object gate = new object();
        private readonly CommandFeedback feedback = new CommandFeedback();
        /// <summary>
        /// Records poll successes and failures and decides whether the motor still counts as
        /// online; it is reset on connection-setting changes and on Disconnect.
        /// </summary>
        private readonly ConnectionHealth health = new ConnectionHealth();
        /// <summary>
        /// Monotonic millisecond timestamps for health and feedback, so changes to the wall clock
        /// do not affect online timing or feedback display.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Id returned by feedback.Begin for the queued command; Work passes it back to
        /// feedback.Complete so the outcome is matched to the right command.
        /// </summary>
        private long pendingFeedback;
        /// <summary>
        /// Last failure text printed to the console, so a failure that repeats on every poll is
        /// printed once.
        /// </summary>
        private string lastDiagnostic;
        /// <summary>
        /// Most recent parsed status; Clear sets it to null, and toggle and position display read
        /// it.
        /// </summary>
        private CurtainReading lastReading;
        /// <summary>
        /// At most one command is queued; a newer command replaces it, except that a queued "stop"
        /// cannot be replaced by a move.
        /// </summary>
        private string ip = "", id = "", key = "", pendingCommand;
        /// <summary>
        /// busy is true while a Work item runs, which keeps exchanges to one at a time; running is
        /// set by Connect and cleared by Disconnect and Dispose.
        /// </summary>
        private bool running, disposed, busy;
        /// <summary>
        /// Work captures this value as epoch and discards its result if the value has changed by
        /// the time it finishes.
        /// </summary>
        private int generation;
        /// <summary>
        /// Created once in Connect and kept across Disconnect; Queue does nothing while running is
        /// false.
        /// </summary>
        private CTimer timer;
        private readonly PropertyValue<string> position, connection, tile, result, tileIcon, licence;
        private readonly PropertyValue<bool> canMove;
        /// <summary>
        /// Set from the TapTileToToggle attribute; when false, GetUiDefinition removes the
        /// main-page navigation attribute.
        /// </summary>
        private bool showAdditionalControls = true;
        /// <summary>
        /// _lastLicenceReport holds the last status sent to the error log, so each change is logged
        /// once.
        /// </summary>
        private string _licenseKey = "", _licenseStatus = "Checking", _lastLicenceReport;
        /// <summary>
        /// _stopping starts true, so no licence check runs before Connect; _licenseCheckInProgress
        /// keeps checks from overlapping.
        /// </summary>
        private bool _stopping = true, _licenseCheckPending = true, _licenseCheckInProgress, _licenseChecked, _licenseValid;
        /// <summary>
        /// Earliest time an "unavailable" result is checked again; FinishLicenseCheck sets it 60
        /// seconds after each check ends.
        /// </summary>
        private DateTime _retryLicenseUtc = DateTime.MinValue;
        /// <summary>
        /// Only holds a value while a valid trial is in force.
        /// </summary>
        private DateTime? _trialExpiresUtc;
        /// <summary>
        /// One client is reused for every licence request, with a 15-second timeout and redirects
        /// turned off.
        /// </summary>
        private readonly HttpsClient _licenseClient = new HttpsClient
        {
            TimeoutEnabled = true,
            Timeout = 15,
            PeerVerification = true,
            HostVerification = true,
            AllowAutoRedirect = false
        };

        /// <summary>
        /// Reads the flag under the lock; when it is false, every ` navigation="show:MainPage"`
        /// attribute is removed from the base definition.
        /// </summary>
        protected override string GetUiDefinition(string uiFolderPath)
        {
            lock (gate)
            {
                string definition = base.GetUiDefinition(uiFolderPath);
                return showAdditionalControls ? definition : definition.Replace(" navigation=\"show:MainPage\"", "");
            }
        }

        /// <summary>
        /// Creates all properties before any settings arrive, then uses Clear to show the prompt
        /// for motor settings.
        /// </summary>
        public CurtainDriver()
        {
            licence = Text("licence"); licence.Value = "Checking licence";
            tileIcon = Text("tileIcon"); tileIcon.Value = "icShadesOpenLeftRightToCenter";
            position = Text("position"); connection = Text("connection"); tile = Text("tile"); result = Text("result");
            canMove = CreateProperty<bool>(new PropertyDefinition("canMove", "Movement available", DevicePropertyType.Boolean));
            Clear("Enter motor settings");
            result.Value = "No command sent";
        }

        private PropertyValue<string> Text(string name)
        { return CreateProperty<string>(new PropertyDefinition(name, name, DevicePropertyType.String)); }

        /// <summary>
        /// Puts the device into a not-connected state: no reading, no movement, position "Unknown",
        /// with the given text on both connection and tile. It does not Commit, so each caller
        /// commits after it.
        /// </summary>
        private void Clear(string text)
        {
            feedback.Clear();
            Connected = false; canMove.Value = false; lastReading = null;
            position.Value = "Unknown"; connection.Value = text; tile.Value = text;
        }

        private void RefreshCommandFeedback()
        {
            // Overlays the feedback text on the position only when movement is licensed, the motor
            // is connected and a reading exists; the tile mirrors the position only while movement
            // is allowed.
            if (!LicenceAllowsMovement() || !Connected || lastReading == null) return;
            position.Value = feedback.Display(clock.ElapsedMilliseconds,
                lastReading.DisplayPosition);
            if (canMove.Value) tile.Value = position.Value;
        }

        /// <summary>
        /// The transport does nothing; the protocol exists to forward user attributes into Setting.
        /// </summary>
        public void Initialize()
        {
            ConnectionTransport = new CurtainTransport();
            DeviceProtocol = new CurtainProtocol(ConnectionTransport, Id, Setting);
            DeviceProtocol.Initialize(DriverData);
        }

        /// <summary>
        /// Receives user attributes. TapTileToToggle is handled apart from the rest: the value is
        /// swapped under the lock, and the UI-changed event is raised after the lock is released
        /// and only when the value differs. Text that is not a boolean is ignored.
        /// </summary>
        private void Setting(string name, string value)
        {
            if (name == "TapTileToToggle")
            {
                bool show;
                if (!bool.TryParse(value, out show)) return;
                bool changed;
                lock (gate) { changed = showAdditionalControls != show; showAdditionalControls = show; }
                if (changed) RaiseUiDefinitionChangedEvent();
                return;
            }
            lock (gate)
            {
                // A new licence key clears licence state and any queued command; the next Queue
                // tick starts a fresh check, and FinishLicenseCheck discards any check still
                // running for the old key.
                if (name == "LicenseKey")
                {
                    feedback.Clear();
                    _licenseKey = (value ?? "").Trim();
                    _licenseCheckPending = true;
                    _licenseChecked = false;
                    _licenseValid = false;
                    _retryLicenseUtc = DateTime.MinValue;
                    pendingCommand = null;
                    ReportLicenceStatus();
                    return;
                }
                // The local key is not trimmed, because its UTF-8 bytes become the AES key and
                // must number exactly 16.
                if (name == "MotorIp") ip = (value ?? "").Trim();
                else if (name == "DeviceId") id = (value ?? "").Trim();
                else if (name == "LocalKey") key = value ?? "";
                else return;
                // Any connection-setting change bumps generation so replies for the old motor are
                // dropped, and it resets health and the diagnostic memory.
                generation++; pendingCommand = null; health.Reset(); lastDiagnostic = null;
                Clear("Connecting");
                Commit();
            }
        }

        public override void Connect()
        {
            lock (gate)
            {
                if (disposed) return;
                running = true;
                _stopping = false;
                _licenseCheckPending = true;
                generation++;
                // The first tick comes after 1 second and then every 2 seconds; a reconnect reuses
                // the existing timer.
                if (timer == null) timer = new CTimer(_ => Queue(), null, 1000, 2000);
            }
        }

        /// <summary>
        /// Called by the timer, by DoCommand, and at the end of Work when another command is
        /// waiting. CheckLicense runs before the lock is taken because it takes gate itself.
        /// </summary>
        private void Queue()
        {
            CheckLicense();
            string address, deviceId, localKey, cmd;
            int epoch; long feedbackId;
            lock (gate)
            {
                if (!running || disposed) return;
                // Once health no longer reports online, a connected device is cleared to "Offline"
                // here, even between failed polls.
                if (Connected && !health.Online(clock.ElapsedMilliseconds))
                {
                    Clear("Offline");
                    Commit();
                }
                // While an exchange runs, any pending command stays queued; Work calls Queue again
                // when it finishes.
                if (busy) return;
                // The key must be exactly 16 UTF-8 bytes; otherwise the device is cleared with a
                // prompt and no exchange starts.
                if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(id) || Encoding.UTF8.GetByteCount(key) != 16)
                {
                    Clear("Enter motor IP, device ID and local key"); Commit(); return;
                }
                // The settings are copied so Work never reads fields outside the lock;
                // pendingCommand is cleared so the command is sent once.
                busy = true; address = ip; deviceId = id; localKey = key; epoch = generation; cmd = pendingCommand; feedbackId = pendingFeedback; pendingCommand = null;
                // Movement is checked again at dequeue time, since licence or limits may have
                // changed after queuing; "stop" is exempt.
                if (cmd != null && cmd != "stop" && (!canMove.Value || !LicenceAllowsMovement()))
                {
                    busy = false;
                    feedback.Clear();
                    result.Value = "Movement unavailable - check connection and limits";
                    Commit();
                    return;
                }
            }
            // Network I/O runs off the timer and caller threads.
            ThreadPool.QueueUserWorkItem(_ => Work(address, deviceId, localKey, cmd, epoch, feedbackId));
        }

        private void Work(string address, string deviceId, string localKey, string cmd, int epoch, long feedbackId)
        {
            CurtainReading reading = null;
            bool accepted = false;
            string failure = "Status unavailable";
            // A new client for each exchange; its Stage names the step that failed.
            Tuya33Client tuyaClient = new Tuya33Client();
            try
            {
                lock (gate)
                {
                    // Returning here still runs finally, which clears busy. If the epoch still
                    // matches, a move dropped for licence reasons is reported as not accepted.
                    if (!running || disposed || generation != epoch) return;
                    if (cmd != null && cmd != "stop" && !LicenceAllowsMovement()) return;
                }
                if (cmd != null)
                {
                    // Named commands go in data point "1" as text; a percentage goes in data point
                    // "2" as an integer, so "40" becomes {"2":40}. DoCommand has already limited
                    // percentages to 0–100.
                    JObject dps = cmd == "open" || cmd == "close" || cmd == "stop" ? new JObject { ["1"] = cmd } : new JObject { ["2"] = int.Parse(cmd) };
                    // accepted only means the frame was written without an exception; the device
                    // sends no confirmation, so the state shown comes from later polls.
                    tuyaClient.Exchange(address, deviceId, localKey, dps);
                    accepted = true;
                }
                else
                    reading = CurtainReading.Parse(tuyaClient.Exchange(address, deviceId, localKey));
            }
            catch (Exception ex)
            {
                // Produces text such as "Connecting to motor: TimeoutException".
                failure = tuyaClient.Stage + ": " + ex.GetType().Name;
            }
            finally
            {
                lock (gate)
                {
                    // busy is cleared whatever the epoch is, so a stale exchange never blocks the
                    // next one.
                    busy = false;
                    if (running && !disposed && generation == epoch)
                    {
                        if (cmd != null)
                        {
                            feedback.Complete(feedbackId, accepted, clock.ElapsedMilliseconds);
                            // A failed send is reported as an unknown result, since the frame may
                            // have reached the motor.
                            result.Value = accepted ? "Command sent - awaiting device status" : "Command result unknown - check curtain";
                        }
                        else if (reading == null)
                        {
                            health.Failure();
                            // Prints only when the failure text differs from the last one printed;
                            // a success resets this.
                            if (lastDiagnostic != failure) { CrestronConsole.PrintLine("solvaDor Living Curtain: " + failure); lastDiagnostic = failure; }
                            // One failure only clears the device once health stops reporting it
                            // online.
                            if (!health.Online(clock.ElapsedMilliseconds)) Clear("Offline");
                        }
                        else
                        {
                            health.Success(clock.ElapsedMilliseconds);
                            lastDiagnostic = null;
                            lastReading = reading;
                            feedback.Observe(reading.Closed, reading.Limits);
                            Connected = true;
                            // Movement needs limits reported as set, a known closed value and a
                            // licence; a reading with unknown limits shows as online but cannot
                            // move.
                            canMove.Value = reading.Limits == true && reading.Closed.HasValue && LicenceAllowsMovement();
                            connection.Value = reading.Limits == false ? "Online - limits not set; service track" : (reading.Limits == null ? "Online - limit status unavailable" : "Online - local connection");
                            position.Value = reading.DisplayPosition;
                            // The closed icon is used from 99 percent closed upward.
                            tileIcon.Value = reading.Closed.HasValue && reading.Closed.Value >= 99 ? "icShadesClosed" : "icShadesOpenLeftRightToCenter";
                            tile.Value = canMove.Value ? position.Value : connection.Value;
                            if (!LicenceAllowsMovement()) ReportLicenceStatus();
                        }
                        RefreshCommandFeedback();
                        if (cmd != null && !LicenceAllowsMovement()) ReportLicenceStatus();
                        Commit();
                    }
                }
            }
            // If a command was queued during this exchange, it is sent at once rather than waiting
            // for the next timer tick.
            lock (gate) { if (pendingCommand == null) return; }
            Queue();
        }

        /// <summary>
        /// Accepts "toggle", "open", "close", "stop" or an integer string from 0 to 100; anything
        /// else, such as "101" or "-5", returns Error before the lock is taken.
        /// </summary>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            if (command != "toggle" && command != "open" && command != "close" && command != "stop")
            {
                int percentage;
                if (!int.TryParse(command, out percentage) || percentage < 0 || percentage > 100)
                    return new OperationResult(OperationResultCode.Error);
            }
            lock (gate)
            {
                // Toggle becomes a concrete command chosen by feedback from the last closed value,
                // which is null before any reading.
                if (command == "toggle")
                    command = feedback.NextTileCommand(
                        clock.ElapsedMilliseconds,
                        lastReading == null ? null : lastReading.Closed);
                // "stop" only needs the driver to be running and not disposed; every other command
                // also needs canMove, online health and a licence.
                if (!running || disposed || (command != "stop" && (!canMove.Value || !health.Online(clock.ElapsedMilliseconds) || !LicenceAllowsMovement())))
                    return new OperationResult(OperationResultCode.Error);
                // A queued stop is kept until it is sent; only another stop may replace it.
                if (pendingCommand == "stop" && command != "stop")
                    return new OperationResult(OperationResultCode.Error);
                pendingCommand = command;
                pendingFeedback = feedback.Begin(command);
                result.Value = "Command queued";
                RefreshCommandFeedback();
                Commit();
            }
            // Queue is called after the lock is released, because it takes the lock itself.
            Queue();
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// These programmable operations discard the OperationResult, so a rejected command is
        /// silent to the caller.
        /// </summary>
        [ProgrammableOperation("Open curtain")] public void OpenCurtain() { DoCommand("open", null); }
        [ProgrammableOperation("Close curtain")] public void CloseCurtain() { DoCommand("close", null); }
        [ProgrammableOperation("Stop curtain")] public void StopCurtain() { DoCommand("stop", null); }
        [ProgrammableOperation("Set percentage closed")] public void SetPercentageClosed(int percentage) { DoCommand(percentage.ToString(), null); }
        /// <summary>
        /// Properties cannot be set from outside; both overloads return Error.
        /// </summary>
        protected override IOperationResult SetDriverPropertyValue<T>(string name, T value) { return new OperationResult(OperationResultCode.Error); }
        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string name, T value) { return new OperationResult(OperationResultCode.Error); }

        /// <summary>
        /// The timer keeps running, but Queue returns at once while running is false; the bumped
        /// generation drops any exchange in flight.
        /// </summary>
        public override void Disconnect()
        {
            lock (gate) { running = false; _stopping = true; generation++; pendingCommand = null; health.Reset(); Clear("Disconnected"); Commit(); }
            base.Disconnect();
        }

        /// <summary>
        /// Marks the driver disposed before stopping the timer, so a tick already running exits at
        /// its first check of disposed.
        /// </summary>
        public override void Dispose()
        {
            lock (gate)
            {
                disposed = true; running = false; _stopping = true; generation++; pendingCommand = null;
                if (timer != null) { timer.Stop(); timer.Dispose(); timer = null; }
            }
            base.Dispose();
        }

        /// <summary>
        /// The licence is bound to the MAC address of Ethernet adapter 0.
        /// </summary>
        private string ReadProcessorMacAddress()
        {
            return CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
        }

        /// <summary>
        /// Passes the current licence fields and time to LicencePolicy, so the same rule applies at
        /// every place movement is checked.
        /// </summary>
        private bool LicenceAllowsMovement()
        {
            return LicencePolicy.AllowsMovement(
                _stopping,
                _licenseChecked,
                _licenseValid,
                _licenseStatus,
                _trialExpiresUtc,
                DateTime.UtcNow);
        }

        /// <summary>
        /// Maps the licence fields to a user-facing status, and blanks movement and the tile when
        /// the licence does not allow movement. Every caller holds gate.
        /// </summary>
        private void ReportLicenceStatus()
        {
            string status;
            if (!_licenseChecked) status = "Checking licence";
            else if (_licenseValid) status = _licenseStatus == "active" ? "Licensed" : "Trial active";
            else if (_licenseStatus == "key_required") status = "Licence key required";
            else if (_licenseStatus == "expired") status = "Trial expired";
            else if (_licenseStatus == "invalid") status = "Licence key invalid";
            else status = "Licence check unavailable";
            licence.Value = status;
            if (!LicenceAllowsMovement())
            {
                feedback.Clear();
                canMove.Value = false;
                tile.Value = status;
            }
            Commit();
            // Only a change in status is written to the error log, though properties are committed
            // on every call.
            if (_lastLicenceReport != status)
            {
                _lastLicenceReport = status;
                ErrorLog.Notice("solvaDor Curtains: " + status);
            }
        }

        /// <summary>
        /// Returns the saved signed licence only if OfflineLicence accepts it for this MAC and key;
        /// a missing setting or any exception gives null, which falls through to the online check.
        /// </summary>
        private string LoadVerifiedOfflineLicence(string processorMac, string licenseKey)
        {
            try
            {
                object saved = GetSetting("PurchasedOfflineLicenceV1");
                string value = saved == null ? null : saved.ToString();
                return OfflineLicence.IsValid(value, processorMac, licenseKey)
                    ? value
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Runs on each Queue tick. Under the lock it expires a trial locally, schedules retries,
        /// and claims the check. Outside the lock it tries the saved offline licence, then posts
        /// the MAC and key by HTTPS. Every path ends in FinishLicenseCheck.
        /// </summary>
        private void CheckLicense()
        {
            string licenseKey;
            string processorMac;
            lock (gate)
            {
                // A trial ends here at its expiry time without contacting the server.
                if (!_stopping && _licenseValid && _licenseStatus == "trial" &&
                    _trialExpiresUtc.HasValue && DateTime.UtcNow >= _trialExpiresUtc.Value)
                {
                    _licenseValid = false;
                    _licenseStatus = "expired";
                    _licenseChecked = true;
                    _trialExpiresUtc = null;
                    // A queued stop survives the licence loss; queued moves are dropped.
                    if (pendingCommand != "stop") pendingCommand = null;
                    ReportLicenceStatus();
                }
                // An "unavailable" result is retried once its 60-second retry time has passed;
                // other invalid statuses wait for a new key or a reconnect.
                if (!_stopping && !_licenseValid && _licenseChecked &&
                    _licenseStatus == "unavailable" && DateTime.UtcNow >= _retryLicenseUtc)
                    _licenseCheckPending = true;
                // Only one check runs at a time, and none runs while stopping.
                if (_stopping || !_licenseCheckPending || _licenseCheckInProgress) return;
                licenseKey = _licenseKey ?? string.Empty;
                _licenseCheckPending = false;
                _licenseCheckInProgress = true;
                // While the request is in flight, the licence reads as unchecked and the status as
                // "Checking".
                _licenseChecked = false;
                _licenseStatus = "Checking";
            }

            try
            {
                // With no MAC address, the licence cannot be bound, so the result is "unavailable"
                // and is retried later.
                processorMac = ReadProcessorMacAddress();
                if (string.IsNullOrWhiteSpace(processorMac))
                {
                    FinishLicenseCheck(licenseKey, false, "unavailable");
                    return;
                }
                // A verified saved licence counts as active, and no network request is made.
                if (LoadVerifiedOfflineLicence(processorMac, licenseKey) != null)
                {
                    ErrorLog.Notice("solvaDor Curtains 0.2.0: saved purchased licence verified for offline use.");
                    FinishLicenseCheck(licenseKey, true, "active");
                    return;
                }
                HttpsClientRequest request = new HttpsClientRequest();
                request.Url.Parse("https://licensing.example/shop/license.php");
                request.RequestType = RequestType.Post;
                request.Header.SetHeaderValue("Content-Type", "application/json");
                request.ContentSource = ContentSource.ContentString;
                request.ContentString = new JObject
                {
                    ["product"] = "tuya-curtains",
                    ["mac"] = processorMac,
                    ["key"] = licenseKey
                }.ToString(Newtonsoft.Json.Formatting.None);
                // The callback runs later on the HTTPS client's thread; if the request cannot be
                // dispatched, the check ends at once as "unavailable".
                if (_licenseClient.DispatchAsync(request, delegate(HttpsClientResponse response,
                    HTTPS_CALLBACK_ERROR error)
                {
                    bool valid = false;
                    string status = "unavailable";
                    DateTime? trialExpiresUtc = null;
                    string signedLicence = null;
                    try
                    {
                        // Only 200 and 403 bodies are parsed; other codes, transport errors and
                        // parse exceptions all leave "unavailable".
                        if (error == HTTPS_CALLBACK_ERROR.COMPLETED && response != null &&
                            (response.Code == 200 || response.Code == 403))
                        {
                            JObject payload = JObject.Parse(response.ContentString);
                            // A body with no status counts as "invalid".
                            status = (string)payload["status"] ?? "invalid";
                            if (status == "trial")
                            {
                                DateTime expiry;
                                // A trial with a missing or unparseable expiry throws, which the
                                // catch turns into "unavailable".
                                if (!DateTime.TryParse((string)payload["expires_at"],
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                    out expiry)) throw new Exception("Missing or invalid trial expiry.");
                                trialExpiresUtc = expiry;
                                if (expiry <= DateTime.UtcNow) status = "expired";
                            }
                            // Valid needs code 200, ok true, and either "active" or a trial not
                            // yet expired. A 403 is never valid, but its status, such as
                            // "expired", is still shown.
                            valid = response.Code == 200 && (bool?)payload["ok"] == true &&
                                (status == "active" || (status == "trial" && trialExpiresUtc.HasValue &&
                                trialExpiresUtc.Value > DateTime.UtcNow));
                            // An active licence must include a signed offline licence that
                            // verifies for this MAC and key; otherwise it counts as "unavailable"
                            // and is retried after 60 seconds.
                            if (valid && status == "active")
                            {
                                JObject offline = payload["offline_license"] as JObject;
                                signedLicence = offline == null ? null : offline.ToString(Newtonsoft.Json.Formatting.None);
                                if (!OfflineLicence.IsValid(signedLicence, processorMac, licenseKey))
                                {
                                    valid = false;
                                    status = "unavailable";
                                    signedLicence = null;
                                    CrestronConsole.PrintLine("solvaDor: purchased licence signature verification failed.");
                                }
                            }
                        }
                    }
                    catch (Exception) { valid = false; status = "unavailable"; }
                    FinishLicenseCheck(licenseKey, valid, status, trialExpiresUtc, signedLicence);
                }) != HttpsClient.DISPATCHASYNC_ERROR.NO_ERROR)
                {
                    FinishLicenseCheck(licenseKey, false, "unavailable");
                }
            }
            catch (Exception)
            {
                FinishLicenseCheck(licenseKey, false, "unavailable");
            }
        }

        /// <summary>
        /// Applies a licence result. The in-progress flag is cleared first so a later check can
        /// start, then the result is dropped if the driver is stopping, a newer check is pending,
        /// or the key has changed since the check began.
        /// </summary>
        private void FinishLicenseCheck(string checkedKey, bool valid, string status,
            DateTime? trialExpiresUtc = null, string signedLicence = null)
        {
            lock (gate)
            {
                _licenseCheckInProgress = false;
                if (_stopping || _licenseCheckPending || checkedKey != _licenseKey) return;
                if (valid && status == "active" && signedLicence != null)
                {
                    try
                    {
                        // The saved value is read back and compared. A failure is only logged: the
                        // licence stays valid for this session, but may not survive an offline
                        // restart.
                        SaveSetting("PurchasedOfflineLicenceV1", signedLicence);
                        object persisted = GetSetting("PurchasedOfflineLicenceV1");
                        if (persisted == null || persisted.ToString() != signedLicence)
                            throw new Exception("Licence storage read-back did not match.");
                        ErrorLog.Notice("solvaDor Curtains 0.2.0: purchased licence verified and saved for offline use.");
                    }
                    catch (Exception) { ErrorLog.Notice("solvaDor Curtains 0.2.0: licence valid but could not be saved; offline restart is not yet assured."); }
                }
                _licenseValid = valid;
                _licenseStatus = status;
                _licenseChecked = true;
                _retryLicenseUtc = DateTime.UtcNow.AddSeconds(60);
                // An invalid result drops a queued move but keeps a queued stop.
                if (!valid && pendingCommand != "stop") pendingCommand = null;
                // The expiry is kept only for a valid trial, so CheckLicense can end the trial
                // locally.
                _trialExpiresUtc = valid && status == "trial" ? trialExpiresUtc : null;
                ReportLicenceStatus();
            }
        }
    }

    /// <summary>
    /// Forwards each user attribute to the driver's Setting callback; booleans arrive as "True" or
    /// "False", which bool.TryParse accepts.
    /// </summary>
    public class CurtainProtocol : ABaseDriverProtocol
    {
        private readonly Action<string, string> _receiveSetting;
        public CurtainProtocol(ISerialTransport transport, byte id, Action<string, string> receiveSetting) : base(transport, id) { _receiveSetting = receiveSetting; }
        public override void SetUserAttribute(string attributeId, string attributeValue) { _receiveSetting(attributeId, attributeValue); }
        public override void SetUserAttribute(string attributeId, bool attributeValue) { _receiveSetting(attributeId, attributeValue.ToString()); }
        protected override void ConnectionChangedEvent(bool connection) { }
        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData) { }
    }

    /// <summary>
    /// A transport that does nothing, to satisfy the base driver; all motor traffic goes through
    /// Tuya33Client.
    /// </summary>
    public class CurtainTransport : ATransportDriver
    {
        public override void SendMethod(string message, object[] parameters) { }
        public override void Start() { }
        public override void Stop() { }
    }

    /// <summary>
    /// Builds, encrypts, sends and decodes single request frames. Stage records the step in
    /// progress, so the driver can name where a failure happened.
    /// </summary>
    public sealed class Tuya33Client
    {
        public string Stage { get; private set; } = "Checking settings";
        /// <summary>
        /// Standard reflected CRC-32: the register starts at all ones, uses polynomial 0xEDB88320,
        /// and is inverted at the end. It covers the first count bytes only.
        /// </summary>
        public static uint Crc(byte[] bytes, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int b = 0; b < 8; b++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0);
            }
            return ~crc;
        }
        /// <summary>
        /// Reads a big-endian 32-bit value; Put writes one, so Put(b, 0, 0x55AA) stores 00 00 55
        /// AA.
        /// </summary>
        private static uint Get(byte[] b, int p) { return (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]); }
        private static void Put(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }
        /// <summary>
        /// AES in ECB mode with PKCS7 padding; the 16-byte UTF-8 key gives AES-128, and any other
        /// length would fail in the key setter.
        /// </summary>
        private static byte[] Crypt(byte[] data, string key, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }
        /// <summary>
        /// Frame layout: 16-byte header (marker, sequence 1, command, length), an optional 15-byte
        /// version block, the ciphertext, a CRC and a trailer. For command 7 with 64 cipher bytes,
        /// the frame is 16+15+64+8 = 103 bytes, with length field 87.
        /// </summary>
        public static byte[] Encode(uint command, string json, string key)
        {
            byte[] cipher = Crypt(Encoding.UTF8.GetBytes(json), key, true);
            // Only control frames carry the version block: "3.3" followed by 12 zero bytes.
            int version = command == 7 ? 15 : 0;
            byte[] frame = new byte[16 + version + cipher.Length + 8];
            // The length field counts everything after the 16-byte header, including the CRC and
            // trailer.
            Put(frame, 0, 0x55AA); Put(frame, 4, 1); Put(frame, 8, command); Put(frame, 12, (uint)(frame.Length - 16));
            if (version > 0)
            {
                frame[16] = (byte)'3'; frame[17] = (byte)'.'; frame[18] = (byte)'3';
            }
            Buffer.BlockCopy(cipher, 0, frame, 16 + version, cipher.Length);
            // The CRC covers everything before it: header, version block and ciphertext.
            Put(frame, frame.Length - 8, Crc(frame, frame.Length - 8));
            Put(frame, frame.Length - 4, 0xAA55); return frame;
        }

        /// <summary>
        /// Checks the marker, the length field, the trailer and the CRC, then a nonzero return code
        /// at offset 16. The minimum of 28 bytes is a 16-byte header plus 4 each for return code,
        /// CRC and trailer. A 60-byte frame without a version block yields 32 cipher bytes from
        /// offset 20.
        /// </summary>
        public static string Decode(byte[] frame, string key)
        {
            if (frame.Length < 28 || Get(frame, 0) != 0x55AA || Get(frame, 12) != frame.Length - 16 ||
                Get(frame, frame.Length - 4) != 0xAA55 || Get(frame, frame.Length - 8) != Crc(frame, frame.Length - 8))
                throw new FormatException("Invalid response frame");
            if (Get(frame, 16) != 0) throw new FormatException("Device rejected request");
            int at = 20, length = frame.Length - 28;
            // An optional "3.3" version block in the reply is skipped before decryption.
            if (length >= 15 && frame[at] == (byte)'3' && frame[at + 1] == (byte)'.' && frame[at + 2] == (byte)'3')
            {
                at += 15; length -= 15;
            }
            // A reply with no payload returns null instead of decrypting zero bytes.
            if (length == 0) return null;
            byte[] cipher = new byte[length]; Buffer.BlockCopy(frame, at, cipher, 0, length);
            return Encoding.UTF8.GetString(Crypt(cipher, key, false));
        }

        /// <summary>
        /// Loops until exactly count bytes have arrived; a zero-byte read means the peer closed,
        /// and a receive timeout surfaces as an exception from Read.
        /// </summary>
        private static byte[] Read(NetworkStream s, int count)
        {
            byte[] result = new byte[count]; int o = 0;
            while (o < count) { int n = s.Read(result, o, count - o); if (n == 0) throw new EndOfStreamException(); o += n; }
            return result;
        }
        /// <summary>
        /// Validates the settings, builds a query or a control payload, connects to port 6668, and
        /// writes one frame. For queries it then reads one reply: first the 16-byte header, then
        /// the number of bytes its length field gives.
        /// </summary>
        public string Exchange(string address, string deviceId, string key, JObject dps = null)
        {
            Stage = "Checking settings";
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip) || string.IsNullOrWhiteSpace(deviceId) || Encoding.UTF8.GetByteCount(key) != 16)
                throw new ArgumentException("Invalid settings");
            // Both devId and uid carry the device id; t is the current Unix time in seconds, as
            // text.
            JObject p = new JObject { ["devId"] = deviceId, ["uid"] = deviceId, ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() };
            int requestCommand = dps == null ? 10 : 7; // DP_QUERY / CONTROL
            // A query carries gwId; a control request carries the dps object instead.
            if (dps == null) p["gwId"] = deviceId; else p["dps"] = dps;
            Stage = "Encrypting request";
            byte[] payload = Encode((uint)requestCommand, p.ToString(Newtonsoft.Json.Formatting.None), key);
            Stage = "Connecting to motor";
            using (TcpClient client = new TcpClient(ip.AddressFamily))
            {
                IAsyncResult pending = client.BeginConnect(ip, 6668, null, null);
                // Connect is bounded at 2 seconds so that an unreachable motor cannot hold the
                // busy flag for long. The wait handle is left undisposed: a connect that completes
                // at once can share it with other connects, which then fail as disposed.
                if (!pending.AsyncWaitHandle.WaitOne(2000)) throw new TimeoutException();
                client.EndConnect(pending);
                // 2-second send and receive timeouts also bound the later stream I/O.
                client.NoDelay = true; client.ReceiveTimeout = 2000; client.SendTimeout = 2000;
                using (NetworkStream s = client.GetStream())
                {
                    Stage = "Sending request";
                    s.Write(payload, 0, payload.Length);
                    if (dps != null) return null; // Command devices do not return an ACK frame here.
                    Stage = "Waiting for response";
                    byte[] h = Read(s, 16); uint len = Get(h, 12);
                    // The length is bounded before allocation; 12 is the smallest tail (return
                    // code, CRC, trailer), which matches Decode's 28-byte minimum.
                    if (Get(h, 0) != 0x55AA || len < 12 || len > 65536) throw new FormatException("Invalid response size");
                    byte[] rest = Read(s, (int)len); byte[] frame = new byte[16 + len];
                    Buffer.BlockCopy(h, 0, frame, 0, 16); Buffer.BlockCopy(rest, 0, frame, 16, rest.Length);
                    Stage = "Decoding response";
                    return Decode(frame, key);
                }
            }
        }
    }
}
