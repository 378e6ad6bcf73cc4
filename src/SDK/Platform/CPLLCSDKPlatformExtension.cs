/*
 * Provides the base class for device extensions created under a CPLLCSDKPlatform. Each instance
 * keeps a reference to its owning platform and sends its console text and exceptions out through
 * the onExtensionConsole and onExtensionException events. It stops polling when the platform
 * disconnects or the extension is disposed. Configuration applies record that the extension was
 * applied and then pass to the base class, and license changes switch between the base licensed
 * and expired handlers. PlatformPair holds a key and object name, and can build a paired object by
 * finding a type named from a domain string across the loaded assemblies.
 */
#region using

using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

#endregion

namespace SOLNOTEC.SDK.Platform {

    /// <summary>
    /// A SDK platform extension for the SOLNOTEC.SDK
    /// </summary>
    public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice {

        #region constructors

        /// <summary>
        /// The constructor for this instance
        /// </summary>
        /// <param name="owner">Owner of this extension</param>
        /// <param name="id">Device Id</param>
        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, String id) : base(owner.Name, owner.type, id) {
            // The platform is stored first so that getPlatform and pollingScope can return it.
            // onConsole is pointed at toExtensionConsole so that base-class console output comes
            // out through onExtensionConsole.
            try {
                setPlatform(owner);
                onConsole = toExtensionConsole;
                // A new extension starts with isExtension cleared and is marked licensed and
                // enabled; onLicenseStateChanged can later clear the license.
                Settings.isExtension = false;
                isLicensed                 = true;
                isEnabled                  = true;
            }
            catch (Exception ex) {
                // onException forwards only to handlers already attached to onExtensionException.
                onException("CPLLCSDKPlatformExtension", ex);
            } 
        }

        #endregion

        #region methods inherited

        /// <summary>
        /// Sends every exception to subscribers of onExtensionException; with no subscriber the
        /// call does nothing.
        /// </summary>
        public override void onException(String area, Exception ex) => onExtensionException?.Invoke(area, ex);

        #endregion
        #region iDisposable related

        /// <summary>
        /// Stays 0 until the first Dispose; Interlocked.Exchange sets it to 1 atomically, so only
        /// one caller goes on past the guard.
        /// </summary>
        private int _disposeOnce = 0;
        public override void Dispose() {
            // Logged on every call, before the guard.
            onConsole?.Invoke("CPLLCSDKPlatformExtension::Dispose " + ControllerId);
            // Repeated or concurrent calls return here, so stopping polling, the wrapper and
            // base.Dispose each run once.
            if (Interlocked.Exchange(ref _disposeOnce, 1) != 0) return;
            try {
                stopPolling();
                // If stopPolling throws, disposeWrapper is skipped but the error is reported, and
                // base.Dispose still runs afterward.
                disposeWrapper?.Invoke();
            }
            catch (Exception ex) {
                onException("Dispose", ex);
            }
            base.Dispose();
        }

        #endregion

        #region accessors / events

        #region others

        protected internal Func<Boolean, IPlatformExtension> remake;

        /// <summary>
        /// A Wrapper routine to call if the extension is disposing
        /// </summary>
        protected Action disposeWrapper;

        #endregion
        #region internal details

        /// <summary>
        /// The owning platform, set in the constructor; it also serves as the polling scope.
        /// </summary>
        private CPLLCSDKPlatform _platform;

        /// <summary>
        /// Get the platform
        /// </summary>
        /// <returns>The platform</returns>
        internal CPLLCSDKPlatform getPlatform() => _platform;

        /// <summary>
        /// Set the platform
        /// </summary>
        /// <param name="platform">The platform</param>
        internal void setPlatform(CPLLCSDKPlatform platform) => _platform = platform;

        #endregion

        /// <summary>
        /// A console event handler from this extension
        /// </summary>
        public event SDK.sendString onExtensionConsole;

        /// <summary>
        /// An event handler for an exception to pass onto the console
        /// </summary>
        public event SDK.sendException onExtensionException;

