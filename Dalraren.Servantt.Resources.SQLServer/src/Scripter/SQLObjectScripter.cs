using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;
using Dalraren.SQLServer;
using SQLObjects = Dalraren.SQLServer.SQLObjects;
using SQLObject = Dalraren.SQLServer.SQLObjects.SQLObject;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
	/// <summary>
	/// Turns SMO objects into parsed SQLObjects. Scripter options are fixed at construction from
	/// ObjectIncludes. Only DisableSingleStepLoad changes them later. Every parsed object forwards
	/// its unknown SQL blocks through UnknownBlock.
	/// </summary>
	public class SQLObjectScripter
	{
		public class UnknownBlockEventArgs : EventArgs
		{
			public string Script { get; set; }
			public UnknownBlockEventArgs (string script)
			{
				Script = script;
			}
		}

		SQLServerDatabaseExplorer explorer;
		ObjectIncludes includes;
		Microsoft.SqlServer.Management.Smo.Scripter scrp;

		[Flags]
		public enum ObjectIncludes
		{
			None					= 0x00000000,		// include nothing
			Permissions				= 0x00000001,		// include object permissions
			TableWithKeys			= 0x00000002,		// explicit for tables, scripts defaults, keys and extended properties
			DropIfExists			= 0x00000004,		// add drop or if exists for obj creation
			TableWithTriggers		= 0x00000008,
			TableAtSingleStep		= 0x00000010,		// create a table at once (RESET VIEW NEEDED)
		}

		// When set, enables reordering of the table columns.
		public Func<List<Microsoft.SqlServer.Management.Smo.Column>, List<Microsoft.SqlServer.Management.Smo.Column>> ReorderTableColumns;

		public SQLObjectScripter (
			SQLServerDatabaseExplorer explorer,
			ObjectIncludes includes
		) {
			this.explorer = explorer;
			this.includes = includes;

			// One Scripter is shared by every Script call, so the options set below apply to every
			// object this instance scripts.
			scrp = new Microsoft.SqlServer.Management.Smo.Scripter( explorer.Server );

			if( includes.HasFlag( ObjectIncludes.Permissions ) ) {
				scrp.Options.Permissions = true;
			}
			if( includes.HasFlag( ObjectIncludes.DropIfExists ) ) {
				scrp.Options.ScriptDrops = true;
				scrp.Options.IncludeIfNotExists = true;
			}
			if( includes.HasFlag( ObjectIncludes.TableAtSingleStep ) ) {
				scrp.FilterCallbackFunction = CustomScriptingFilter;

				scrp.PrefetchObjects = true; // Richiesto da DriAll.

				scrp.Options.DriAll = true; // Drop-Create delle primary keys
				scrp.Options.DriAllConstraints = true; // Drop-Create dei vincoli
				scrp.Options.Indexes = true; // Drop-Create degli indexs
				scrp.Options.DriPrimaryKey = true; // Explicit PKs (it seems that are included in "DriAll", too)
			}
			if( includes.HasFlag( ObjectIncludes.TableWithKeys ) ) {
				scrp.Options.SchemaQualifyForeignKeysReferences = true;
				scrp.Options.ExtendedProperties = true;
				scrp.Options.AnsiPadding = false;

				scrp.Options.DriDefaults = true;
				scrp.Options.Default = true;
			}
		}

		// Il caricamento della tabella in una volta sola, quando le viste sono ancora uncheck, genera viste con errori.
		// Utile a tabelle già fatte, per rigenerare le viste.
		public void DisableSingleStepLoad()
		{
			// Only the options switched on by TableAtSingleStep are switched back off here.
			// FilterCallbackFunction stays assigned.
			scrp.PrefetchObjects = false;

			scrp.Options.DriAll = false;
			scrp.Options.DriAllConstraints = false;
			scrp.Options.Indexes = false;
			scrp.Options.DriPrimaryKey = false;
		}

		// LO HO AGGIUNTO PER PROVARE A SPEZZARE I COMANDI SQL CHE SCRIPTA IN UNA VOLTA SOLA, ma non ha funzionato
		// https://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.dependencywalker.filtercallbackfunction.aspx
		private bool CustomScriptingFilter (Microsoft.SqlServer.Management.Sdk.Sfc.Urn urn)
		{
			return false;
		}

		/// <summary>
		/// This is a lazy iterator, so nothing is scripted until the caller enumerates it. All
		/// objects are scripted in one Scripter call, and the output is then cut into per-table
		/// block groups.
		/// </summary>
		public IEnumerable<Tuple<SQLObject, SqlSmoObject>> ScriptBatch(List<SqlSmoObject> objects, List<SQLScript> postCreateScripts) {

			// Generate and sort all scripts.
			var urns = objects.Select( x => x.Urn ).ToArray();
			// A single Script call over all URNs lets SMO order the output for the whole set, not
			// object by object.
			var scripts = scrp.Script( urns ).Cast<string>().ToList();

			// La prima viene sempre saltata.
			var parser = new SQLObjects.Table( null, null );

			var scripts2 = scripts.Select( x => new SQLScript( x ) ).ToList();

			while( scripts2.Count > 0 ) {
				var blocks = parser.ParseBlocksUntilEndOfFirstTable( scripts2, postCreateScripts );
				if( (blocks == null) || (blocks.Count == 0) ) {
					new SQLObjects.Table( null, null ).ParseBlocksAfterEndOfLastTable( scripts2, postCreateScripts );
				} else {
					// SingleOrDefault throws if one block group holds more than one CREATE TABLE.
					var create = blocks.SingleOrDefault( x => SQLScript.regex_CREATE_TABLE2.IsMatch( x.Script.Trim() ) );
					if( create != null ) {
					var blocks2 = new List<string>();
					blocks2.AddRange( blocks.Select( x => x.Script ) );

					// The first bracketed identifier of the CREATE statement gives index 0 as the
					// name and index 1 as the schema.
					var identifierParts = SQLScript.ExtractBracketedIdentifiers( create.Script ).First();
						// The match on schema and name is case-sensitive. A group whose table is
						// not in objects is skipped and yields nothing.
						var table = objects.OfType<Table>().SingleOrDefault( x => (x.Schema == identifierParts[1]) && (x.Name == identifierParts[0]) );
					if( table != null ) {
						var table2 = new SQLObjects.Table( table.Name, table.Schema );

						// Set a callback for unknown SQL commands.
						table2.UnknownBlock += ( sender, e ) => {
							OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
						};

						// The blocks are rebuilt as fresh SQLScript instances, so this parse does
						// not share instances with the batch parser.
						table2.ParseBlocks( blocks2.Select( x => new SQLScript( x ) ).ToList(), false );
						yield return new Tuple<SQLObject, SqlSmoObject>(
							table2,
							table
						);
					} else if( System.Diagnostics.Debugger.IsAttached ) {
						Debugger.Break();
					}
					}
				}
			}
		}
		
		/// <summary>
		/// Unlike ScriptBatch, all block groups are collected first, and results are yielded only
		/// afterwards.
		/// </summary>
		public IEnumerable<Tuple<SQLObject, SqlSmoObject>> ScriptBatch2( List<SqlSmoObject> objects, List<SQLScript> postCreateScripts ) {
			// Generate and sort all scripts.
			var urns = objects.Select( x => x.Urn ).ToArray();
			var scripts = scrp.Script( urns ).Cast<string>().ToList();

			var parser = new SQLObjects.View( null, null );

			var scripts2 = scripts.Select( x => new SQLScript( x ) ).ToList();

			var viewBlocksList = new List<List<SQLScript>>();
			while( scripts2.Count > 0 ) {
				var blocks = parser.ParseBlocksUntilEndOfFirstTable( scripts2, postCreateScripts );
				if( blocks != null ) {
					var create = blocks.SingleOrDefault( x => SQLScript.regex_CREATE_VIEW2.IsMatch( x.Script.Trim() ) );
					if( create != null ) {
						viewBlocksList.Add( blocks );
					}
				}
			}

			foreach( var x in viewBlocksList ) {
				var create = x.SingleOrDefault( y => SQLScript.regex_CREATE_VIEW2.IsMatch( y.Script.Trim() ) );

				// If a view match the CREATE VIEW regex: it's a good regex.
				if (create != null)
				{
					var viewBlocks = new List<string>();
					viewBlocks.AddRange( x.Select( y => y.Script ) );

					var identifierParts = SQLScript.ExtractBracketedIdentifiers( create.Script ).First();
					// Names are compared in lower case. When the CREATE VIEW carries no schema,
					// only the name is compared, so views with the same name in different schemas
					// make the match ambiguous.
					var viewName = identifierParts[0].ToLower();
					String viewSchema = null;
					if( identifierParts.Count > 1 ) {
						viewSchema = identifierParts[1].ToLower();
					}
					List<Microsoft.SqlServer.Management.Smo.View> view;

					if (viewSchema == null)
					{
						view = objects.OfType<View>().Where( y => y.Name.ToLower() == viewName ).ToList();
					}
					else
					{
						view = objects.OfType<View>().Where( y => (y.Name.ToLower() == viewName) && (y.Schema.ToLower() == viewSchema) ).ToList();
					}
					// A view is yielded only when exactly one candidate matches. Zero or several
					// matches produce nothing.
					if( view.Count == 1 ) {
						var view2 = view.Single();
						// This removes the view from the caller's list. A later block group naming
						// the same view then finds no candidate, so each view is yielded at most
						// once.
						objects.Remove( view2 );

						var view3 = new SQLObjects.View( view2.Name, view2.Schema );

						// Set a callback for unknown SQL commands.
						view3.UnknownBlock += ( sender, e ) => {
							OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
						};

						view3.ParseBlocks( viewBlocks.Select( y => new SQLScript( y ) ).ToList(), false );
						yield return new Tuple<SQLObject, SqlSmoObject>(
							view3,
							view2
						);
					}
				}
			}
		}

		public SQLObject Script(Table obj, List<SQLScript> cachedCreateScripts)
		{
			// The cached list is copied because ExtractAdditionalDetails appends to it, and the
			// caller's list must stay unchanged.
			var strings = cachedCreateScripts == null ? Script2(obj) : new List<SQLScript>(cachedCreateScripts);

			try
			{
				// A failure here is only logged. The table is still parsed from the base scripts,
				// without the extra index, key and check parts.
				ExtractAdditionalDetails(obj, strings);		// WARNING: this can be skipped if we're forced to step table creation
			}
			catch( Exception x ) {
				Console.WriteLine( "========== Error: " + x.ToString() );
			}

			var obj2 = new SQLObjects.Table( obj.Name, obj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			// ParseBlocks must run before ReorderColumns, which reads and replaces
			// obj2.ScriptCreate.
			obj2.ParseBlocks(strings, true);


			// Reorder columns because SMO mess it up
			if( ReorderTableColumns != null ) {
				// Columns are reordered only when a ReorderTableColumns delegate is set, and the
				// delegate's order is the one written.
				ReorderColumns( obj, obj2 );
			}

			return obj2;
		}

		public SQLObject Script(StoredProcedure obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.StoredProcedure( obj.Name, obj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script(View obj, List<SQLScript> cachedCreateScripts)
		{
			var strings = cachedCreateScripts == null ? Script2( obj ) : new List<SQLScript>( cachedCreateScripts );

			var obj2 = new SQLObjects.View( obj.Name, obj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings, true );
			return obj2;
		}

		public SQLObject Script(UserDefinedFunction obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.UserDefinedFunction( obj.Name, obj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script(UserDefinedDataType obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.UserDefinedDataType( obj.Name, obj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script(UserDefinedTableType obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.UserDefinedTableType( obj.Name, obj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script(User obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.User( obj.Name );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script(Schema obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.Schema( obj );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script(DatabaseRole obj)
		{
			var strings = Script2( obj );

			var obj2 = new SQLObjects.DatabaseRole( obj );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script( Trigger obj ) {
			var strings = Script2( obj );

			// The trigger's parent must be a Table. A trigger whose parent is anything else makes
			// this cast throw InvalidCastException.
			var tableObj = (Table)obj.Parent;

			var obj2 = new SQLObjects.Trigger( obj.Name, tableObj.Name, tableObj.Schema );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

		public SQLObject Script( DatabaseDdlTrigger obj ) {
			var strings = Script2( obj );

			var obj2 = new SQLObjects.DDLTrigger( obj.Name );

			// Set a callback for unknown SQL commands.
			obj2.UnknownBlock += ( sender, e ) => {
				OnUnknownBlock( new UnknownBlockEventArgs( e.Script ) );
			};

			obj2.ParseBlocks( strings );
			return obj2;
		}

        public event EventHandler<UnknownBlockEventArgs> UnknownBlock;
        public virtual void OnUnknownBlock(UnknownBlockEventArgs e)
        {
            // With no subscribers, unknown blocks are silently dropped.
            UnknownBlock?.Invoke(this, e);
        }

        /// <summary>
        /// Returns one SQLScript per string that SMO produced. Any scripting failure is rethrown as
        /// a plain Exception carrying the object's formatted name.
        /// </summary>
        public List<SQLScript> Script2( SqlSmoObject obj ) {

			var scripts = new List<string>();

			try {
				var scripts1 = scrp.Script( new SqlSmoObject[] { obj } ).Cast<string>().ToList();
				scripts.AddRange( scripts1.ToArray() );
			} catch( Exception x ) {
				Console.WriteLine( "========== Error: " + x.ToString() );
				// The cause is classified by searching the exception text. The encrypted case is
				// tested first, so a message containing both phrases is reported as "Encrypted
				// Object".
				if( x.ToString().Contains( "encrypted" ) ) {
					throw new Exception( "Error reading object for " + explorer.FormatName( obj ) + ": Encrypted Object" );
				} else if( x.ToString().Contains( "cannot be scripted as its data is not accessible" ) ) {
					throw new Exception( "Error reading object for " + explorer.FormatName( obj ) + ": No Permission Or Encrypted Object" );
				} else {
					throw new Exception( "Error reading object for " + explorer.FormatName( obj ) + ": " + x.ToString() );
				}
			}

			// MS SQL may return multiple scripts, since sometimes composite blocks are used to script
			// more complex objects (ej. tables).
			var strings = new List<SQLScript>();
			foreach( var st in scripts ) {
				strings.Add( new SQLScript( st ) );
			}

			return strings;
		}

		// PROBLEM:	SMO do not scripts the Table header/footer and columns following the defined order.
		// GOAL:	Read header/footer and columnset from a SMO generated string, then get columns from the Table defined order, and then aggregate the whole thing.
		private void ReorderColumns( Table obj, SQLObjects.Table obj2 ) {

			var ScriptCreate_rows = SQLScript.SplitByLinebreaks( obj2.ScriptCreate.Script ).ToList();

			// Read and spit the table definitions lines.
			int i = ScriptCreate_rows.FindIndex( ( x ) => { return SQLScript.regex_CREATE_TABLE2.IsMatch( x.Trim() ); } );
			// Rows starting with a tab are treated as column definitions. The first such row after
			// the CREATE TABLE line starts the column block.
			int i2 = ScriptCreate_rows.FindIndex( i, ( x ) => { return x.StartsWith( "\t" ); } ); // Primo blocco colonne
			int i3 = i2;
			for( ; i3 <= ScriptCreate_rows.Count; i3 += 1 ) {
				if( !ScriptCreate_rows[i3 + 1].StartsWith( "\t" ) ) {
					break;
				}
			}
			if( (i2 == -1) || (i3 == -1) ) {
				throw new Exception( "Table without columns?" );
			}

			// The created Table script where columns are sorted wrongly.
			List<string> ScriptCreate_header = ScriptCreate_rows.GetRange( 0, i2 );
			// With i2 = 3 and i3 = 7, rows 3 to 7 are taken, which is 5 column rows. Rows 0 to 2
			// form the header.
			List<string> ScriptCreate_unorderedColumns = ScriptCreate_rows.GetRange( i2, (1 + i3) - i2 );
			// The footer is every row after i3 through the end, for example rows 8 to 11 of a
			// 12-row script.
			List<string> ScriptCreate_footer = ScriptCreate_rows.GetRange( i3 + 1, (ScriptCreate_rows.Count - i3) - 1 );

			// The table columns sorted as we want.
			var orderedColumns = new List<Column>();
			foreach( Column c in obj.Columns ) {
				orderedColumns.Add( c );
			}

			var pks = new List<string>();
			// Only the columns of a primary key scripted separately from the column lines are
			// captured. With no match, pks stays empty and no column is moved forward as a key.
			var regex = Dalraren.SQLServer.SQLScript.regex_ISOLATED_PRIMARY_KEY.Match( obj2.ScriptCreate.Script );
			if( regex.Success ) {
				foreach( var cap in regex.Groups["Column"].Captures.Cast<Capture>() ) {
					pks.Add( cap.Value );
				}
			}

			// Sort the table columns as we want.
			orderedColumns.Sort( ( x, y ) => {
				// The order is: key columns first, then IDENTITY columns, then by name. For
				// example, Id (PK), Seq (IDENTITY), Amount and Code come out as Id, Seq, Amount,
				// Code.
				if( pks.Contains( x.Name ) && !pks.Contains( y.Name ) ) {
					return -1;
				} else if( !pks.Contains( x.Name ) && pks.Contains( y.Name ) ) {
					return 1;
				} else {
					// Each column must have a row containing "[name]", otherwise First throws. A
					// row is detected as IDENTITY by the text " IDENTITY".
					bool x_is_class_field = ScriptCreate_unorderedColumns.First( ( row ) => { return row.Contains( String.Concat( "[", x.Name, "]" ) ); } ).Contains( " IDENTITY" );
					bool y_is_class_field = ScriptCreate_unorderedColumns.First( ( row ) => { return row.Contains( String.Concat( "[", y.Name, "]" ) ); } ).Contains( " IDENTITY" );
					if( x_is_class_field && (y_is_class_field == false) ) {
						return -1;
					} else if( (x_is_class_field == false) && y_is_class_field ) {
						return 1;
					} else {
						// Ties are broken by string.CompareTo, which is culture-sensitive, so the
						// order can depend on the current culture.
						return x.Name.CompareTo( y.Name );
					}
				}
			} );
			orderedColumns = ReorderTableColumns( orderedColumns );

			// Resort the table columns as we need.
			var orderedColumnRows = new List<string>();
			foreach( var column in orderedColumns ) {
				// Exactly one row must start with "[name] ", with a trailing space so that [Id]
				// does not also match [IdX]. Otherwise Single throws.
				var columnFullname = ScriptCreate_unorderedColumns.Single( ( x ) => { return x.Trim().StartsWith( String.Concat( "[", column.Name, "] " ) ); } );

				ScriptCreate_unorderedColumns.Remove( columnFullname );

				// Every row gets a trailing comma, because a column that was last may now sit in
				// the middle. The closing part comes from the footer.
				orderedColumnRows.Add( String.Concat( columnFullname, columnFullname.Trim().EndsWith( "," ) ? "" : "," ) );
			}

			// Every column row must be consumed by a table column. A leftover row, such as a
			// computed or extra line, aborts the reordering.
			if( ScriptCreate_unorderedColumns.Count > 0 ) {
				throw new Exception( "During reordering some columns disappeared?" );
			}

			ScriptCreate_rows.Clear();
			ScriptCreate_rows.AddRange( ScriptCreate_header );
			ScriptCreate_rows.AddRange( orderedColumnRows );
			ScriptCreate_rows.AddRange( ScriptCreate_footer );

			// The reassembled rows replace ScriptCreate, so later reads see the reordered script.
			obj2.ScriptCreate = new SQLScript(			// End by resetting the final table script cache
				SQLScriptHelper.Aggregate( ScriptCreate_rows )
			);
		}

		// Lo script dei CREATE TABLE include pure i DROP e un sottogruppo dei CREATE degli oggetti propri di quella tabella
		// (ovvero alcuni oggetti figli dello stesso non sono presenti). Inoltre ogni blocco DROP e CREATE
		// ha un proprio header. Raggruppiamo il tutto correttamente.
		private void ExtractAdditionalDetails(
			Table table,
			List<SQLScript> scriptParts
		) {

			// Indexes
			// Sorting indexes by Name for consistent scripting
			var indexes = table.Indexes.Cast<Index>().ToList();
			// Primary key indexes are added before all other indexes, and each group is sorted by
			// name. This keeps the output stable between runs.
			foreach( var index in indexes.Where(x => x.IndexKeyType == IndexKeyType.DriPrimaryKey).OrderBy(x => x.Name) ) {
				if( !index.IsSystemObject ) {
					var indexScript = scrp.Script( new SqlSmoObject[] { index } ).Cast<string>().ToList();

					for( int i = 0; i < indexScript.Count; i += 1 ) {
						// RemoveIndexDefaults is applied to each string separately, since one
						// index can script to several strings.
						indexScript[i] = SQLScript.RemoveIndexDefaults( indexScript[i] );
					}

					scriptParts.AddRange( indexScript.Select( x => new SQLScript( x ) ) );
				}
			}
			foreach( var index in indexes.Where(x => x.IndexKeyType != IndexKeyType.DriPrimaryKey).OrderBy(x => x.Name) ) {
				if( !index.IsSystemObject ) {
					var indexScript = scrp.Script( new SqlSmoObject[] { index } ).Cast<string>().ToList();
					for( int i = 0; i < indexScript.Count; i += 1 ) {
						indexScript[i] = SQLScript.RemoveIndexDefaults( indexScript[i] );
					}
					scriptParts.AddRange( indexScript.Select( x => new SQLScript( x ) ) );
				}
			}

			// Constraints
			// Sorting foreign keys by Name for consistent scripting
			foreach( ForeignKey foreignKey in table.ForeignKeys.Cast<ForeignKey>().OrderBy(x => x.Name) ) {
				var foreignKeyScript = scrp.Script( new SqlSmoObject[] { foreignKey } ).Cast<string>().ToList();
				scriptParts.AddRange( foreignKeyScript.Select( x => new SQLScript( x ) ) );
			}

			// Checks
			// Sorting checks by name for consistent scripting
			foreach( Check check in table.Checks.Cast<Check>().OrderBy(x => x.Name) ) {
				// A system-named check only pauses under the debugger. It is still scripted
				// normally.
				if( check.IsSystemNamed && System.Diagnostics.Debugger.IsAttached ) {
					Debugger.Break();
				}

				// https://msdn.microsoft.com/en-IN/library/microsoft.sqlserver.management.smo.scripter(v=sql.100).aspx#Y1470
				// All calls to the Script method return an enumerable result set. Scripter.Options.Default (default = false) determines whether to script the default properties of that object type. This option only applies to the Script(Microsoft.SqlServer.Management.Smo.SqlSmoObject[] obj) method. The Scripter.Script(Urn[]) method returns the default options values.
				var checkScript = scrp.Script( new SqlSmoObject[] { check } ).Cast<string>().ToList();
				scriptParts.AddRange( checkScript.Select( x => new SQLScript( x ) ) );
			}
		}

		/// <summary>
		/// $Rev$, $Author$ and $Date$ are Subversion keywords. They are expanded only when the file
		/// has svn:keywords set.
		/// </summary>
		public String ScriptSVNKeywordsHeader(SqlSmoObject obj)
		{
			var headerBuilder = new StringBuilder();
			headerBuilder.AppendLine("/**************************************************************************");
			headerBuilder.AppendLine(explorer.ObjectType(obj) + ": " + explorer.FormatName(obj));
			headerBuilder.AppendLine("Revision of last commit:  $Rev$");
			headerBuilder.AppendLine("Author of last commit:    $Author$");
			headerBuilder.AppendLine("Date of last commit:      $Date$");
			headerBuilder.AppendLine("**************************************************************************/");
			return headerBuilder.ToString();
		}

	}
}
