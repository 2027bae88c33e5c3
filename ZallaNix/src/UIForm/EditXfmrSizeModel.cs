using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;

using ZallaNix.UIForm.XfmrSize;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Container for transformer size definitions and CRUD operations.
	/// </summary>
	public class EditXfmrSizeModel
	{
		public EditXfmrSizeModel( Document _doc )
		{
			doc = _doc;
			LoadTables();
			BuildVoltages();
		}

		public Document doc { get; private set; }

		#region XfmrSize Group Keys
		/// <summary>
		/// Key: Group Name -> Value: Index
		/// </summary>
		private IDictionary<string, int> xfmrSizeGroup_sxXfmrSizeGroup = new Dictionary<string, int>();
		#endregion

		#region XfmrSize Keys
		/// <summary>
		/// Key: Group Name + ":" + kVA -> Value: Index
		/// </summary>
		private IDictionary<string, int> xfmrSize_sxXfmrSize;
		/// <summary>
		/// Key: Index -> Value: Group Name
		/// </summary>
		private IDictionary<int, string> xfmrSize_sxXfmrVoltage;
		/// <summary>
		/// Key: Index -> Value: kVA
		/// </summary>
		private IDictionary<int, double> xfmrSize_dkVA;
		/// <summary>
		/// Key: Index -> Value: 1-Phase Max OCP
		/// </summary>
		private IDictionary<int, int> xfmrSize_iOcpOne;
		/// <summary>
		/// Key: Index -> Value: 3-Phase Max OCP
		/// </summary>
		private IDictionary<int, int> xfmrSize_iOcpThree;
		#endregion
		#region tables
		/// <summary>
		/// The transformer size schema table.
		/// </summary>
		private DMTable tblXfmrSize;
		#endregion

		/// <summary>
		/// Loads the tables in this class.
		/// </summary>
		private void LoadTables()
		{
			// Get the maps of the indexes and keys.
			Schema xfmrSizeGroupSchema = ElectricalSchemas.GetXfmrSizeGroupSchema();
			Entity entity = ElementInfo.GetDocumentDataStorage( doc ).GetEntity( xfmrSizeGroupSchema );
			// When the document has no stored groups yet, an empty entity is used, so the map
			// starts empty.
			if ( !entity.IsValid() ) entity = new Entity( xfmrSizeGroupSchema );
			xfmrSizeGroup_sxXfmrSizeGroup = entity.Get<IDictionary<string, int>>( xfmrSizeGroupSchema.GetField( "sxXfmrSizeGroup" ) );

			tblXfmrSize = new DMTable( ElectricalSchemas.GetXfmrSizeSchema(), ElementInfo.GetDocumentDataStorage( doc ) );
			xfmrSize_sxXfmrSize = tblXfmrSize.GetMapIndex( "sxXfmrSize" );
			xfmrSize_sxXfmrVoltage = tblXfmrSize.GetMapString( "sxXfmrSizeGroup" );
			xfmrSize_dkVA = tblXfmrSize.GetMapDouble( "dkVA" );
			xfmrSize_iOcpOne = tblXfmrSize.GetMapInt( "iOcpOne" );
			xfmrSize_iOcpThree = tblXfmrSize.GetMapInt( "iOcpThree" );
		}

		public void BuildVoltages()
		{
			// Natural sort order puts "208" before "1200", where plain string order would not.
			List<string> lstNames = xfmrSizeGroup_sxXfmrSizeGroup.Keys.ToList<string>();
			using ( DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer() )
			{
				lstNames.Sort( nc );
			}
			Voltages = lstNames;
		}

		public List<string> Voltages { get; private set; }

		/// <summary>
		/// Gets all of the records for the specified voltage.
		/// </summary>
		/// <param name="svoltage"></param>
		/// <returns></returns>
		public List<XfmrSizeRecord> GetSizes( string svoltage )
		{
			List<XfmrSizeRecord> result = new List<XfmrSizeRecord>();
			if ( string.IsNullOrEmpty( svoltage ) ) return result;

			// Keys to iterate over.
			foreach ( KeyValuePair<int, string> entry in xfmrSize_sxXfmrVoltage )
			{
				if ( entry.Value != svoltage ) continue;

				// Make sure the other lists have the same key.
				if ( xfmrSize_dkVA.ContainsKey( entry.Key ) && xfmrSize_iOcpOne.ContainsKey( entry.Key ) && xfmrSize_iOcpThree.ContainsKey( entry.Key ) )
				{
					result.Add( new XfmrSizeRecord()
					{
						Index = entry.Key,
						Voltage = svoltage,
						DkVA = xfmrSize_dkVA[entry.Key],
						IOcpOne = xfmrSize_iOcpOne[entry.Key],
						IOcpThree = xfmrSize_iOcpThree[entry.Key],
					} );
				}
			}

			result.Sort( XfmrSizeRecord.CompareKva );

			return result;
		}


		#region Save / Update
		/// <summary>
		/// Groups are saved before sizes; when groups fail, the sizes are not written. Each part is
		/// committed in its own transaction.
		/// </summary>
		public bool SaveAll()
		{
			// use this method to check the return value if errors need to be reported.
			if ( !SaveGroups() )
				return false;
			if ( !SaveSizes() )
				return false;

			return true;
		}

		/// <summary>
		/// Saves all Voltage keys to the document.
		/// </summary>
		private bool SaveGroups()
		{
			try
			{
				Schema schema = ElectricalSchemas.GetXfmrSizeGroupSchema();

				Entity entity = ElementInfo.GetDocumentDataStorage( doc ).GetEntity( schema );
				if ( !entity.IsValid() ) entity = new Entity( schema );

				// Mirror the size group keys
				IDictionary<int, string> dkey_sxXfmrSizeGroup = new Dictionary<int, string>();
				// The return value is ignored. When two groups share an index, the reverse map is
				// stored incomplete or empty, while the forward map is still saved.
				SwapKeysValues( this.xfmrSizeGroup_sxXfmrSizeGroup, ref dkey_sxXfmrSizeGroup );

				entity.Set<IDictionary<string, int>>( schema.GetField( "sxXfmrSizeGroup" ), this.xfmrSizeGroup_sxXfmrSizeGroup );
				entity.Set<IDictionary<int, string>>( schema.GetField( "sVoltage" ), dkey_sxXfmrSizeGroup );

				using ( Transaction saveTrans = new Transaction( doc, "Saving transformer groups" ) )
				{
					saveTrans.Start();

					ElementInfo.GetDocumentDataStorage( doc ).SetEntity( entity );
					saveTrans.Commit();
				}
			}
			catch ( Autodesk.Revit.Exceptions.ArgumentException ex )
			{
				DMCommand.HandleExceptionMessage( "Error saving groups.", "SaveGroups", "SaveGroups", ex );
				return false;
			}
			catch ( System.ArgumentException ex2 )
			{
				DMCommand.HandleExceptionMessage( "Error saving groups.", "SaveGroups", "SaveGroups", ex2 );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Saves all size dictionaries to the document.
		/// </summary>
		private bool SaveSizes()
		{
			try
			{
				Schema schema = ElectricalSchemas.GetXfmrSizeSchema();

				Entity entity = ElementInfo.GetDocumentDataStorage( doc ).GetEntity( schema );
				if ( !entity.IsValid() ) entity = new Entity( schema );

				entity.Set<IDictionary<int, string>>( schema.GetField( "sxXfmrSizeGroup" ), this.xfmrSize_sxXfmrVoltage );
				entity.Set<IDictionary<string, int>>( schema.GetField( "sxXfmrSize" ), this.xfmrSize_sxXfmrSize );
				// kVA is stored with the Custom unit, so no unit conversion is applied.
				entity.Set<IDictionary<int, double>>( schema.GetField( "dkVA" ), this.xfmrSize_dkVA, UnitTypeId.Custom );
				entity.Set<IDictionary<int, int>>( schema.GetField( "iOcpOne" ), this.xfmrSize_iOcpOne );
				entity.Set<IDictionary<int, int>>( schema.GetField( "iOcpThree" ), this.xfmrSize_iOcpThree );

				using ( Transaction saveTrans = new Transaction( doc, "Saving transformer sizes" ) )
				{
					saveTrans.Start();

					ElementInfo.GetDocumentDataStorage( doc ).SetEntity( entity );
					saveTrans.Commit();
				}
			}
			catch ( Autodesk.Revit.Exceptions.ArgumentException ex )
			{
				DMCommand.HandleExceptionMessage( "Error saving sizes.", "SaveSizes", "SaveSizes", ex );
				return false;
			}
			catch ( System.ArgumentException ex2 )
			{
				DMCommand.HandleExceptionMessage( "Error saving sizes.", "SaveSizes", "SaveSizes", ex2 );
				return false;
			}
			return true;
		}
		#endregion

		#region Utilities

		/// <summary>
		/// Adds the entries of _a to _b with keys and values swapped.
		/// </summary>
		private static bool SwapKeysValues( IDictionary<string, int> _a, ref IDictionary<int, string> _b )
		{
			List<int> lstInt = _a.Values.ToList<int>();
			// Test for unique keys.
			if ( lstInt.Distinct().Count() != lstInt.Count )
				return false;

			try
			{
				foreach ( KeyValuePair<string, int> entry in _a )
				{
					_b.Add( entry.Value, entry.Key );
				}
			}
			catch ( System.ArgumentException )
			{
				return false;
			}
			return true;
		}
		#endregion

		#region Manage Voltages

		public bool VoltageExists( string svoltage )
		{
			if ( string.IsNullOrEmpty( svoltage ) ) return false;

			return xfmrSizeGroup_sxXfmrSizeGroup.ContainsKey( svoltage );
		}

		public bool AddVoltage( string svoltage )
		{
			// use the _sxXGroup counter
			int iNextIndex = 0;
			foreach ( KeyValuePair<string, int> entry in xfmrSizeGroup_sxXfmrSizeGroup )
			{
				if ( entry.Value >= iNextIndex ) iNextIndex = entry.Value + 1;
			}

			// Save state in case the add fails.
			IDictionary<string, int> tempMap_xfmrSize_xfmrVoltage = new Dictionary<string, int>( xfmrSizeGroup_sxXfmrSizeGroup );
			try
			{
				// A duplicate name throws ArgumentException and the map is restored from the copy.
				xfmrSizeGroup_sxXfmrSizeGroup.Add( svoltage, iNextIndex );
				return true;
			}
			catch ( Autodesk.Revit.Exceptions.ArgumentException ex )
			{
				xfmrSizeGroup_sxXfmrSizeGroup = tempMap_xfmrSize_xfmrVoltage;
				DMCommand.HandleExceptionMessage( "Error adding voltage.", "New Group", "New Group", ex );
			}
			catch ( System.ArgumentException )
			{
				// Revert dictionary.
				xfmrSizeGroup_sxXfmrSizeGroup = tempMap_xfmrSize_xfmrVoltage;
				DMUtil.MessageBox( "Voltage already exists." );
			}
			return false;
		}

		public string RenameVoltage( string svoltage_old, string svoltage_new )
		{
			// Save state in case the rename fails.
			IDictionary<string, int> temp_xfmrSizeGroup_sxXfmrSizeGroup = new Dictionary<string, int>( xfmrSizeGroup_sxXfmrSizeGroup );
			// The copies let every map be restored together if a key clash appears partway through
			// a rename.
			IDictionary<string, int> temp_xfmrSize_sxXfmrSize = new Dictionary<string, int>( xfmrSize_sxXfmrSize );
			IDictionary<int, string> temp_xfmrSize_sxXfmrVoltage = new Dictionary<int, string>( xfmrSize_sxXfmrVoltage );

			string svoltage_return = svoltage_new;
			try
			{
				int iGroup = xfmrSizeGroup_sxXfmrSizeGroup[svoltage_old];
				// Voltage group
				xfmrSizeGroup_sxXfmrSizeGroup.Remove( svoltage_old );
				xfmrSizeGroup_sxXfmrSizeGroup.Add( svoltage_new, iGroup );

				// Sizes
				XfmrSizeRecord size = new XfmrSizeRecord();
				// The loop walks the copy because entries of xfmrSize_sxXfmrVoltage are changed
				// inside it.
				foreach ( KeyValuePair<int, string> entry in temp_xfmrSize_sxXfmrVoltage )
				{
					if ( entry.Value == svoltage_old )
					{
						// Remove the old key and update the new one.
						size.Index = entry.Key;
						size.Voltage = svoltage_old;
						size.DkVA = xfmrSize_dkVA[entry.Key];

						// Remove the old key.
						xfmrSize_sxXfmrSize.Remove( size.GetIndexKey() );
						// Update and re-add it.
						size.Voltage = svoltage_new;
						xfmrSize_sxXfmrVoltage[entry.Key] = size.Voltage;
						// Each size's lookup key contains the voltage, so it is moved to the new
						// name; a size key already present under the new name throws and rolls
						// back the whole rename.
						xfmrSize_sxXfmrSize.Add( size.GetIndexKey(), size.Index );
					}
				}
			}
			catch ( System.ArgumentException ex )
			{
				// Revert dictionaries.
				xfmrSizeGroup_sxXfmrSizeGroup = temp_xfmrSizeGroup_sxXfmrSizeGroup;
				xfmrSize_sxXfmrSize = temp_xfmrSize_sxXfmrSize;
				xfmrSize_sxXfmrVoltage = temp_xfmrSize_sxXfmrVoltage;

				svoltage_return = svoltage_old;

				DMCommand.HandleExceptionMessage( "Error renaming transformer group.", "Rename Group", "Rename Group", ex );
			}
			return svoltage_return;
		}

		public bool RemoveVoltage( string svoltage )
		{
			if ( string.IsNullOrEmpty( svoltage ) ) return false;

			// Save state in case the remove fails.
			IDictionary<string, int> temp_xfmrSizeGroup_sxXfmrSizeGroup = new Dictionary<string, int>( xfmrSizeGroup_sxXfmrSizeGroup );
			IDictionary<string, int> temp_xfmrSize_sxXfmrSize = new Dictionary<string, int>( xfmrSize_sxXfmrSize );
			IDictionary<int, string> temp_xfmrSize_sxXfmrVoltage = new Dictionary<int, string>( xfmrSize_sxXfmrVoltage );
			IDictionary<int, double> temp_xfmrSize_dkVA = new Dictionary<int, double>( xfmrSize_dkVA );
			IDictionary<int, int> temp_xfmrSizeGroup_iOcpOne = new Dictionary<int, int>( xfmrSize_iOcpOne );
			IDictionary<int, int> temp_xfmrSizeGroup_iOcpThree = new Dictionary<int, int>( xfmrSize_iOcpThree );
			try
			{
				// The loop walks the copy so entries can be removed from the live maps while it
				// runs.
				foreach ( KeyValuePair<int, string> entry in temp_xfmrSize_sxXfmrVoltage )
				{
					if ( entry.Value == svoltage )
					{
						// Find all of the sxXfmrSize with this index and remove it.
						foreach ( KeyValuePair<string, int> kvp in xfmrSize_sxXfmrSize.Where( kvp => kvp.Value == entry.Key ).ToList<KeyValuePair<string, int>>() )
						{
							xfmrSize_sxXfmrSize.Remove( kvp.Key );
						}
						// Remove the voltage index
						xfmrSize_sxXfmrVoltage.Remove( entry.Key );
						// Remove the kVA
						xfmrSize_dkVA.Remove( entry.Key );
						// Remove the Ocp.
						xfmrSize_iOcpOne.Remove( entry.Key );
						xfmrSize_iOcpThree.Remove( entry.Key );
					}
				}
				// Remove the actual voltage entry.
				xfmrSizeGroup_sxXfmrSizeGroup.Remove( svoltage );
				return true;
			}
			catch ( System.ArgumentException )
			{
				// Revert dictionaries.
				xfmrSizeGroup_sxXfmrSizeGroup = temp_xfmrSizeGroup_sxXfmrSizeGroup;
				xfmrSize_sxXfmrSize = temp_xfmrSize_sxXfmrSize;
				xfmrSize_sxXfmrVoltage = temp_xfmrSize_sxXfmrVoltage;
				xfmrSize_dkVA = temp_xfmrSize_dkVA;
				xfmrSize_iOcpOne = temp_xfmrSizeGroup_iOcpOne;
				xfmrSize_iOcpThree = temp_xfmrSizeGroup_iOcpThree;

				return false;
			}
		}
		#endregion

		#region Size CRUD
		/// <summary>
		/// Returns the next internal record index for a new size.
		/// </summary>
		private int NextSizingIndex()
		{
			return XfmrSizeList.NextSizeIndex(
				xfmrSize_dkVA.Keys,
				xfmrSize_sxXfmrVoltage.Keys,
				xfmrSize_sxXfmrSize.Values );
		}

		public int AddNewSize( string svoltage, int ivoltage, double dkva )
		{
			// A voltage of zero or less cannot size the OCP, so -1 is returned and nothing is
			// added.
			if ( ivoltage <= 0 ) return -1;

			int iNewIndex = NextSizingIndex();

			int ocpOne;
			int ocpThree;
			GetOcpFromKva( ivoltage, dkva, out ocpOne, out ocpThree );

			XfmrSizeRecord size = new XfmrSizeRecord()
			{
				Index = iNewIndex,
				Voltage = svoltage,
				DkVA = dkva,
				IOcpOne = ocpOne,
				IOcpThree = ocpThree,
			};

			// If the key already exists for this voltage and kVA, the first Add throws before any
			// map changes; a clash on a later Add leaves the earlier maps changed.
			try
			{
				xfmrSize_sxXfmrSize.Add( size.GetIndexKey(), iNewIndex );
				xfmrSize_sxXfmrVoltage.Add( iNewIndex, svoltage );
				xfmrSize_dkVA.Add( iNewIndex, dkva );
				xfmrSize_iOcpOne.Add( iNewIndex, ocpOne );
				xfmrSize_iOcpThree.Add( iNewIndex, ocpThree );
			}
			catch ( System.ArgumentException ex )
			{
				DMCommand.HandleExceptionMessage( "Error creating new size.", "Add Size", "Add Size", ex );
				return -1;
			}

			return iNewIndex;
		}

		/// <summary>
		/// Adds all of the common sizes for the voltage.
		/// </summary>
		/// <param name="svoltage">Voltage group</param>
		public void AddAllSizes( string svoltage )
		{
			int ivoltage;
			if ( !int.TryParse( svoltage, out ivoltage ) || ivoltage <= 0 )
				return;

			// Rates already present are skipped, since their duplicate key makes AddNewSize fail.
			foreach ( double d in list_common_kva )
			{
				this.AddNewSize( svoltage, ivoltage, d );
			}
		}

		public void RemoveSize( XfmrSizeRecord record )
		{
			if ( record == null ) return;

			xfmrSize_sxXfmrSize.Remove( record.GetIndexKey() );
			xfmrSize_sxXfmrVoltage.Remove( record.Index );
			xfmrSize_dkVA.Remove( record.Index );
			xfmrSize_iOcpOne.Remove( record.Index );
			xfmrSize_iOcpThree.Remove( record.Index );
		}

		public bool UpdateSize( XfmrSizeRecord record, string svoltage, double dkva, int ocpOne, int ocpThree )
		{
			if ( record == null ) return false;

			// Force a unique ID: same voltage may not have two rows with the same kVA.
			if ( !IsKvaUnique( svoltage, dkva, record.Index ) ) return false;

			try
			{
				// The old key must be read before the record changes, because the key comes from
				// Voltage and DkVA.
				string oldKey = record.GetIndexKey();

				// Update the stored values.
				xfmrSize_sxXfmrVoltage[record.Index] = svoltage;
				xfmrSize_dkVA[record.Index] = dkva;
				xfmrSize_iOcpOne[record.Index] = ocpOne;
				xfmrSize_iOcpThree[record.Index] = ocpThree;

				// Update the record property.
				record.Voltage = svoltage;
				record.DkVA = dkva;
				record.IOcpOne = ocpOne;
				record.IOcpThree = ocpThree;

				string newKey = record.GetIndexKey();
				// A clash on the new key leaves the value maps updated while the old key is
				// already removed.
				if ( newKey != oldKey )
				{
					xfmrSize_sxXfmrSize.Remove( oldKey );
					xfmrSize_sxXfmrSize.Add( newKey, record.Index );
				}
				return true;
			}
			catch ( System.ArgumentException )
			{
				// Record key already exists.
				return false;
			}
		}

		/// <summary>
		/// A size in a single voltage group must have a unique kVA.
		/// </summary>
		/// <param name="svoltage"></param>
		/// <param name="dkva"></param>
		/// <returns>true when kVA is unique.</returns>
		public bool IsKvaUnique( string svoltage, double dkva, int index_ignore = -1 )
		{
			// A kVA of zero or less always counts as not unique.
			if ( dkva <= 0 ) return false;

			foreach ( KeyValuePair<int, string> entry in xfmrSize_sxXfmrVoltage )
			{
				// voltage class didn't match continue;
				if ( entry.Value != svoltage ) continue;

				// Index to ignore because we will eventually update it.
				if ( index_ignore >= 0 && entry.Key == index_ignore ) continue;

				double kva;
				// The comparison is exact on doubles, so 75 and 75.0000001 count as different
				// sizes.
				if ( xfmrSize_dkVA.TryGetValue( entry.Key, out kva ) && dkva.Equals( kva ) )
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Increases _dkva by a step based on its magnitude until the kva is unique.
		/// </summary>
		private double MakeKvaUnique( string svoltage, double _dkva )
		{
			// The step grows by ten for each digit above two: kVA 45 steps 0.5, 150 steps 5, 1500
			// steps 50. An existing 75 moves a new 75 to 75.5.
			if ( !IsKvaUnique( svoltage, _dkva ) )
			{
				_dkva = Math.Abs( _dkva );
				int ikva = (int)( Math.Truncate( _dkva ) );
				double dkvaAdd = 0.5;
				ikva /= 10;
				while ( ikva > 1 )
				{
					ikva /= 10;
					dkvaAdd *= 10.0;
				}
				_dkva += dkvaAdd;

				// move it by the step until its unique.
				while ( !IsKvaUnique( svoltage, _dkva ) )
				{
					_dkva += dkvaAdd;
				}
			}
			return _dkva;
		}

		private static readonly List<double> list_common_kva = XfmrSizeList.CommonKva;

		/// <summary>
		/// Gets the next kva in the list for the selected voltage.
		/// </summary>
		public double GetNextKva( string svoltage )
		{
			double dkva = 0;
			List<XfmrSizeRecord> list = GetSizes( svoltage );
			if ( list.Count > 0 )
			{
				// GetSizes sorts by kVA, so the last entry is the largest.
				dkva = list[list.Count - 1].DkVA;
			}

			if ( dkva < list_common_kva.Last() )
			{
				// Find returns 0 when no common rate is larger; the Last fallback covers that
				// case.
				dkva = list_common_kva.Find( x => x > dkva );
				if ( dkva == 0 ) dkva = list_common_kva.Last();
			}

			return MakeKvaUnique( svoltage, dkva );
		}

		/// <summary>
		/// Gets the max 1/3 phase OCP from the _voltage and _dkva.
		/// </summary>
		private void GetOcpFromKva( int _voltage, double _dkva, out int _ocp1, out int _ocp3 )
		{
			XfmrSizeList.GetOcpFromKva( _voltage, _dkva, out _ocp1, out _ocp3 );
		}
		#endregion
	}
}
