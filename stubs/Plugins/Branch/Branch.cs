// Stand-in for the Branch deep-linking SDK's Branch: starts a session at once, with no link parameters unless a test hands some.
using System;
using System.Collections.Generic;

public static class Branch
{
	static Dictionary<string, object> linkParametersForTests;

	/// Calls back with the session's link parameters (empty when the app was not opened from a link) and no error.
	public static void initSession(Action<Dictionary<string, object>, string> callback)
	{
		var parameters = linkParametersForTests ?? new Dictionary<string, object>();
		linkParametersForTests = null;
		callback(parameters, null);
	}

	/// Test hook: the next session starts as if the app was opened from a link with these parameters.
	public static void SetLinkParametersForTests(Dictionary<string, object> parameters)
	{
		linkParametersForTests = parameters;
	}
}
