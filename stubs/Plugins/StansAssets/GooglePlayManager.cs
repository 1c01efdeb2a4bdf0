// Stand-in for Stan's Assets' GooglePlayManager: the signed-in Google Play player, null while nobody is signed in.
public class GooglePlayManager : SA_Singleton<GooglePlayManager>
{
	/// Null here, as sign-in always fails; a test may set a player.
	public GooglePlayerTemplate player;
}
