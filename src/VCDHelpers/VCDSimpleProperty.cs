using System;
using System.ComponentModel;
using System.Windows.Forms;
using ICImagingControl;

// VCDHelpers contains an API to access Video Capture Device Properties.
// It defines the ids for a selection of generic properties. 
// It also contains a simplified API accessing the features of this control. 

namespace VCDHelpers
{
	/// <summary>
	/// just the ids, put into a class to make auto completion work
	/// </summary>
	public class VCDIDs
	{
		  /**********************************************************
		   * VCDIntID for the Interfaces
		   **********************************************************/
		  public const string VCDInterface_Range                  = "{99B44940-BFE1-4083-ADA1-BE703F4B8E03}";
		  public const string VCDInterface_Switch                 = "{99B44940-BFE1-4083-ADA1-BE703F4B8E04}";
		  public const string VCDInterface_Button                 = "{99B44940-BFE1-4083-ADA1-BE703F4B8E05}";
		  public const string VCDInterface_MapStrings             = "{99B44940-BFE1-4083-ADA1-BE703F4B8E06}";
		  public const string VCDInterface_AbsoluteValue          = "{99B44940-BFE1-4083-ADA1-BE703F4B8E08}";

		  /**********************************************************
		   * VCDIntID for the Elements
		   **********************************************************/
		  public const string VCDElement_Value                    = "{B57D3000-0AC6-4819-A609-272A33140ACA}";
		  public const string VCDElement_Auto                     = "{B57D3001-0AC6-4819-A609-272A33140ACA}";
		  public const string VCDElement_OnePush                  = "{B57D3002-0AC6-4819-A609-272A33140ACA}";

		  /**********************************************************
		   * VCDIntID for the Properties
		   **********************************************************/

