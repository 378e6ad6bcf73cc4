/*
 * A list device's buttons as the host offers them. CPLLCSDKExtensionUIButtonList holds the
 * entries (each an array of texts, the first its name); pressing an entry hands its index and
 * texts to onPressed. CPLLCSDKExtensionUIListInterlock is such a list that holds one active choice:
 * pressing an entry, or setMode with its name, makes it the active one, read through Current ("" while
 * none is); a name not in the list changes nothing. CPLLCSDKDeviceButtonList joins a
 * SOLNOTECListButtonsDevice to the list that newList makes for it, so a press reaches the
 * device's setPress.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using SOLNOTEC.BaseClass;

	#region lists

	// CPLLCSDKExtensionUIButtonList - the buttons of a list, by index
	public class CPLLCSDKExtensionUIButtonList
	{
		// CPLLCSDKExtensionUIButtonList - a list named item, of at most number entries, owned by owner
		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
		{
			Owner = owner;
			Name = item;
			this.number = number;
		}

		public ICPLLCOwner Owner { get; }

		public string Name { get; }

		// number - the most entries the list holds
		public readonly int number;

		private List<string[]> _entries = new List<string[]>();

		// entries - the buttons, each with its texts; past number are left out
		public List<string[]> entries
		{
			get => _entries;
			set => _entries = value.Take( number ).ToList();
		}

		public Action<string> onConsole;

		// onPressed - an entry was pressed: its index and its texts
		public Action<int, string[]> onPressed;

		// nameOf - the name of entry index
		public string nameOf(int index) => entries[index][0];

		// press - press entry index
		public virtual void press(int index)
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionUIButtonList] -- press " + Name + " " + index );
			onPressed?.Invoke( index, entries[index] );
		}
	}

	// CPLLCSDKExtensionUIListInterlock - a list holding one active choice
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		// CPLLCSDKExtensionUIListInterlock - a list labelled label, width percent of the page wide
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string label, int width, string item, int number)
			: base( owner, item, number )
		{
			Label = label;
			Width = width;
		}

		public string Label { get; }

		public int Width { get; }

		// Current - the name of the active entry, "" while none is
		public string Current { get; private set; } = string.Empty;

		// setMode - make the entry named mode the active one
		public void setMode(string mode)
		{
			onConsole?.Invoke( "[CPLLCSDKExtensionUIListInterlock] -- setMode " + Name + " " + mode );

			if (entries.Any( e => e[0] == mode )) { Current = mode; }
		}

		// press - the pressed entry becomes the active one
		public override void press(int index)
		{
			Current = nameOf( index );
			base.press( index );
		}
	}

	#endregion

	#region device list

	// CPLLCSDKDeviceButtonList - a list device joined to the buttons the host offers
	public class CPLLCSDKDeviceButtonList
	{
		// CPLLCSDKDeviceButtonList - the buttons of device, in a list named item of number entries
		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
		{
			_owner = owner;
			_device = device;
			_list = newList( item, number );
			_list.onPressed = device.setPress;
		}

		private readonly ICPLLCOwner _owner;
		private readonly SOLNOTECListButtonsDevice _device;

		// _list - the buttons
		protected CPLLCSDKExtensionUIButtonList _list;

		// TAG - the start of this list's traces
		protected string TAG => "[" + GetType().Name + "] -- ";

		private Action<string> _console;

		// onConsole - traces of this list and of its buttons
		public Action<string> onConsole
		{
			get => _console;
			set { _console = value; _list.onConsole = value; }
		}

		public SOLNOTECListButtonsDevice deviceInfo() => _device;

		public ICPLLCOwner ownerInfo() => _owner;

		// newList - the list that holds the buttons
		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke( TAG + "newList " + item + " " + number );

			return new CPLLCSDKExtensionUIButtonList( _owner, item, number );
		}

		// buttons - the device's buttons, each with its texts
		public List<string[]> buttons
		{
			get => _list.entries;
			set => _list.entries = value;
		}

		public string nameOf(int index) => _list.nameOf( index );

		// press - a user pressed button index
		public void press(int index)
		{
			onConsole?.Invoke( TAG + "press " + _device.Name + " " + index );
			_list.press( index );
		}
	}

	#endregion
}
