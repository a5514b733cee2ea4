using System;

namespace SQLite
{
	/// <summary>
	/// Create flags, see SQLiteConnection.CreateTable
	/// </summary>
	[Flags]
	public enum CreateFlags {
		None = 0,
		ImplicitPK = 1,			// create a primary key for field named 'Id' (but not derived from PrimaryKeyAttribute)
		ImplicitIndex = 2,		// create an index for field named 'Id' or with postfix 'Id' (but not derived from IndexedAttribute)
		/// <summary>
		/// Equals ImplicitPK | ImplicitIndex (1 | 2 = 3).
		/// </summary>
		AllImplicit = 3,		// do both above

		/// <summary>
		/// A separate bit, combined for example as ImplicitPK | AutoIncPK = 5.
		/// </summary>
		AutoIncPK = 4			// force PK field to be auto inc
	}
}
