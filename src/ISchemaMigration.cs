/// <summary>
/// One step of the game database's schema. GameDb finds every implementation by reflection and
/// runs, in SchemaVersion order, those newer than the version stored in the database.
/// </summary>
public interface ISchemaMigration {
	int SchemaVersion { get; }

	void MigrateUp(SQLiteDBConnection conn);
}
