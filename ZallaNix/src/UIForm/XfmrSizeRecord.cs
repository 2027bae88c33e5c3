/*
 * Holds one transformer size row; GetIndexKey builds its voltage-plus-kVA key, and CompareKva
 * sorts by kVA ascending.
 */
using System;

namespace ZallaNix.UIForm
{
	public class XfmrSizeRecord
	{
		public int Index { get; set; }
		public double DkVA { get; set; }
		public int IOcpOne { get; set; }
		public int IOcpThree { get; set; }
		public string Voltage { get; set; }

		public string GetkVA()
		{
			// Keeps at least one decimal, e.g. 75 gives "75.0".
			return DkVA.ToString( ".0###########" );
		}

		public string GetIndexKey()
		{
			return XfmrSize.XfmrSizeList.SizeKey( this.Voltage, this.DkVA );
		}

		public static int CompareKva( XfmrSizeRecord x, XfmrSizeRecord y )
		{
			return x.DkVA.CompareTo( y.DkVA );
		}
	}
}
