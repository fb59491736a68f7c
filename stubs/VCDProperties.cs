// Stand-in for the camera SDK's property tree (namespace ICImagingControl of The Imaging Source's
// IC Imaging Control), which can't be had here. Only the members this project calls: a plain
// tree of items, elements and interfaces keyed by their GUID strings.
using System;
using System.Collections.Generic;

namespace ICImagingControl
{
	public class VCDPropertyInterface
	{
	}

	/// <summary>A range; written values are clamped to the range and rounded to a multiple of Delta.</summary>
	public class VCDRangeProperty : VCDPropertyInterface
	{
		private int _value;
		public int RangeMin, RangeMax, Delta, Default;

		public VCDRangeProperty( int min, int max, int delta, int def )
		{
			RangeMin = min;
			RangeMax = max;
			Delta = delta;
			Default = def;
			Value = def;
		}

		public int Value
		{
			get { return _value; }
			set
			{
				int v = Math.Max( RangeMin, Math.Min( RangeMax, value ) );
				_value = RangeMin + ( v - RangeMin ) / Delta * Delta;
			}
		}
	}

	public class VCDSwitchProperty : VCDPropertyInterface
	{
		public bool Switch;
		public bool Available = true;
	}

	public class VCDButtonProperty : VCDPropertyInterface
	{
		private readonly Action pushed;

		public VCDButtonProperty( Action pushed )
		{
			this.pushed = pushed;
		}

		public void Push()
		{
			pushed();
		}
	}

	public class VCDAbsoluteValueProperty : VCDPropertyInterface
	{
		private double _value;
		public double RangeMin, RangeMax;

		public double Value
		{
			get { return _value; }
			set { _value = Math.Max( RangeMin, Math.Min( RangeMax, value ) ); }
		}
	}

	public class VCDPropertyElement
	{
		public readonly Dictionary<string, VCDPropertyInterface> Interfaces = new Dictionary<string, VCDPropertyInterface>();

		public VCDPropertyInterface FindInterface( string id )
		{
			VCDPropertyInterface itf;
			return Interfaces.TryGetValue( id, out itf ) ? itf : null;
		}
	}

	public class VCDPropertyElements
	{
		public readonly Dictionary<string, VCDPropertyElement> Elements = new Dictionary<string, VCDPropertyElement>();

		public VCDPropertyElement FindElement( string id )
		{
			VCDPropertyElement element;
			return Elements.TryGetValue( id, out element ) ? element : null;
		}
	}

	public class VCDPropertyItem
	{
		public readonly VCDPropertyElements Elements = new VCDPropertyElements();
	}

	public class VCDPropertyItems
	{
		public readonly Dictionary<string, VCDPropertyItem> Items = new Dictionary<string, VCDPropertyItem>();

		/// <summary>Adds interface itf under item:element, creating the item and element as needed.</summary>
		public T Add<T>( string item, string element, string itfId, T itf ) where T : VCDPropertyInterface
		{
			VCDPropertyItem it;
			if( !Items.TryGetValue( item, out it ) )
				Items[item] = it = new VCDPropertyItem();
			VCDPropertyElement el = it.Elements.FindElement( element );
			if( el == null )
				it.Elements.Elements[element] = el = new VCDPropertyElement();
			el.Interfaces[itfId] = itf;
			return itf;
		}

		/// <summary>"item" or "item:element": the item, when the whole path resolves.</summary>
		public VCDPropertyItem FindItem( string path )
		{
			string[] parts = path.Split( ':' );
			VCDPropertyItem item;
			if( !Items.TryGetValue( parts[0], out item ) )
				return null;
			if( parts.Length > 1 && item.Elements.FindElement( parts[1] ) == null )
				return null;
			return item;
		}

		/// <summary>"item:element:interface": the interface, or null when the path doesn't resolve.</summary>
		public VCDPropertyInterface FindInterface( string path )
		{
			string[] parts = path.Split( ':' );
			if( parts.Length != 3 )
				return null;
			VCDPropertyItem item = FindItem( parts[0] );
			VCDPropertyElement element = item == null ? null : item.Elements.FindElement( parts[1] );
			return element == null ? null : element.FindInterface( parts[2] );
		}
	}
}
