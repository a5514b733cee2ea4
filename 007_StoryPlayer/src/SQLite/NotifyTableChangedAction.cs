namespace SQLite
{
	/// <summary>
	/// No explicit values, so Insert = 0, Update = 1 and Delete = 2. Reordering changes them.
	/// </summary>
	public enum NotifyTableChangedAction
	{
		Insert,
		Update,
		Delete,
	}
}
