// Stand-in for Stan's Assets' GooglePlayerTemplate: a Google Play player's id and display name.
public class GooglePlayerTemplate
{
	public string playerId;
	public string name;
}