		  /***************************************
		   * Ids for the colour processing properties
		   ***************************************/
		  public const string VCDID_Brightness                    = "{284C0E06-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_Contrast                      = "{284C0E07-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_Hue                           = "{284C0E08-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_Saturation                    = "{284C0E09-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_Sharpness                     = "{284C0E0A-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_Gamma                         = "{284C0E0B-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_ColorEnable                   = "{284C0E0C-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_WhiteBalance                  = "{284C0E0D-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_BacklightCompensation         = "{284C0E0E-010B-45BF-8291-09D90A459B28}";
		  public const string VCDID_Gain                          = "{284C0E0F-010B-45BF-8291-09D90A459B28}";

		  /***************************************
		   * Ids for the Camera Control properties
		   ***************************************/
		  public const string VCDID_Pan                           = "{90D5702A-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_Tilt                          = "{90D5702B-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_Roll                          = "{90D5702C-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_Zoom                          = "{90D5702D-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_Exposure                      = "{90D5702E-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_Iris                          = "{90D5702F-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_Focus                         = "{90D57030-E43B-4366-AAEB-7A7A10B448B4}";

		  /***************************************
		   * Ids for the advanced properties
		   ***************************************/
		  public const string VCDID_TriggerMode                   = "{90D57031-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_VCRCompatibilityMode          = "{90D57032-E43B-4366-AAEB-7A7A10B448B4}";
		  public const string VCDID_SignalDetected                = "{90D57033-E43B-4366-AAEB-7A7A10B448B4}";

		  /***************************************
		   * Ids for the Vendor Specific properties
		   ***************************************/

		  public const string VCDID_TestPattern                   = "{F7EAA79E-90FA-4969-B05F-9BDAF1A4328F}";

		  /***************************************
		   * Ids for the Multi Slope properties
		   ***************************************/

		  public const string VCDID_MultiSlope				      = "{630B1F3E-4A0A-4963-89B1-86BA8FDA2990}";

		  public const string  VCDElement_MultiSlope_SlopeValue0   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3090}";
		  public const string  VCDElement_MultiSlope_ResetValue0   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3091}";
		  public const string  VCDElement_MultiSlope_SlopeValue1   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3190}";
		  public const string  VCDElement_MultiSlope_ResetValue1   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3191}";
		  public const string  VCDElement_MultiSlope_SlopeValue2   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3290}";
		  public const string  VCDElement_MultiSlope_ResetValue2   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3291}";
		  public const string  VCDElement_MultiSlope_SlopeValue3   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3390}";
		  public const string  VCDElement_MultiSlope_ResetValue3   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3391}";
		  public const string  VCDElement_MultiSlope_SlopeValue4   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3490}";
		  public const string  VCDElement_MultiSlope_ResetValue4   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3491}";
		  public const string  VCDElement_MultiSlope_SlopeValue5   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3590}";
		  public const string  VCDElement_MultiSlope_ResetValue5   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3591}";
		  public const string  VCDElement_MultiSlope_SlopeValue6   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3690}";
		  public const string  VCDElement_MultiSlope_ResetValue6   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3691}";
		  public const string  VCDElement_MultiSlope_SlopeValue7   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3790}";
		  public const string  VCDElement_MultiSlope_ResetValue7   = "{630B1F3E-4A0A-4963-89B1-86BA8FDA3791}";

		  public const string VCDElement_WhiteBalanceBlue         = "{6519038A-1AD8-4E91-9021-66D64090CC85}";
		  public const string VCDElement_WhiteBalanceRed          = "{6519038B-1AD8-4E91-9021-66D64090CC85}";
		  public const string VCDElement_AutoReference            = "{6519038C-1AD8-4E91-9021-66D64090CC85}";
		  public const string VCDElement_TriggerPolarity          = "{6519038D-1AD8-4E91-9021-66D64090CC85}";
		  public const string VCDElement_TriggerMode              = "{6519038E-1AD8-4E91-9021-66D64090CC85}";
	}

	/// <summary>
	/// internal module with handy functions. All static.
	/// </summary>
	public class VCDSimpleModule
	{
		/// <summary>
		/// These helpers only ever throw, which is why the fetch methods' trailing return null is
		/// never reached.
		/// </summary>
		private static void ThrowRangeNotFound(string id)
		{
			throw new System.Exception("VCDSimpleProperty: Range Prop at " + id + " not found");
		}
		private static void ThrowAutoNotFound(string id)
		{
			throw new System.Exception("VCDSimpleProperty: Auto Prop at " + id + " not found");
		}

		private static void ThrowOnePushNotFound(string id)
		{
			throw new System.Exception("VCDSimpleProperty: One Push at " + id + " not found");
		}

		// returns the range itf for an id. throws an an exception, if id is not found
		public static VCDRangeProperty fetchCheckedRangeItf(string ItemId, VCDPropertyItems props)
		{
			// Any failure inside the try lands in the catch, including the throw below, a failed
			// cast and a null tree. It is then rethrown with the caller's ItemId, so callers only
			// ever see this one exception and message.
			try
			{
				// the following is just a convenience for the user:
				// the white balance entries (and only these two) have 2 levels ...
				VCDRangeProperty rangeItf;

				// Blue and Red are elements of the White Balance property, so they are addressed
				// as WhiteBalance:element. Any other id is treated as a property and its Value
				// element is used, e.g. Brightness becomes Brightness:Value:Range.
				string id;
				if (ItemId == VCDIDs.VCDElement_WhiteBalanceBlue)
				{
					id = VCDIDs.VCDID_WhiteBalance   + ":" + VCDIDs.VCDElement_WhiteBalanceBlue;
				}
				else if (ItemId == VCDIDs.VCDElement_WhiteBalanceRed)
				{
					id = VCDIDs.VCDID_WhiteBalance   + ":" + VCDIDs.VCDElement_WhiteBalanceRed;
				}
				else
				{
					id = ItemId + ":" + VCDIDs.VCDElement_Value;
				}
				id +=  ":" + VCDIDs.VCDInterface_Range;
				rangeItf = (VCDRangeProperty)props.FindInterface(id);
				if (rangeItf != null)
				{
					return rangeItf;
				}
				else
					ThrowRangeNotFound(ItemId);
			}
			catch (System.Exception)
			{
				ThrowRangeNotFound(ItemId);
			}
			// Never reached: every path above either returns or throws.
			return null;

		}

		// returns the switch itf for an id. throws an an exception, if id is not found
		public static VCDSwitchProperty fetchCheckedAutoItf(string ItemId, VCDPropertyItems props)
		{
			try
			{
				// the following is just a convenience for the user:
				// the white balance entries (and only these two) have 2 levels ...
				string id;
				// Blue and Red share the single Auto switch of White Balance, so setting
				// Automation for one colour also changes it for the other.
				if (ItemId == VCDIDs.VCDElement_WhiteBalanceBlue || ItemId == VCDIDs.VCDElement_WhiteBalanceRed)
				{
					id = VCDIDs.VCDID_WhiteBalance   + ":" + VCDIDs.VCDElement_Auto;
				}
				else
				{
					id = ItemId + ":" + VCDIDs.VCDElement_Auto;
				}

				id += ":" + VCDIDs.VCDInterface_Switch;
				VCDSwitchProperty autoItf = (VCDSwitchProperty)props.FindInterface(id);
				if (autoItf != null)
				{
					return autoItf;
				}
				else
					ThrowAutoNotFound(id);
			}
			catch (System.Exception)
			{
				ThrowAutoNotFound(ItemId);
			}
			return null;
		}

		// returns the button itf for an id. throws an an exception, if id is not found
		public static VCDButtonProperty fetchCheckedOnePushItf(string ItemId, VCDPropertyItems props)
		{
			try
			{
				string id;
				// As with Auto, both colours push the same White Balance one-push button.
				if (ItemId == VCDIDs.VCDElement_WhiteBalanceBlue || ItemId == VCDIDs.VCDElement_WhiteBalanceRed)
				{
					id = VCDIDs.VCDID_WhiteBalance   + ":" + VCDIDs.VCDElement_OnePush;
				}
				else
				{
					id = ItemId + ":" + VCDIDs.VCDElement_OnePush;
				}

				id += ":" + VCDIDs.VCDInterface_Button;

				VCDButtonProperty onePushItf = (VCDButtonProperty)props.FindInterface(id);
				if (onePushItf != null)
				{
					return onePushItf;
				}
				else
					ThrowOnePushNotFound(id);
			}
			catch (System.Exception)
			{
				ThrowOnePushNotFound(ItemId);
			}

			return null;
		}

		public static VCDSimpleProperty GetSimplePropertyContainer(VCDPropertyItems props)
		{
			VCDSimpleProperty sp = new VCDSimpleProperty();
			sp.Init(props);
			return sp;
		}

	}

	/// <summary>
	/// simple container for properties
	/// provides some simple methods for inquiring about existence of a property and can modify the properties
	/// using its own un-typesafe interface. on each inquiry, at first typesafe interface is inquired, which 
	/// should avoid strange errors.
	/// </summary>
	public class VCDSimpleProperty
	{
		// internal collection
		private VCDPropertyItems	internalTree;

		// why not using properties ? still they can not reference
		// another how to access... so others need to be there anyhow
		// this next pattern seems to be quite clean and allows
		// stuff like 
		// prop.RangeValue["Brightness"] /= 2 
		// prop.Automation["Exposure"] = true;

		public RangeAccess	RangeValue;
		public AutoAccess	Automation;

		/// <summary>
		/// convenience class. controls the indexer to access range props
		/// </summary>
		public class RangeAccess
		{
			private VCDSimpleProperty parent;

			/// <summary>
			/// convenience class. ctor
			/// </summary>
			/// <param name="sp"></param>
			public RangeAccess(VCDSimpleProperty sp)
			{
				parent = sp;
			}

			/// <summary>
			/// access to the value of a vcd property
			/// </summary>
			public int this[string id]
			{
				get
				{
					VCDRangeProperty ps = VCDSimpleModule.fetchCheckedRangeItf(id, parent.internalTree);
					// The position is the raw value divided by Delta, truncated. With Delta
					// 0x1000, a raw 0x3000 reads as 3, and a raw 0x1800 reads as 1.
					return ps.Value / ps.Delta;
				}
				set
				{
					VCDRangeProperty ps = VCDSimpleModule.fetchCheckedRangeItf(id, parent.internalTree);
					// Writes position times Delta, so only multiples of Delta can be set; writing
					// 3 stores 0x3000.
					ps.Value = ps.Delta * value;
				}
			}
		}

		/// <summary>
		/// convenience class. controls the indexer to access auto props
		/// </summary>
		public class AutoAccess
		{
			private VCDSimpleProperty parent;
			/// <summary>
			/// convenience class. ctor
			/// </summary>
			/// <param name="sp"></param>
			public AutoAccess(VCDSimpleProperty sp)
			{
				parent = sp;
			}

			/// <summary>
			/// access to the value of a vcd property
			/// </summary>
			public bool this[string id]
			{
				get
				{
					VCDSwitchProperty ps = VCDSimpleModule.fetchCheckedAutoItf(id, parent.internalTree);
					return ps.Switch;
				}
				set
				{
					VCDSwitchProperty ps = VCDSimpleModule.fetchCheckedAutoItf(id, parent.internalTree);
					ps.Switch = value;
				}
			}
		}

		/// <summary>
		/// ctor, creating the wrappers
		/// </summary>
		public VCDSimpleProperty()
		{
			// The accessors keep this container and read its tree on every access, so a later Init
			// also takes effect for them.
			RangeValue = new RangeAccess(this);
			Automation = new AutoAccess(this);
		}

		/// <summary>
		/// init from external tree
		/// </summary>
		/// <param name="Tree"></param>
		public void Init(VCDPropertyItems Tree)
		{
			// Until this is called the tree is null. Every fetch then throws the not-found
			// exception, and both availability checks return false.
			internalTree = Tree;
		}

		/// <summary>
		/// test automation availability
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public bool AutoAvailable(string id)
		{
			VCDSwitchProperty ss;
			try
			{
				ss = VCDSimpleModule.fetchCheckedAutoItf(id, internalTree);
				// An existing switch can still report itself unavailable; a missing one gives
				// false through the catch.
				return ss.Available;
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// test prop (range ?) availability
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public bool Available(string id)
		{
			// the following is just a convenience for the user :
			// the white balance entries (and only these two) have 2 levels ...
			if (id == VCDIDs.VCDElement_WhiteBalanceBlue)
			{
				id = VCDIDs.VCDID_WhiteBalance + ":" + VCDIDs.VCDElement_WhiteBalanceBlue;
			}
			else if (id == VCDIDs.VCDElement_WhiteBalanceRed)
			{
				id = VCDIDs.VCDID_WhiteBalance + ":" + VCDIDs.VCDElement_WhiteBalanceRed;
			}

			try
			{
				// Only the item is looked up. For ids other than the two colours, this does not
				// check for a Value element or range interface, so RangeValue can still throw
				// after this returns true.
				VCDPropertyItem item = internalTree.FindItem(id);
				return (item != null);
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// trigger a push button
		/// </summary>
		/// <param name="id"></param>
		public void OnePush(string id)
		{
			// Throws if the id has no one-push button, since nothing checks availability first.
			VCDButtonProperty ps = VCDSimpleModule.fetchCheckedOnePushItf(id, internalTree);
			ps.Push();
		}

		/// <summary>
		/// Get the minimum for an range control
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public int RangeMin(string id)
		{
			VCDRangeProperty ps = VCDSimpleModule.fetchCheckedRangeItf(id, internalTree);
			// Same scaling as RangeValue: with range 0..0x4000 and Delta 0x1000, RangeMin gives 0
			// and RangeMax gives 4.
			return ps.RangeMin/ps.Delta;
		}

		/// <summary>
		/// Get the maximum for an range control
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public int RangeMax(string id)
		{
			VCDRangeProperty ps = VCDSimpleModule.fetchCheckedRangeItf(id, internalTree);
			return ps.RangeMax / ps.Delta;
		}

		/// <summary>
		/// get the default value for an range control
		///  Get/Set the property value. value is the position in the range, 
		/// notice that the VCD Property value corresponds to VCDSimpleProperty value*Delta 
		/// (e.g. Range is 0000..4000, delta is 0x1000 you read/write VCD prop value 0000,1000,...4000)
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public int DefaultValue(string id)
		{
			VCDRangeProperty ps = VCDSimpleModule.fetchCheckedRangeItf(id, internalTree);
			// Scaled by Delta and truncated like RangeValue, so the result can be passed straight
			// to the RangeValue indexer.
			return ps.Default / ps.Delta;
		}

		/// <summary>
		/// get the delta for a VCD range control
		/// Notice that the VCD Property value corresponds to VCDSimpleProperty value* Delta 
		/// (e.g. Range is 0000..4000, delta is 0x1000 you read/write VCD prop value 0000,1000,...4000)
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public int Delta(string id)
		{
			VCDRangeProperty ps = VCDSimpleModule.fetchCheckedRangeItf(id, internalTree);
			// Not scaled; multiply a position by this to get the raw device value.
			return ps.Delta;
		}
	}
}
