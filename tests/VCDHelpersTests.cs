/*
 * Checks the VCDSimpleProperty wrapper against a camera control opened on one named device. xUnit
 * builds a new instance of the class for each test, so every test gets a fresh camera and
 * container and settings do not carry over. The Range helper reads the raw range interface
 * directly, which lets tests compare the wrapper's values with what the device holds. The tests
 * cover value scaling, white-balance colour elements, not-found messages, automation switches,
 * availability and one-push white balance.
 */
using System;
using ICImagingControl;
using VCDHelpers;
using Xunit;

namespace Tests
{
	public class VCDHelpersTests
	{
		private readonly TIS.Imaging.ICImagingControl camera = new TIS.Imaging.ICImagingControl();
		private readonly VCDSimpleProperty props;

		public VCDHelpersTests()
		{
			camera.Device = "DFx 31AF03";
			// The container is built only after the device is set, from that device's property
			// items.
			props = VCDSimpleModule.GetSimplePropertyContainer( camera.VCDPropertyItems );
		}

		private VCDRangeProperty Range( string item, string element )
		{
			// The raw interface is found by a colon-separated path of item, element and interface
			// ids.
			return (VCDRangeProperty)camera.VCDPropertyItems.FindInterface( item + ":" + element + ":" + VCDIDs.VCDInterface_Range );
		}

		[Fact]
		public void RangeValuesArePositionsOfDelta()
		{
			// Wrapper values count steps of delta: with delta 4, setting 10 stores raw 4 × 10 =
			// 40, and reading it back divides again to give 10.
			props.RangeValue[VCDIDs.VCDID_Saturation] = 10;
			Assert.Equal( 40, Range( VCDIDs.VCDID_Saturation, VCDIDs.VCDElement_Value ).Value );
			Assert.Equal( 10, props.RangeValue[VCDIDs.VCDID_Saturation] );
			Assert.Equal( 4, props.Delta( VCDIDs.VCDID_Saturation ) );
			// The wrapper reports min 0, max 63 and default 16 for saturation.
			Assert.Equal( 0, props.RangeMin( VCDIDs.VCDID_Saturation ) );
			Assert.Equal( 63, props.RangeMax( VCDIDs.VCDID_Saturation ) );
			Assert.Equal( 16, props.DefaultValue( VCDIDs.VCDID_Saturation ) );
		}

		[Fact]
		public void WhiteBalanceColoursReachTheirElements()
		{
			// The colour element ids serve as keys on their own and reach the elements of the
			// WhiteBalance item.
			props.RangeValue[VCDIDs.VCDElement_WhiteBalanceBlue] = 100;
			props.RangeValue[VCDIDs.VCDElement_WhiteBalanceRed] = 30;
			Assert.Equal( 100, Range( VCDIDs.VCDID_WhiteBalance, VCDIDs.VCDElement_WhiteBalanceBlue ).Value );
			Assert.Equal( 30, Range( VCDIDs.VCDID_WhiteBalance, VCDIDs.VCDElement_WhiteBalanceRed ).Value );
		}

		[Fact]
		public void UnknownIdsThrowTheirNotFoundMessages()
		{
			// Each failed lookup throws a plain Exception whose message names the kind of lookup
			// (Range Prop, Auto Prop, One Push) and the id.
			Exception e = Assert.Throws<Exception>( () => props.RangeValue[VCDIDs.VCDID_Contrast] );
			Assert.Equal( "VCDSimpleProperty: Range Prop at " + VCDIDs.VCDID_Contrast + " not found", e.Message );
			e = Assert.Throws<Exception>( () => props.Automation[VCDIDs.VCDID_Hue] = true );
			Assert.Equal( "VCDSimpleProperty: Auto Prop at " + VCDIDs.VCDID_Hue + " not found", e.Message );
			e = Assert.Throws<Exception>( () => props.OnePush( VCDIDs.VCDID_Gain ) );
			Assert.Equal( "VCDSimpleProperty: One Push at " + VCDIDs.VCDID_Gain + " not found", e.Message );
		}

		[Fact]
		public void AutomationSwitchesAndBlueAndRedShareWhiteBalance()
		{
			props.Automation[VCDIDs.VCDID_Exposure] = true;
			Assert.True( props.Automation[VCDIDs.VCDID_Exposure] );
			Assert.False( props.Automation[VCDIDs.VCDID_WhiteBalance] );
			// Switching automation through the blue element switches the whole white-balance item,
			// so red and the item also read as automatic.
			props.Automation[VCDIDs.VCDElement_WhiteBalanceBlue] = true;
			Assert.True( props.Automation[VCDIDs.VCDElement_WhiteBalanceRed] );
			Assert.True( props.Automation[VCDIDs.VCDID_WhiteBalance] );
		}

		[Fact]
		public void AutoAvailableFollowsTheSwitch()
		{
			Assert.True( props.AutoAvailable( VCDIDs.VCDID_Gain ) );
			Assert.False( props.AutoAvailable( VCDIDs.VCDID_Hue ) );
			// Turning off Available on the checked auto interface makes AutoAvailable false, and a
			// container built without property items answers false instead of throwing.
			VCDSimpleModule.fetchCheckedAutoItf( VCDIDs.VCDID_Gain, camera.VCDPropertyItems ).Available = false;
			Assert.False( props.AutoAvailable( VCDIDs.VCDID_Gain ) );
			Assert.False( new VCDSimpleProperty().AutoAvailable( VCDIDs.VCDID_Exposure ) );
		}

		[Fact]
		public void AvailableFindsItemsAndColours()
		{
			Assert.True( props.Available( VCDIDs.VCDID_Gain ) );
			Assert.True( props.Available( VCDIDs.VCDElement_WhiteBalanceRed ) );
			Assert.False( props.Available( VCDIDs.VCDID_Contrast ) );
			// An empty container also reports every item as unavailable.
			Assert.False( new VCDSimpleProperty().Available( VCDIDs.VCDID_Gain ) );
		}

		[Fact]
		public void OnePushBalancesWhite()
		{
			// Both colours start at 0, and the one push must then leave blue above 64 and red
			// below it.
			props.RangeValue[VCDIDs.VCDElement_WhiteBalanceBlue] = 0;
			props.RangeValue[VCDIDs.VCDElement_WhiteBalanceRed] = 0;
			props.OnePush( VCDIDs.VCDID_WhiteBalance );
			Assert.True( props.RangeValue[VCDIDs.VCDElement_WhiteBalanceBlue] > 64 );
			Assert.True( props.RangeValue[VCDIDs.VCDElement_WhiteBalanceRed] < 64 );
		}
	}
}
