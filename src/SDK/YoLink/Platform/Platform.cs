/*
 * Connects the driver's setup form to a SOLNOTECYoLink hub object and turns each device it reports
 * into a paired extension. Init builds the form and makes ApplyConfigurationItems the
 * configuration handler. An Apply, or a revalidation of the discovery step, leads to
 * doApplyConfigurationItems. That method checks the fields, creates the hub object once, and calls
 * checkLogin and Link under a lock. The hub object then calls back through doAdd, onUpdate, onEnd
 * and the error delegates. An error raised during Link on the applying thread marks a form field
 * invalid; an error that arrives later on another thread clears the remembered settings and goes
 * to onError.
 */
#region using

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;

#endregion

namespace SOLNOTEC.SDK.YoLink.Platform {


    /// <summary>
    /// A platform for connecting with YoLinks.
    /// </summary>
    public class Platform : CPLLCSDKPlatform {

        #region constructors

        /// <summary>
        /// The constructor for this item
        /// </summary>
        /// <param name="args">Arguments to create this controller</param>
        /// <param name="resources">Resources for the controller</param>
        public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, 
                        Crestron.DeviceDrivers.SDK.DriverImplementationResources resources) :
                        base(args, resources, dummy, platformNameCB, controlsNameCB) {

            try {
                // Init runs after the base constructor has received dummy, which supplies the
                // platform name and the default cloud URL that the form offers.
                Init();
            }
            catch (Exception ex) {
                onException("Platform", ex);
            }

        }

        #region build

        /// <summary>
        /// A dummy information set
        /// </summary>
        private static SOLNOTECBaseDevice dummy { get; } = new SOLNOTECBaseDevice() {
            Name = "YoLink",
            URL  = "https://api.yosmart.com/open/yolink/v2/api"
        };

        #endregion

        #endregion

        #region iDisposable related

        /// <summary>
        /// Dispose of the platform
        /// </summary>
        public override void Dispose() {
            onConsole?.Invoke("Platform::Dispose");
            // _disposing is set before the hub object is disposed. An apply waiting on the lock
            // then returns without linking, and an apply already inside Link does not store its
            // settings.
            _disposing = true;
            _yoLink?.Dispose();
            base.Dispose();
        }

        #endregion

        #region accessors

        /// <summary>
        /// Checked inside the lock in doApplyConfigurationItems and again before _goodInfo is
        /// saved.
        /// </summary>
        private volatile Boolean           _disposing = false;
        /// <summary>
        /// Makes applies run one at a time, so only one of them creates or links the hub object at
        /// any moment.
        /// </summary>
        private readonly Object            _ourLocker = new Object();
        /// <summary>
        /// The hub object, created by the first apply whose fields are complete and reused by every
        /// later apply.
        /// </summary>
        private          SOLNOTECYoLink       _yoLink  = null;
        /// <summary>
        /// The UAID|secret|address|Net ID string of the last successful Link; empty means no link is
        /// current.
        /// </summary>
        private volatile String            _goodInfo  = String.Empty;
        /// <summary>
        /// The managed thread id of the thread running Link, or -1 when no Link is in progress;
        /// sameThread compares against it.
        /// </summary>
        private volatile Int32             _ourThread = -1;

        #endregion

        #region onConsole

        protected override void handleDebug() {
            onConsole?.Invoke("Platform::handleDebug");
            base.handleDebug();
            // The hub object keeps its own console delegate, so it must be handed the new one
            // whenever debugging changes.
            _yoLink?.setConsole(onConsole);
        }

        #endregion
        #region initialization

