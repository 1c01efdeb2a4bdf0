/// <summary>
/// HTTP methods for ApiRequest. The member name is sent as the method.
/// </summary>
public enum ApiRequestMethod {
	GET,
	POST
}
