// Stand-in for Stan's Assets' AN_LicenseRequestResult: the answers of the app licence check.
public enum AN_LicenseRequestResult
{
	RESULT_OK,
	NOT_LICENSED
}