        private void Init() {
            onConsole?.Invoke("Platform::Init");
            theCircuitIO = new CPLLCIO(Platform.platformName, theOwner.type);
            // Discovery console output is routed only while debugging is on; exceptions are always
            // routed.
            if (getDebugging()) discoveryOptions.onConsole = toConsole;
            discoveryOptions.onException = onException;
            //
            // Get the UI for the platform
            //
            discoveryOptions	   .addStep(discoveryCB);
            discoveryOptions	   .addLM(dummy.URL);
            discoveryOptions	   .addString(dis.Name,inputNameLabel, inputNameHelp,String.Empty);
            discoveryOptions	   .addString(dis.URL,inputURLLabel, inputURLHelp,String.Empty, false, true);
            // Ties error.MethodIO to the name and URL fields.
            discoveryOptions	   .errorsOn(error.MethodIO, new String[] { dis.Name, dis.URL });
            discoveryOptions       .addBoolean(inputLocalCB, inputLocalLabel,inputLocalHelp,false);
            discoveryOptions       .addString(inputIPCB, inputIPLabel, inputIPHelp, String.Empty);
            discoveryOptions       .addString(inputTokenCB, inputTokenLabel, inputTokenHelp, String.Empty);
            discoveryOptions       .addAsLights();
            discoveryOptions       .addNativeSensors();
            discoveryOptions       .addTempScale(true, null);
            CPLLCIO.fillIn(discoveryOptions.Args.Definition.Items);
            //
            // We need a configuration controller for DD's to operate
            //
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                discoveryOptions.Args,
                ApplyConfigurationItems);
            //
            discoveryOptions.ConfigurationController = ConfigurationController;
        }

        #endregion

        #region ApplyConfigurationItems control

        /// <summary>
        /// Apply the configuration items
        /// </summary>
        /// <param name="action">The action to take</param>
        /// <param name="stepId">Step Id</param>
        /// <param name="values">Values pass</param>
        /// <returns>NULL or ErrorItems</returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
                                                   DataDrivenConfigurationController.ApplyConfigurationAction action,
                                                   String                             stepId,
                                                   IDictionary<String, Nullable<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue>> values) {
            //
            onConsole?.Invoke($"Platform {platformNameCB} action {action} {stepId}");
            try {
                // The optAreaCB step is ignored: it returns null without calling the base class.
                if(stepId == optAreaCB) return null;                        // DO NOTHING
                //
                base.ApplyConfigurationItems(action, stepId, values);
                Boolean _apply = action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply;
                // Only an Apply, or a Revalidate of the discovery step, reaches the hub object,
                // and only while fillInsAreEmpty is true; a Revalidate passes apply=false to Link.
                if(_apply || (action == DataDrivenConfigurationController.ApplyConfigurationAction.Revalidate && stepId == discoveryCB)) {
                    if (fillInsAreEmpty) doApplyConfigurationItems(_apply);
                }
            }
            catch (Exception ex) {
                onException("ApplyConfigurationItems", ex);
            }
            // Also reached after an exception, which is only reported through onException.
            return handleApplyConfigurationItemsReturn();
        }

        private void doApplyConfigurationItems(Boolean apply) {
            onConsole?.Invoke($"Platform {platformNameCB} {apply}");
            // Null fields become empty strings, and every value is trimmed before it is checked or
            // compared.
            String _clientId = (discoveryOptions.getString(dis.Name) ?? String.Empty).Trim();
            String _secret  = (discoveryOptions.getString(dis.URL) ?? String.Empty).Trim();
            Boolean _isLocal = discoveryOptions.getBool(inputLocalCB);
            // The address and Net ID are read only in local mode. For a cloud link they are forced
            // empty, so entries left over from local mode do not change _fingerprint.
            String _hub = _isLocal ? (discoveryOptions.getString(inputIPCB) ?? String.Empty).Trim() : String.Empty;
            String _netId = _isLocal ? (discoveryOptions.getString(inputTokenCB) ?? String.Empty).Trim() : String.Empty;
            // _fingerprint sums up the settings. For example, UAID "Hub", secret "u" and cloud mode
            // give "Hub|u||"; if the fingerprint is the same as after the last good link, the apply
            // returns without linking again.
            String _fingerprint  = _clientId + "|" + _secret + "|" + _hub + "|" + _netId;
            try {
                        lock (_ourLocker) {
                            if (_disposing) return;
                            if (_yoLink != null && _fingerprint == _goodInfo) return;
                            // Fields are checked in this order: name and URL, then address, then
                            // token. The first failure marks one field and stops the apply.
                            if(_clientId == String.Empty || _secret == String.Empty) {
                                invalidOption(dis.Name, error.UINameURL);
                                return;
                            }
                            if(_isLocal && _hub == String.Empty) {
                                invalidOption(inputIPCB, error.UIHubAddr);
                                return;
                            }
                            if (_isLocal && _netId == String.Empty) {
                                invalidOption(inputTokenCB, error.UITokenEmpty);
                                return;
                            }
                            // The hub object is built once; the callbacks bound here stay in place
                            // for every later apply.
                            if(_yoLink == null) {
                                _yoLink = new SOLNOTECYoLink();
                                // Parameters stored in this assembly under controlsNameCB can
                                // replace the cloud URL and MQTT host; a missing parameter leaves
                                // the object's current value.
                                var _fills = new FillIns(Assembly.GetExecutingAssembly(), controlsNameCB);
                                _yoLink.cloudUrl = _fills.getParameter(AccessAPIURI, _yoLink.cloudUrl);
                                _yoLink.mqttHost = _fills.getParameter(mqttHost, _yoLink.mqttHost);
                                // The port changes only when the stored text parses as an Int32;
                                // otherwise the object's own port stays.
                                if (Int32.TryParse(_fills.getParameter(mqttPort, String.Empty), out var _mPort)) _yoLink.mqttPort = _mPort;
                                _yoLink.onException    = onException;
                                _yoLink.onError        = onPlatformError;
                                _yoLink.onInvalidIP    = onInvalidIP;
                                _yoLink.onInvalidToken = onInvalidToken;
                                _yoLink.onAdd          = doAdd;
                                _yoLink.onUpdate       = onUpdate;
                                _yoLink.onEnd          = onEnd;
                                _yoLink.setConsole(onConsole);
                            }
                        //
                                var _login = _yoLink.checkLogin(_clientId, _secret, _hub);
                                // Only an explicit false from checkLogin stops the apply as an
                                // invalid token; true or null go on to Link.
                                if (_login.HasValue && _login == false) {
                                    invalidToken();
                                    return;
                                }
                                // Cleared before linking, so a Link that fails or throws leaves no
                                // matching fingerprint and the next apply tries again.
                                _goodInfo = String.Empty;
                                // Records this thread as the one inside Link, so doError treats
                                // error callbacks raised during Link as field errors.
                                _ourThread = Thread.CurrentThread.ManagedThreadId;
                                bool _worked = false;
                                try {
                                    _worked = _yoLink.Link(_clientId, _secret, _hub, _netId, apply);
                                }
                                finally {
                                    // Reset in finally, even if Link throws, so later callbacks
                                    // from other threads are not taken for the applying thread.
                                    _ourThread = -1;
                                }
                                // The fingerprint is saved only when Link succeeded and the
                                // platform is not being disposed.
                                if (_worked && !_disposing) _goodInfo = _fingerprint;
                    }
            }
            catch (Exception ex) {
                onException("doApplyConfigurationItems", ex);
            }
        }

        private Boolean isLocalHub() {
            onConsole?.Invoke("Platform.isLocalHub");
            // True only when a hub object exists and reports isLocal; with no hub object it is
            // false.
            return _yoLink?.isLocal == true;
        }

        private Boolean sameThread() {
            onConsole?.Invoke($"Platform {platformNameCB} {_ourThread}");
            return Thread.CurrentThread.ManagedThreadId == _ourThread;
        }

        private void doError(Action act, String where) {
            onConsole?.Invoke("Platform::doError:" + where);
            // On the applying thread the field action runs, so the form shows the error. On any
            // other thread the link is treated as lost: _goodInfo is cleared so that the next
            // apply links again, and the message goes to onError.
            if (sameThread()) act.Invoke();
            else {
                _goodInfo = String.Empty;
                onError(where);
            }
        }

        /// <summary>
        /// Invalid input device
        /// </summary>
        private void onInvalidIP() => doError(wrongInfo, wrongInfoMessage());

        private void wrongInfo() {
            onConsole?.Invoke("Platform::wrongInfo");
            // In local mode the hub address field is marked, and in cloud mode the name field; the
            // message comes from wrongInfoMessage.
            invalidOption(isLocalHub() ? inputIPCB : dis.Name, wrongInfoMessage());
        }

        private String wrongInfoMessage() {
            onConsole?.Invoke("Platform::wrongInfoMessage");
            if (isLocalHub()) return error.linkKo; // local
            else return error.Hub;  // network
        }

        private void onPlatformError(String info) {
            onConsole?.Invoke("Platform::onError");
            onError(info);
        }

        private void doAdd(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("Platform::doAdd " + device.ID + '\t' + device.Name + '\t' + device.GetType().Name);
            try {
                // Devices rejected by filterPairedDevice, and devices of types with no pairing,
                // are skipped without an error.
                if(filterPairedDevice(device))  return;
                var _pair = createPairedDevice(device);
                if (_pair == null) return;
                // The new extension's own UxCategory decides how it is established.
                establishPairedDevice(_pair, device, _pair.UxCategory);
            }
            catch (Exception ex) {
                onException("doAdd", ex);
            }
        }

        /// <summary>
        /// Create a paired device based on a discovered SOLNOTEC device
        /// </summary>
        /// <param name="device">Device</param>
        /// <returns>null or an extension to work with</returns>
        private IPlatformExtension createPairedDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke("Platform::createPairedDevice " + device.ID);
            // The first case whose type matches is used.
            switch (device) {
                case YoLinkLight l:             return new CPLLCSDKPairedLight(this, l, getDebugging());
                case YoLinkLock l:              return new CPLLCSDKPairedLock(this, l, getDebugging());
                case YoLinkThermostat t:        return new CPLLCSDKPairedHVAC(this, t, getDebugging());
                case YoLinkButtons b: {
                                                // Each button name becomes a one-entry string array,
                                                // e.g. names "A" and "B" give [["A"],["B"]].
                                                var _names = convert(b);
                                                var _list = new CPLLCSDKPairedButtonList(this, b,
                                                                                            SOLNOTECListButtonsDevice.friendlyName,
                                                                                            null,
                                                                                            null,
                                                                                            8,
                                                                                            getDebugging(),
                                                                                            _names);
                                                // Saved state is off and the device name is the
                                                // title. Presses at the device are routed through
                                                // onSOLNOTECPressed.
                                                _list.Settings.useSaveState = false;
                                                _list.Settings.uiTitle      = b.Name;
                                                b.onPressed              = onSOLNOTECPressed;
                                                return _list;
                                                }
                case YoLinkReadings r:          return new CPLLCSDKPairedSensor(this, r,getDebugging(), convert(r.Kind));   
                case YoLinkSensor s:            return new CPLLCSDKPairedBinarySensor(this, s, getDebugging(), s.TextOn, s.TextOff);
                case YoLinkRelay rs: {
                                               // The valve check comes before the outlet category,
                                               // so a valve pairs as an open/close switch whatever
                                               // its category; any other relay is a plain switch.
                                               if(rs.isValve) return new CPLLCSDKPairedSwitch(this, rs, getDebugging(), extOpenClose, valve: true);
                                               if (rs.Category == SOLNOTECSwitchCat.outlet) return new CPLLCSDKPairedOutlet(this, rs, getDebugging());
                                               return new CPLLCSDKPairedSwitch(this, rs, getDebugging());
                                               }
                // Any other device type gets no pairing, and doAdd then does nothing.
                default:                        return null;
            }
        }

        /// <summary>
        /// Convert a sensor type to a CPLL type
        /// </summary>
        /// <param name="kind">Kind</param>
        /// <returns>converted</returns>
        private static SOLNOTECSensorKind convert(YoLinkSensorKind kind) {
            switch (kind) {
                case YoLinkSensorKind.contact: return SOLNOTECSensorKind.contactClosure;
                case YoLinkSensorKind.motion:  return SOLNOTECSensorKind.occupancy;
                case YoLinkSensorKind.water:   return SOLNOTECSensorKind.water;
                // Kinds not listed here map to none.
                default:                       return SOLNOTECSensorKind.none;
            }
        }

        private static List<String[]> convert(YoLinkButtons dev) => dev.Names().Select(e => new String[] { e }).ToList();

        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) {
            onConsole?.Invoke("Platform::pairAgain " + device.ID);
            // The old extension is not used; a new one is built from the current device.
            return createPairedDevice(device);
        }

        /// <summary>
        /// On another thread the token-invalid message goes to onError rather than to the field.
        /// </summary>
        private void onInvalidToken() => doError(invalidToken, error.UITokenInvalid);

        #endregion
        #region SOLNOTEC calls

        private void onSOLNOTECPressed(YoLinkButtons sender, Int32 which) {
            // Ignored unless the extension paired with that device is a button list.
            if(pairedDevice(sender) is CPLLCSDKPairedButtonList _sb) _sb.pressedAtDevice(which);
        }

        #endregion
    }
}
