/*
 * Specializes a button-list device so its list allows one active choice, by overriding the list
 * factory; Current and setMode reach that list by casting the inherited _list.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        #region overrides
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("{0} setting uilist {1} coutn {2}", deviceInfo().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(ownerInfo(), deviceInfo().coverType, 100, item, number);
        }
        #endregion
        #region Public calls
        public string Current
        {
            // Yields an empty string, never null, when _list is unset or not an interlock list.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }

        /// <summary>
        /// Logs the request even when the cast fails and nothing changes.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(TAG + deviceInfo().Name + " Mode=" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
        #endregion
    }
}
