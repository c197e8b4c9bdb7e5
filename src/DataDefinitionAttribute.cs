using System;

namespace EVDERIA.SimConnect
{
	/// <summary>
	/// Attribute that defines a structure that can be read from or written to with SimConnect.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct )]
	public class DataStructAttribute : Attribute
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DataStructAttribute(): base()
		{
		}
	}

	/// <summary>
	/// Attribute that defines a structure for use with SimConnect client data.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct )]
	public class ClientDataStructAttribute : DataStructAttribute
	{
		/// <summary>
		/// Client data area name.
		/// </summary>
		public string ClientDataName
		{ get; set; }

		/// <summary>
		/// Read/write access. If read-only, no SimConnectMapCliendDataNameToID will be called for the area name.
		/// </summary>
		public bool IsReadOnly
		{ get; set; }

		/// <summary>
		/// Private, prohibited constructor.
		/// </summary>
		private ClientDataStructAttribute(): base()
		{
		}

		/// <summary>
		/// Leaves IsReadOnly false, so the area is treated as read/write. Use the two-argument form
		/// to mark it read-only.
		/// </summary>
		public ClientDataStructAttribute( string szClientDataName ): base()
		{
			this.ClientDataName = szClientDataName;
			this.IsReadOnly = false;
		}

		/// <summary>
		/// A true bReadOnly means no SimConnectMapCliendDataNameToID call is made for
		/// szClientDataName.
		/// </summary>
		public ClientDataStructAttribute( string szClientDataName, bool bReadOnly ): base()
		{
			this.ClientDataName = szClientDataName;
			this.IsReadOnly = bReadOnly;
		}
	}

	/// <summary>
	/// Base class for DataItemAttribute, InternalDataItemAttribute, and ClientDataItemAttribute.
	/// </summary>
	public class DataItemAttributeBase : Attribute
	{
		/// <summary>
		/// Positive integer, or -1 if not set. For client data items, this is the
		/// DWORD ID passed when the client data area was mapped to a name.
		/// </summary>
		public int ItemIndex
		{ get; set; }

		/// <summary>
		/// Byte size of a variable-length type. Typically 256 for a string.
		/// </summary>
		public int ItemSize
		{ get; set; }

		/// <summary>
		/// Change detection threshold, specified as an absolute value difference.
		/// </summary>
		public float ItemEpsilon
		{ get; set; }

		/// <summary>
		/// -1 marks ItemIndex and ItemSize as not set, so every derived constructor that omits them
		/// leaves them at -1. An ItemEpsilon of 0 means any difference counts as a change.
		/// </summary>
		protected DataItemAttributeBase()
		{
			this.ItemIndex = -1;
			this.ItemSize = -1;
			this.ItemEpsilon = 0;
		}
	}

	/// <summary>
	/// For use with simulator SimVars.
	/// https://msdn.microsoft.com/en-us/library/cc526981.aspx
	/// https://msdn.microsoft.com/en-us/library/Cc526982.aspx
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class DataItemAttribute : DataItemAttributeBase
	{
		/// <summary>
		/// Name of the data item, for example "Airspeed indicated".
		/// </summary>
		public string DatumName
		{ get; set; }

		/// <summary>
		/// Name of the units, for example "knots".
		/// </summary>
		public string UnitsName
		{ get; set; }

		/// <summary>
		/// Default construtor.
		/// </summary>
		public DataItemAttribute(): base()
		{
			this.DatumName = null;
			this.UnitsName = null;
		}

		/// <summary>
		/// ItemSize stays -1 and ItemEpsilon stays 0, so this suits fixed-size values that report
		/// every change.
		/// </summary>
		public DataItemAttribute( string datumName, string unitsName ): base()
		{
			this.DatumName = datumName;
			this.UnitsName = unitsName;
		}

		/// <summary>
		/// itemEpsilon is an absolute difference. For example, 0.5 with knots ignores a move from
		/// 100.0 to 100.4.
		/// </summary>
		public DataItemAttribute( string datumName, string unitsName, float itemEpsilon ): base()
		{
			this.DatumName = datumName;
			this.UnitsName = unitsName;
			this.ItemEpsilon = itemEpsilon;
		}

		/// <summary>
		/// UnitsName is null here. ItemSize gives the byte size of a variable-length item,
		/// typically 256 for a string.
		/// </summary>
		public DataItemAttribute( string datumName, int itemSize ): base()
		{
			this.DatumName = datumName;
			this.UnitsName = null;
			this.ItemSize = itemSize;
		}

		/// <summary>
		/// Both UnitsName and ItemSize are left unset (null and -1).
		/// </summary>
		public DataItemAttribute( string datumName ): base()
		{
			this.DatumName = datumName;
			this.UnitsName = null;
		}
	}

	/// <summary>
	/// For Microsoft-supported non-SimVar data such as Facilities API data, Bing map requests, etc.
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class InternalDataItemAttribute : DataItemAttributeBase
	{
		/// <summary>
		/// Private, prohibited constructor.
		/// </summary>
		private InternalDataItemAttribute(): base()
		{
		}

		/// <summary>
		/// ItemIndex is required because the parameterless constructor is private, while ItemSize
		/// stays -1 unless the two-argument form is used.
		/// </summary>
		public InternalDataItemAttribute( int itemIndex ): base()
		{
			this.ItemIndex = itemIndex;
		}

		public InternalDataItemAttribute( int itemIndex, int itemSize ): base()
		{
			this.ItemIndex = itemIndex;
			this.ItemSize = itemSize;
		}
	}

	/// <summary>
	/// For Microsoft-defined client data item elements.
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class ClientDataItemAttribute : DataItemAttributeBase
	{
		/// <summary>
		/// ItemIndex is the DWORD ID passed when the client data area was mapped to a name. This
		/// class has no parameterless constructor, so an index must always be given.
		/// </summary>
		public ClientDataItemAttribute( int itemIndex ): base()
		{
			this.ItemIndex = itemIndex;
		}

		public ClientDataItemAttribute( int itemIndex, int itemSize ): base()
		{
			this.ItemIndex = itemIndex;
			this.ItemSize = itemSize;
		}

		/// <summary>
		/// Only ItemIndex and ItemEpsilon are set, and ItemSize stays -1.
		/// </summary>
		public ClientDataItemAttribute( int itemIndex, float fEpsilon ): base()
		{
			this.ItemIndex = itemIndex;
			this.ItemEpsilon = fEpsilon;
		}
	}
}