        /// <summary>
        /// Category element for this extension
        /// </summary>
        public DeviceUxCategory UxCategory { get; set; }

        /// <summary>
        /// Has the extension already been applied?
        /// </summary>
        public Boolean hasApplied { get; private set; } = false;

        internal void setApplied(Boolean how) => hasApplied = how;

        #endregion

        #region IPlatformExtension interface

        public virtual void Update() => onUpdate();

        public virtual void Link() { }

        public virtual void Trigger(String user) { }

        public virtual void updateDevice(SOLNOTECBaseDevice device) { }

        public virtual void onDebuggingStateChange(Boolean state) {
            // Keeps the instance flag and its Settings copy in step.
            isTesting          = state;
            Settings.isTesting = state;
        }

        /// <summary>
        /// Polling is stopped on disconnect; nothing in this class restarts it.
        /// </summary>
        public virtual void onPlatformDisconnect() => stopPolling();

        #endregion

        #region CPLLCSDKPolling class related

        /// <summary>
        /// Return the polling scope handled by this extension
        /// </summary>
        public override Object pollingScope => getPlatform();

        #endregion

        #region DataDrivenConfigurationController control

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
                                                                            String                             stepId,
                                                                            IDictionary<String, Nullable<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue>> values) {
            // Any action, including revalidation, marks the extension as applied before the base
            // class handles the values.
            setApplied(true);
            return base.ApplyConfigurationItems(action, stepId, values);
        }

        #endregion

        #region license in place

        /// <summary>
        /// The license state changed
        /// </summary>
        /// <param name="state">The state</param>
        public void onLicenseStateChanged(Boolean state) {
            onConsole?.Invoke($"License State {state}");
            // The flag is set first, so the handler that follows sees the new state: false runs
            // onLicenseExpired and true runs onIsLicensed.
            isLicensed = state;
            if (!isLicensed) onLicenseExpired();
            else            onIsLicensed();
        }

        #endregion
        /// <summary>
        /// Lets base-class console calls reach onExtensionConsole subscribers; with no subscriber
        /// the text is dropped.
        /// </summary>
        private void toExtensionConsole(String text) => onExtensionConsole?.Invoke(text);
    }

    /// <summary>
    /// Key/value pair
    /// </summary>
    public class PlatformPair {

        /// <summary>
        /// The constructor for this item
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="objectName">Object name</param>
        public PlatformPair(String key, String objectName) {
            Key    = key;
            Object = objectName;
        }

        /// <summary>
        /// Key
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// Object name
        /// </summary>
        public String Object { get; set; }

        /// <summary>
        /// Create the object using the Key information
        /// </summary>
        /// <param name="domain">Domain to use</param>
        /// <param name="owner">platform owner</param>
        /// <param name="device">Device</param>
        /// <param name="testing">True if testing</param>
        /// <returns>A object (can be null)</returns>
        public static Object CreatePairedObject(String domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, Boolean testing = false) {
            const String _cname = "PlatformPair";
            // The type name is built by appending domain, so domain "Light" gives
            // "PlatformPairLight". The name carries no namespace, so only a type whose full name
            // equals that string matches.
            String       _name  = _cname + domain;
            // Type.GetType with a plain name searches only the calling assembly and mscorlib, and
            // returns null when the type is not found, so the loop below is the fallback.
            Type         _type  = Type.GetType(_name);
            if (_type != null) return Activator.CreateInstance(_type, new Object[] { owner, device, testing });
            // Scans every loaded assembly and stops at the first one that has the type.
            foreach (var assy in AppDomain.CurrentDomain.GetAssemblies()) {
                _type = assy.GetType(_name);
                if (_type != null) break;
            }
            // Returns null when no assembly has the type. A type that is found must have a public
            // constructor taking (CPLLCSDKPlatform, SOLNOTECBaseDevice, Boolean), or Activator
            // throws.
            return _type == null ? null : Activator.CreateInstance(_type, new Object[] { owner, device, testing });
        }
        
    }
}
